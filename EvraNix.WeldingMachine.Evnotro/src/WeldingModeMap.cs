using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Welding mode ↔ E.03 working-mode coding. The unified <see cref="WeldingMode"/> collapses to the
/// Artsen's <i>four</i> working modes only, so no per-process distinction can live on the wire.
/// </summary>
public static class WeldingModeMap
{
    /// <summary>
    /// E.03 wire coding, accepted only in the range 0–3.
    /// </summary>
    public const int DcSynergy = 0;
    public const int PulseSynergy = 1;
    public const int Job = 2;
    public const int Intermittent = 3;

    /// <summary>
    /// The wire value back to the mode the host speaks. Both synergy values read back as
    /// <see cref="WeldingMode.Manual"/>, JOB as <see cref="WeldingMode.Standard"/> and intermittent as
    /// <see cref="WeldingMode.Pulse"/>; anything else reads back as the default mode.
    /// </summary>
    public static WeldingMode ToWeldingMode(int wireValue) => wireValue switch
    {
        DcSynergy => WeldingMode.Manual,
        PulseSynergy => WeldingMode.Manual,
        Job => WeldingMode.Standard,
        Intermittent => WeldingMode.Pulse,
        _ => default,
    };

    /// <summary>
    /// The wire value for a mode, or <c>null</c> when the mode has no working mode here.
    /// <see cref="WeldingMode.Manual"/> is DC synergy, <see cref="WeldingMode.Standard"/> is JOB and
    /// <see cref="WeldingMode.Pulse"/> is intermittent.
    /// </summary>
    public static int? ToWireValue(WeldingMode mode) => mode switch
    {
        WeldingMode.Manual => DcSynergy,
        WeldingMode.Standard => Job,
        WeldingMode.Pulse => Intermittent,
        _ => null,
    };

    /// <summary>True when the welder will take its parameters from a stored DN job rather than from us.</summary>
    public static bool UsesJobRecipe(int wireValue) => wireValue == Job;
}
