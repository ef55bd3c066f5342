using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Marks whether the configured feedback full-scale values have been confirmed by measurement.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroScalingMeasuredProperty(bool Value) : ConfigProperty<bool, EvnotroScalingMeasuredProperty>(Value), IConfigProperty<EvnotroScalingMeasuredProperty>
{
    /// <summary>
    /// This flag is stored separately from the full-scale values under this key, so changing it
    /// resets their confirmation state.
    /// </summary>
    public static string Name => "EvnotroScalingMeasured";
}
