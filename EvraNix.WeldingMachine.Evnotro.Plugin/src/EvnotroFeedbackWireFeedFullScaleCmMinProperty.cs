/*
 * Wraps a double wire-feed full-scale value in cm/min as a self-typed record, so it is kept apart
 * from the current and voltage full-scale settings.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Wire-feed speed feedback full-scale in cm/min.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroFeedbackWireFeedFullScaleCmMinProperty(double Value) : ConfigProperty<double, EvnotroFeedbackWireFeedFullScaleCmMinProperty>(Value), IConfigProperty<EvnotroFeedbackWireFeedFullScaleCmMinProperty>
{
    public static string Name => "EvnotroFeedbackWireFeedFullScaleCmMin";
}
