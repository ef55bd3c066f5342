using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Welding mode string passed to the machine.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroModeProperty(string Value) : ConfigProperty<string, EvnotroModeProperty>(Value), IConfigProperty<EvnotroModeProperty>
{
    /// <summary>
    /// The mode is stored under this key as a free string; nothing here restricts it to values the
    /// machine accepts.
    /// </summary>
    public static string Name => "EvnotroMode";
}
