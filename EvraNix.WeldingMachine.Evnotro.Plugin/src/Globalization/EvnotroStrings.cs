using Microsoft.Extensions.Localization;

namespace EvraNix.WeldingMachine.Evnotro.Plugin.Globalization;

/// <summary>
/// Strong type for the Evnotro plugin's localized resources.
/// </summary>
public sealed class EvnotroStrings
{
}
