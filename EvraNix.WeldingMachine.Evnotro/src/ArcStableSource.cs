namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>Which status bits of the producing assembly drive the arc-stable signal.</summary>
public enum ArcStableSource
{
    /// <summary>
    /// A01 uses the arc-ignited bit alone, and A01AndA03 needs both bits.
    /// </summary>
    A01 = 0,
    A03 = 1,
    A01AndA03 = 2,
}
