/*
 * Wraps a double full-scale current value in a record typed to itself, with JSON handled by
 * ConfigPropertyJsonConverter.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Current feedback full-scale in amperes.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroFeedbackCurrentFullScaleAProperty(double Value) : ConfigProperty<double, EvnotroFeedbackCurrentFullScaleAProperty>(Value), IConfigProperty<EvnotroFeedbackCurrentFullScaleAProperty>
{
    /// <summary>
    /// Static, so the setting's name is read from the type without an instance.
    /// </summary>
    public static string Name => "EvnotroFeedbackCurrentFullScaleA";
}
