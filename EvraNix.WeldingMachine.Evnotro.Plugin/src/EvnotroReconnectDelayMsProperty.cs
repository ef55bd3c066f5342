/*
 * Carries an int reconnect delay in milliseconds as a distinct record; the JSON attribute routes
 * its serialization through ConfigPropertyJsonConverter.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>Delay between reconnect attempts in milliseconds.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroReconnectDelayMsProperty(int Value) : ConfigProperty<int, EvnotroReconnectDelayMsProperty>(Value), IConfigProperty<EvnotroReconnectDelayMsProperty>
{
    public static string Name => "EvnotroReconnectDelayMs";
}
