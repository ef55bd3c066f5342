using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.WeldingMachine.Evnotro.Plugin;

/// <summary>
/// Source label selected while the arc-stable command is emitted.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record EvnotroArcStableSourceProperty(string Value) : ConfigProperty<string, EvnotroArcStableSourceProperty>(Value), IConfigProperty<EvnotroArcStableSourceProperty>
{
    /// <summary>
    /// Saved arc-stable source labels are found by this exact key, so any change to the string
    /// loses existing settings.
    /// </summary>
    public static string Name => "EvnotroArcStableSource";
}
