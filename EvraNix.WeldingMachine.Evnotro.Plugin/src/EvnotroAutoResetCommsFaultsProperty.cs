/*
 * Holds one bool setting as its own record type, so it cannot be swapped for other bool settings;
 * JSON goes through ConfigPropertyJsonConverter.
 */
using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// When true, communication faults are reset automatically.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroAutoResetCommsFaultsProperty(bool Value) : ConfigProperty<bool, EvnotroAutoResetCommsFaultsProperty>(Value), IConfigProperty<EvnotroAutoResetCommsFaultsProperty>
{
    public static string Name => "EvnotroAutoResetCommsFaults";
}
