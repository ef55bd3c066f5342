using EvraNix.Drawing;
using EvraNix.Evnotro.Eip.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// One decoded producing image (<c>A01</c>–<c>A37</c>; the image is 37 bytes) — the feedback
/// the welder sends back.
/// </summary>
public readonly record struct AImage
{
    // ----- Backing store ----------------------------------------------------------------
    private readonly Amps<float> _current;
    /// <summary>
    /// Fields plus explicit init accessors let a with-expression replace one component while the
    /// positional constructor keeps its parameter names.
    /// </summary>
    private readonly Volts<float> _voltage;
    private readonly Speed<float> _wireFeedSpeed;
    private readonly AImageStatus _status;
    private readonly int _workingMode;

    /// <summary>
    /// Stores the values as given; no range or unit conversion happens here, so callers pass
    /// already-scaled feedback.
    /// </summary>
    public AImage(Amps<float> Current, Volts<float> Voltage, Speed<float> WireFeedSpeed,
        AImageStatus Status, int WorkingMode)
    {
        _current = Current;
        _voltage = Voltage;
        _wireFeedSpeed = WireFeedSpeed;
        _status = Status;
        _workingMode = WorkingMode;
    }

    /// <summary>Real current feedback, A.</summary>
    public Amps<float> Current { get => _current; init => _current = value; }

    /// <summary>Real voltage feedback, V.</summary>
    public Volts<float> Voltage { get => _voltage; init => _voltage = value; }

    /// <summary>Real wire-feed feedback, mm/min — the wire carries cm/min, so the decoder multiplies by ten.</summary>
    public Speed<float> WireFeedSpeed { get => _wireFeedSpeed; init => _wireFeedSpeed = value; }

    /// <summary>Decoded status word — arc, welding, failure and communication-readiness bits plus the fault code.</summary>
    public AImageStatus Status { get => _status; init => _status = value; }

    /// <summary>The machine's working mode (0 = DC, 1 = Pulsed Arc, 2 = JOB, 3 = Intermittent).</summary>
    public int WorkingMode { get => _workingMode; init => _workingMode = value; }

    /// <summary>
    /// Order matches the constructor, so positional patterns and deconstruction line up with
    /// construction.
    /// </summary>
    public void Deconstruct(out Amps<float> Current, out Volts<float> Voltage, out Speed<float> WireFeedSpeed,
        out AImageStatus Status, out int WorkingMode)
    {
        Current = this.Current;
        Voltage = this.Voltage;
        WireFeedSpeed = this.WireFeedSpeed;
        Status = this.Status;
        WorkingMode = this.WorkingMode;
    }
}
