/*
 * Wraps a double full-scale voltage value in its own record type, serialized through
 * ConfigPropertyJsonConverter.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Voltage feedback full-scale in volts.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroFeedbackVoltageFullScaleVProperty(double Value) : ConfigProperty<double, EvnotroFeedbackVoltageFullScaleVProperty>(Value), IConfigProperty<EvnotroFeedbackVoltageFullScaleVProperty>
{
    /// <summary>
    /// The returned name is the type name without its Property suffix.
    /// </summary>
    public static string Name => "EvnotroFeedbackVoltageFullScaleV";
}
