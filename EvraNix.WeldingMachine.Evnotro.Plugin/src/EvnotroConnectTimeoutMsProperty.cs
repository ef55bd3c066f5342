/*
 * Carries an int millisecond timeout as a distinct record type; being a record, two instances with
 * the same Value compare equal.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>Connect timeout in milliseconds.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroConnectTimeoutMsProperty(int Value) : ConfigProperty<int, EvnotroConnectTimeoutMsProperty>(Value), IConfigProperty<EvnotroConnectTimeoutMsProperty>
{
    public static string Name => "EvnotroConnectTimeoutMs";
}
