using EvraNix.Evnotro.Eip.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The decoded status word of a producing image.
/// </summary>
public readonly record struct AImageStatus
{
    /// <summary>Data bit of the arc-ignited flag.</summary>
    public const int ArcIgnitedBit = 1;

    /// <summary>Data bit of the welding-in-progress flag.</summary>
    public const int WeldingBit = 3;

    /// <summary>Data bit of the power-source-failure flag.</summary>
    public const int PowerSourceFailureBit = 6;

    /// <summary>Data bit of the communication-ready flag.</summary>
    public const int CommunicationReadyBit = 7;

    /// <summary>
    /// Parameter names are capitalised to match the properties, so named arguments in Read read
    /// like the record's members.
    /// </summary>
    public AImageStatus(bool ArcIgnited, bool Welding, bool PowerSourceFailure,
        bool CommunicationReady, int FaultCode)
    {
        this.ArcIgnited = ArcIgnited;
        this.Welding = Welding;
        this.PowerSourceFailure = PowerSourceFailure;
        this.CommunicationReady = CommunicationReady;
        this.FaultCode = FaultCode;
    }

    /// <summary>The arc is ignited.</summary>
    public bool ArcIgnited { get; init; }

    /// <summary>Welding in progress.</summary>
    public bool Welding { get; init; }

    /// <summary>The power source is faulted.</summary>
    public bool PowerSourceFailure { get; init; }

    /// <summary>The welder's communication side is ready.</summary>
    public bool CommunicationReady { get; init; }

    /// <summary>The active fault code; 0 means no fault.</summary>
    public int FaultCode { get; init; }

    /// <summary>Decodes the five status components from a 37-byte producing span.</summary>
    public static AImageStatus Read(ReadOnlySpan<byte> span) => new(
        ArcIgnited: Bits.Get(span, ArcIgnitedBit),
        Welding: Bits.Get(span, WeldingBit),
        PowerSourceFailure: Bits.Get(span, PowerSourceFailureBit),
        CommunicationReady: Bits.Get(span, CommunicationReadyBit),
        FaultCode: SignalMap.ErrorCode.Value(span));

    /// <summary>
    /// Same order as the constructor, so a deconstructed status can be rebuilt positionally without
    /// reordering.
    /// </summary>
    public void Deconstruct(out bool ArcIgnited, out bool Welding, out bool PowerSourceFailure,
        out bool CommunicationReady, out int FaultCode)
    {
        ArcIgnited = this.ArcIgnited;
        Welding = this.Welding;
        PowerSourceFailure = this.PowerSourceFailure;
        CommunicationReady = this.CommunicationReady;
        FaultCode = this.FaultCode;
    }
}
