using System.Threading;
using EvraNix.Evnotro.Eip.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The 37-byte desired input image produced by the application. Setting a bit yields its
/// <em>active</em> state: start, robot ready, gas, inching, reset.
/// </summary>
/// <remarks>
/// Thread-safety: a <see cref="Lock"/> guards the image. Every mutation — including the
/// failure-reset pulse writer's edge accounting — runs under it.
/// </remarks>
public sealed class DesiredEImage
{
    /// <summary>The bit order of the image on the wire.</summary>
    public const BitOrder Wire = BitOrder.MsbFirst;

    /// <summary>E01 — assert to start welding.</summary>
    public const int StartWelding = 1;

    /// <summary>E02 — assert once the robot side is ready.</summary>
    public const int RobotReady = 2;

    /// <summary>E09 — shielding gas for gas checking.</summary>
    public const int GasTest = 9;

    /// <summary>E10 — composed by <see cref="ComposeInching"/> from <see cref="WireInch"/>; never assigned directly.</summary>
    public const int Inching = 10;

    /// <summary>E12 — failure reset, driven by <see cref="PulseFailureReset"/>.</summary>
    public const int FailureReset = 12;

    /// <summary>The lowest JOB number the welder accepts.</summary>
    public const int MinJobNumber = 1;

    /// <summary>The highest JOB number the welder accepts.</summary>
    public const int MaxJobNumber = 99;

    /// <summary>
    /// Every read and write of the image and pulse counters goes through this lock; Changed is
    /// always raised after it is released.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Starts all zero, so every bit is deasserted and the JOB field reads 0 until a value is
    /// written.
    /// </summary>
    private readonly byte[] _image = new byte[SignalMap.AssemblySize];
    /// <summary>
    /// Pulse and gap counters are never both positive at once: a gap zeroes the pulse count, and
    /// the gap's end loads the queued pulse.
    /// </summary>
    private int _pulseCyclesRemaining;
    private int _gapCyclesRemaining;
    private int _queuedPulseCycles;
    /// <summary>
    /// The requested inching state; the E10 bit itself is derived from this and E01, so the two can
    /// differ.
    /// </summary>
    private bool _wireInchDesired;

    /// <summary>Raised after an image change, outside the lock.</summary>
    public event Action? Changed;

    /// <summary>A copy of the current image for the cyclic writer — a snapshot never races a later mutation.</summary>
    public byte[] Snapshot()
    {
        // Cloning under the lock keeps the writer from seeing a half-applied mutation.
        lock (_gate)
            return (byte[])_image.Clone();
    }

    /// <summary>E01 — assert to start welding. Inching is suppressed while this is high.</summary>
    public bool WeldingStart
    {
        get => Read(StartWelding);
        // E01 gates E10 too, so asserting the bit recomposes inching — one critical section,
        // so the image never holds both asserted between two lock acquisitions.
        set => WriteAndComposeInching(() => Bits.Set(_image, StartWelding, value, Wire));
    }

    /// <summary>E02 — the robot side is ready.</summary>
    public bool RobotReadyAsserted
    {
        get => Read(RobotReady);
        set => Write(RobotReady, value);
    }

    /// <summary>E09 — shielding gas on for gas checking.</summary>
    public bool Gas
    {
        get => Read(GasTest);
        set => Write(GasTest, value);
    }

    /// <summary>
    /// E10 — inch the wire. The bit on the wire is <c>desire AND NOT E01</c>, so setting this
    /// property never asserts inching while welding is started.
    /// </summary>
    public bool WireInch
    {
        // Returns the request, not the E10 bit, so it can read true while welding is started and
        // E10 is low.
        get { lock (_gate) return _wireInchDesired; }
        // Desire and the E01-gated bit are composed in one critical section; a split write
        // could let the cyclic writer transmit the bit inside the window where they differ.
        set => WriteAndComposeInching(() => _wireInchDesired = value);
    }

    /// <summary>Whether the image's E12 bit is asserted.</summary>
    public bool FailureResetAsserted => Read(FailureReset);

    /// <summary>
    /// True while a pulse is still being transmitted or queued, including the gap before a
    /// queued pulse.
    /// </summary>
    public bool FailureResetPulseActive
    {
        get { lock (_gate) return _pulseCyclesRemaining > 0 || _gapCyclesRemaining > 0; }
    }

