using System.Collections.Generic;

namespace EvraNix.WeldingMachine.Evnotro.Plugin.Globalization;

/// <summary>Evnotro EtherNet/IP error codes that have a detailed explanation in the localized resources.</summary>
public static class EvnotroFaults
{
    /// <summary>The fault codes for which a detailed explanation exists.</summary>
    public static readonly IReadOnlyList<int> ExplainedCodes = [27, 28, 30, 31];
}
