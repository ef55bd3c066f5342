using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Timeout in milliseconds for the ignition wait.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroIgnitionTimeoutMsProperty(int Value) : ConfigProperty<int, EvnotroIgnitionTimeoutMsProperty>(Value), IConfigProperty<EvnotroIgnitionTimeoutMsProperty>
{
    /// <summary>
    /// This key identifies the ignition timeout in stored configuration; renaming it makes saved
    /// values fall back or disappear.
    /// </summary>
    public static string Name => "EvnotroIgnitionTimeoutMs";
}