    /// <summary>
    /// The welding mode field: 0 = DC synergy, 1 = pulse synergy, 2 = JOB, 3 = intermittent.
    /// </summary>
    public int WorkingMode
    {
        get { lock (_gate) return SignalMap.WorkingMode.Value(_image); }
        set
        {
            // Checked before taking the lock, so an out-of-range value leaves the image untouched
            // and raises no Changed.
            if (value is < 0 or > 3)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "The working mode is a 3-bit field carrying 0–3 (DC synergy, pulse synergy, JOB, intermittent).");
            lock (_gate) SignalMap.WorkingMode.Write(_image, value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The JOB number field. Setting this only changes the image.
    /// </summary>
    public int JobNumber
    {
        get { lock (_gate) return SignalMap.JobNumber.Value(_image); }
        set
        {
            // 0 is excluded on purpose: it never selects a recipe.
            if (value is < MinJobNumber or > MaxJobNumber)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"The welder accepts JOB numbers {MinJobNumber}–{MaxJobNumber}. 0 is the value "
                    + "on the wire before anything has been written and never resolves to a recipe.");
            lock (_gate) SignalMap.JobNumber.Write(_image, value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Arms a failure-reset pulse: the bit stays asserted for exactly
    /// <paramref name="cycles"/> transmitted cycles, then falls back. If a pulse or gap is
    /// still in flight, E12 is deasserted for <paramref name="cycles"/> cycles and a full
    /// pulse of <paramref name="cycles"/> is queued after that gap, so the welder sees a
    /// fresh edge.
    /// </summary>
    public void PulseFailureReset(int cycles)
    {
        // Zero or negative cycles would assert E12 and never count it down to a deasserted state
        // in a visible edge.
        if (cycles < 1)
            throw new ArgumentOutOfRangeException(nameof(cycles), cycles,
                "An E12 pulse must last at least one transmitted cycle, or the welder never sees the edge.");

        lock (_gate)
        {
            // A gap counts as in flight too, so re-arming during a gap restarts the gap and
            // replaces the queued length.
            if (_pulseCyclesRemaining > 0 || _gapCyclesRemaining > 0)
            {
                // A pulse is already in flight: drop E12 for a gap, then queue the full
                // pulse for the cycles after it.
                Bits.Set(_image, FailureReset, false, Wire);
                _pulseCyclesRemaining = 0;
                // Gap length equals the new pulse length; with cycles = 3, E12 is low for 3
                // transmitted cycles, then high for 3.
                _gapCyclesRemaining = cycles;
                _queuedPulseCycles = cycles;
            }
            else
            {
                // Nothing ahead of us: E12 is about to be asserted for a new leading edge.
                _pulseCyclesRemaining = cycles;
                Bits.Set(_image, FailureReset, true, Wire);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Marks one cycle as transmitted. The end of a gap publishes its queued pulse; a
    /// finished pulse deasserts E12.
    /// </summary>
    public void OnTransmitted()
    {
        // Only a bit flip raises Changed; plain countdown cycles stay silent.
        bool published = false;   // condition edge only — publishes outside the lock
        lock (_gate)
        {
            // The gap is checked first, so a cycle spent in a gap never also shortens a pulse.
            if (_gapCyclesRemaining > 0)
            {
                if (--_gapCyclesRemaining == 0)
                {
                    // The queued pulse becomes live on the same cycle the gap ends, so E12 rises
                    // with no extra low cycle.
                    _pulseCyclesRemaining = _queuedPulseCycles;
                    _queuedPulseCycles = 0;
                    Bits.Set(_image, FailureReset, true, Wire);
                    published = true;
                }
            }
            else if (_pulseCyclesRemaining > 0 && --_pulseCyclesRemaining == 0)
            {
                Bits.Set(_image, FailureReset, false, Wire);
                published = true;
            }
        }
        if (published) Changed?.Invoke();
    }

    /// <summary>
    /// Abort return: desired state to SAFE — E01, E09 and E12 deasserted, inching off. Cancels
    /// any pulse still in flight or queued.
    /// </summary>
    public void ReturnToSafe()
    {
        lock (_gate)
        {
            // E01 is cleared before inching is recomposed below, so E10 is computed against the
            // deasserted start bit.
            Bits.Set(_image, StartWelding, false, Wire);
            Bits.Set(_image, GasTest, false, Wire);
            Bits.Set(_image, FailureReset, false, Wire);
            _pulseCyclesRemaining = 0;
            _gapCyclesRemaining = 0;
            _queuedPulseCycles = 0;
            _wireInchDesired = false;
            // Desire was cleared above, so this always leaves E10 low.
            ComposeInching();
        }
        Changed?.Invoke();
    }

    /// <summary>Every bit cleared and no pulse pending.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // No inching recompose is needed: clearing every byte already leaves E10 low and
            // desire is reset.
            Array.Clear(_image, 0, _image.Length);
            _pulseCyclesRemaining = 0;
            _gapCyclesRemaining = 0;
            _queuedPulseCycles = 0;
            _wireInchDesired = false;
        }
        Changed?.Invoke();
    }

    private bool Read(int dataBit)
    {
        lock (_gate) return Bits.Get(_image, dataBit, Wire);
    }

    /// <summary>
    /// Used for bits with no dependants; E01 and inching go through WriteAndComposeInching instead.
    /// </summary>
    private void Write(int dataBit, bool value)
    {
        lock (_gate) Bits.Set(_image, dataBit, value, Wire);
        Changed?.Invoke();
    }

    /// <summary>Mutates under the gate, composes inching, and publishes once, outside it.</summary>
    private void WriteAndComposeInching(Action mutate)
    {
        lock (_gate)
        {
            // The delegate runs inside the lock, so it must not raise Changed or take other locks.
            mutate();
            ComposeInching();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// E10 = desire AND NOT E01. Called under the gate, so the bit on the wire can never
    /// contradict either source.
    /// </summary>
    private void ComposeInching() =>
        Bits.Set(_image, Inching, _wireInchDesired && !Bits.Get(_image, StartWelding, Wire), Wire);
}
