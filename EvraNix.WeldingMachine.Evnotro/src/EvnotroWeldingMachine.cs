using EvraNix.Drawing;
using EvraNix.Evnotro.Eip.Signals;
using EvraNix.Signals;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Welding;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The Evnotro Artsen Plus/Pro 500 welding machine.
///
/// Listens to its <see cref="EvnotroSession"/>, decodes the producing assembly into physical units, and
/// forwards the host's WRITE signals into the session's desired assembly. The machine owns the session
/// and disposes it together with itself.
/// </summary>
public sealed class EvnotroWeldingMachine : IWeldingMachine
{
    public DeviceId Id { get; }

    // A publish from the producing assembly notifies the signal's subscribers, which would write the same
    // value straight back. Such re-entrant callbacks on the publishing signal with the published value are
    // skipped; all other callbacks write under the gate.
    [ThreadStatic]
    private static object? _publishingSignal;

    /// <summary>
    /// Paired with _publishingSignal; both are per thread, so a publish on one thread never
    /// suppresses a host write arriving on another.
    /// </summary>
    [ThreadStatic]
    private static object? _publishingValue;

    /// <summary>
    /// Serialises host writes into the desired assembly; the producing-side publishes do not take
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private readonly EvnotroSession _session;
    private readonly EvnotroConnectionOptions _options;
    private readonly ScalingProfile _scaling;
    private readonly ArcStableSource _arcStableSource;
    private readonly ILogger _logger;
    /// <summary>
    /// Every host-signal subscription made in the constructor, disposed in Dispose so no callback
    /// reaches a disposed session.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    private readonly WritableSignal<Amps<float>> _current;
    private readonly WritableSignal<Amps<float>> _targetCurrent;
    private readonly WritableSignal<Volts<float>> _voltage;
    private readonly WritableSignal<Speed<float>> _wireFeed;
    private readonly WritableSignal<WeldingMode> _mode;
    private readonly WritableSignal<bool> _weldingStart;
    private readonly WritableSignal<bool> _gas;
    private readonly WritableSignal<bool> _wireInch;
    private readonly WritableSignal<int> _jobNumber;
    private readonly WritableSignal<bool> _arcStable;
    private readonly WritableSignal<bool> _robotMotionRelease;
    private readonly WritableSignal<bool> _failureReset;
    private readonly WritableSignal<int> _workingMode;
    private readonly WritableSignal<bool> _pulseMode;
    private readonly WritableSignal<bool> _powerSourceFault;
    private readonly WritableSignal<int> _errorCode;
    private readonly WritableSignal<bool> _settingOverRange;
    private readonly WritableSignal<bool> _wireFeederOk;
    private readonly WritableSignal<bool> _communicationReady;
    /// <summary>
    /// Set once the first non-JOB warning is logged, so the warning appears once per machine rather
    /// than per write.
    /// </summary>
    private bool _nonJobModeWarned;
    private bool _assumedScalingWarned;
    private bool _disposed;

    /// <summary>
    /// Bit offsets into the raw producing bytes, read with Bits.Get beside the decoded status.
    /// </summary>
    internal const int SettingOverRangeBit = 32;
    internal const int WireFeederOkBit = 28;

    public EvnotroWeldingMachine(
        DeviceId id,
        EvnotroSession session,
        EvnotroConnectionOptions options,
        ScalingProfile scaling,
        ArcStableSource arcStableSource,
        ILogger logger)
    {
        Id = id;
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _scaling = scaling ?? throw new ArgumentNullException(nameof(scaling));
        _arcStableSource = arcStableSource;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // WRITE signals: the host's desired ask. Owned here; published to the desired assembly only.
        _current = Signal<Amps<float>>("welding-current", "A");
        _targetCurrent = Signal<Amps<float>>("target-current", "A");
        _voltage = Signal<Volts<float>>("welding-voltage", "V");
        _wireFeed = Signal<Speed<float>>("wire-feed-speed", "mm/min");
        _mode = Signal<WeldingMode>("welding-mode", null);
        _weldingStart = Signal<bool>("welding-start", null);
        _gas = Signal<bool>("gas", null);
        _wireInch = Signal<bool>("wire-inch", null);
        _jobNumber = Signal<int>("job-number", null);

        // Per-machine status.
        _arcStable = Signal<bool>("arc-stable", null);
        _robotMotionRelease = Signal<bool>("robot-motion-release", null);
        _failureReset = Signal<bool>("failure-reset", null);

        // READ signals: decoded from the producing assembly.
        _workingMode = Signal<int>("working-mode", null);
        _pulseMode = Signal<bool>("pulse-mode", null);
        _powerSourceFault = Signal<bool>("power-source-fault", null);
        _errorCode = Signal<int>("error-code", null);
        _settingOverRange = Signal<bool>("setting-over-range", null);
        _wireFeederOk = Signal<bool>("wire-feeder-ok", null);
        _communicationReady = Signal<bool>("communication-ready", null);

        // Seeds the mode signal from the desired assembly before any subscription exists, so this
        // initial Set never triggers WriteMode.
        _mode.Set(WeldingModeMap.ToWeldingMode(_session.Desired.WorkingMode));

        // Each host write goes through OnHostSet, which drops the echo of our own Publish and
        // takes the gate for everything else.
        _subscriptions.Add(_mode.Subscribe(s => OnHostSet(_mode, s.Value, () => WriteMode(s.Value))));
        _subscriptions.Add(_weldingStart.Subscribe(s => OnHostSet(_weldingStart, s.Value, () => _session.Desired.WeldingStart = s.Value)));
        _subscriptions.Add(_gas.Subscribe(s => OnHostSet(_gas, s.Value, () => _session.Desired.Gas = s.Value)));
        _subscriptions.Add(_wireInch.Subscribe(s => OnHostSet(_wireInch, s.Value, () => _session.Desired.WireInch = s.Value)));
        _subscriptions.Add(_jobNumber.Subscribe(s => OnHostSet(_jobNumber, s.Value, () => WriteJobNumber(s.Value))));
        _subscriptions.Add(_failureReset.Subscribe(s => OnHostSet(_failureReset, s.Value, () => OnFailureReset(s.Value))));

        // Subscribed only after every signal exists, since a producing assembly may arrive as soon
        // as the handler is attached.
        _session.DataReceived += OnDataReceived;
        _session.ConnectionChanged += OnConnectionChanged;

        if (_scaling.IsAssumed)
        {
            WarnAssumedScaling();
        }
    }

    // =====================================================================================
    // Connection
    // =====================================================================================

    public bool IsConnected => _session.IsConnected;

    /// <summary>
    /// True when the in-force scaling is the stand-in rather than a measurement. Read:
    /// this is the signal the host checks before it trusts <see cref="CurrentSignal"/>, <see cref="WeldingVoltageSignal"/>
    /// and <see cref="WireFeedSpeedSignal"/>. Those readings are proportional, so their order of magnitude is
    /// plausible — which is exactly what makes a wrong calibration dangerous.
    /// </summary>
    public bool ScalingIsAssumed => _scaling.IsAssumed;

    // =====================================================================================
    // IWeldingMachine — published from the producing assembly
    // =====================================================================================

    public ISignal<Amps<float>> CurrentSignal => _current;
    public ISignal<Amps<float>> TargetCurrentSignal => _targetCurrent;
    public ISignal<Speed<float>> WireFeedSpeedSignal => _wireFeed;
    public ISignal<Volts<float>> WeldingVoltageSignal => _voltage;

    // =====================================================================================
    // IWeldingMachine — host-writable, mirrored to desired assembly
    // =====================================================================================

    public WritableSignal<WeldingMode> ModeSignal => _mode;
    /// <summary>
    /// Reads the default mode until any value has been set or published.
    /// </summary>
    public WeldingMode Mode { get => _mode.HasValue ? _mode.Value : default; set => _mode.Set(value); }

    public WritableSignal<bool> WeldingStartSignal => _weldingStart;
    public bool WeldingStart
    {
        // False both when never set and when set false.
        get => _weldingStart is { HasValue: true, Value: true };
        set => _weldingStart.Set(value);
    }

    public WritableSignal<bool> GasSignal => _gas;
    public bool Gas
    {
        get => _gas is { HasValue: true, Value: true };
        set => _gas.Set(value);
    }

    /// <summary>
    /// Always true on this welder; the inch is bounded by OnConnectionChanged and
    /// ReleaseWireInchOnFeederFault.
    /// </summary>
    public bool CanWireInch => true;
    public WritableSignal<bool> WireInchSignal => _wireInch;
    public bool WireInch
    {
        get => _wireInch is { HasValue: true, Value: true };
        set => _wireInch.Set(value);
    }

    public WritableSignal<int> JobNumberSignal => _jobNumber;
    public int JobNumber
    {
        // 0 until a value is set; WriteJobNumber rejects 0, so a 0 seen here means nothing has
        // been set.
        get => _jobNumber.HasValue ? _jobNumber.Value : 0;
        set => _jobNumber.Set(value);
    }

    // =====================================================================================
    // IWeldingMachine — settable per-machine status
    // =====================================================================================

    public ISignal<bool> ArcStableSignal => _arcStable;
    public ISignal<bool> RobotMotionReleaseSignal => _robotMotionRelease;
    public WritableSignal<bool> FailureResetSignal => _failureReset;

    // Evnotro-specific.
    public ISignal<int> WorkingModeSignal => _workingMode;
    public ISignal<bool> PulseModeSignal => _pulseMode;
    public ISignal<bool> PowerSourceFaultSignal => _powerSourceFault;
    public ISignal<int> ErrorCodeSignal => _errorCode;
    public ISignal<bool> SettingOverRangeSignal => _settingOverRange;
    public ISignal<bool> WireFeederOkSignal => _wireFeederOk;
    public ISignal<bool> CommunicationReadySignal => _communicationReady;

    /// <summary>
    /// Builds new projections on every read; each enumeration yields fresh wrappers over the same
    /// signals.
    /// </summary>
    public IEnumerable<ISignal<float>> Signals =>
    [
        CurrentSignal.Select(a => (float)a),
        WeldingVoltageSignal.Select(v => (float)v),
        WireFeedSpeedSignal.Select(s => (float)s),
        WeldingStartSignal.Select(b => b ? 1f : 0f),
        ArcStableSignal.Select(b => b ? 1f : 0f),
        GasSignal.Select(b => b ? 1f : 0f),
        WireInchSignal.Select(b => b ? 1f : 0f),
        JobNumberSignal.Select(j => (float)j),
        WorkingModeSignal.Select(m => (float)m),
        PulseModeSignal.Select(b => b ? 1f : 0f),
        PowerSourceFaultSignal.Select(b => b ? 1f : 0f),
        ErrorCodeSignal.Select(c => (float)c),
        SettingOverRangeSignal.Select(b => b ? 1f : 0f),
        WireFeederOkSignal.Select(b => b ? 1f : 0f),
        CommunicationReadySignal.Select(b => b ? 1f : 0f),
    ];

    // =====================================================================================
    // Action methods — rising edge latches the bool signal, falling edge clears it
    // =====================================================================================

    public ValueTask ArcOn() => Latch(() => _weldingStart.Set(true));
    /// <summary>
    /// The actions complete synchronously; the ValueTask only satisfies the interface.
    /// </summary>
    public ValueTask ArcOff() => Latch(() => _weldingStart.Set(false));
    public ValueTask GasOn() => Latch(() => _gas.Set(true));
    public ValueTask GasOff() => Latch(() => _gas.Set(false));

    /// <summary>
    /// Writes the raw E03 working-mode value. 0 and 1 are DC and pulse <i>synergy</i>, 2 is JOB and 3 is
    /// intermittent DN — selecting 0 makes the welder <i>generate</i> its parameters from the wire diameter
    /// and material and would overwrite the stored JOB. Reach the recipe deliberately, with 2.
    /// </summary>
    public void SetWorkingMode(int wireValue)
    {
        // Unlike WriteMode, this takes a raw wire value, so it also reaches pulse synergy (1),
        // which no WeldingMode maps to.
        if (wireValue is < 0 or > 3)
        {
            _logger.LogWarning("Evnotro: working mode {Mode} is outside 0–3 (DC synergy, pulse synergy, JOB, intermittent) and the write is ignored.", wireValue);
            return;
        }

        lock (_gate)
        {
            _session.Desired.WorkingMode = wireValue;
        }

        // The warning runs outside the lock and only on the first non-JOB write.
        if (wireValue != WeldingModeMap.Job)
        {
            WarnNonJobMode(WeldingModeMap.ToWeldingMode(wireValue));
        }
    }

    /// <summary>Pulses E12 for <see cref="EvnotroConnectionOptions.FaultResetPulseCycles"/> scans.</summary>
    public void RequestFailureReset()
    {
        // True runs OnFailureReset and pulses E12; the following false is ignored there, leaving
        // the signal low for the next request.
        _failureReset.Set(true);
        _failureReset.Set(false);
    }

    // Wire inch is a momentary request on the host's side, so it latches like a button. Its lifetime
    // is bounded below: a dropped session releases it (OnConnectionChanged) and a feeder that does not
    // report OK releases it (ReleaseWireInchOnFeederFault).
    public ValueTask WireInchOn() => Latch(() => _wireInch.Set(true));
    public ValueTask WireInchOff() => Latch(() => _wireInch.Set(false));

    /// <summary>
    /// Sets the signal, which, for the host-writable ones, runs the subscription and writes the
    /// desired assembly.
    /// </summary>
    private ValueTask Latch(Action latch)
    {
        latch();
        return ValueTask.CompletedTask;
    }

    // =====================================================================================
    // Mode written from the host
    // =====================================================================================

    private void WriteMode(WeldingMode mode)
    {
        // Maps Manual to 0, Standard to 2 and Pulse to 3; any other mode yields null and is
        // dropped.
        var wireValue = WeldingModeMap.ToWireValue(mode);
        if (wireValue is null)
        {
            _logger.LogWarning(
                "Evnotro: welding mode {Mode} has no working mode on this welder and the write is ignored. The wire carries only DC synergy, pulse synergy, JOB and intermittent.",
                mode);
            return;
        }

        // Called from OnHostSet inside the gate, so no lock here.
        _session.Desired.WorkingMode = wireValue.Value;

        if (wireValue.Value != WeldingModeMap.Job)
        {
            WarnNonJobMode(mode);
        }
    }

    // =====================================================================================
    // Job number written from the host
    // =====================================================================================

    private void WriteJobNumber(int jobNumber)
    {
        // 0 is the value on the wire before anything has been written and never resolves to a recipe,
        // so only 1–99 are accepted.
        if (jobNumber is < DesiredEImage.MinJobNumber or > DesiredEImage.MaxJobNumber)
        {
            _logger.LogWarning(
                "Evnotro: JOB number {Job} is outside the accepted range {Min}–{Max} and the write is ignored. 0 is the value on the wire before anything has been written and never resolves to a recipe.",
                jobNumber, DesiredEImage.MinJobNumber, DesiredEImage.MaxJobNumber);
            return;
        }

        _session.Desired.JobNumber = jobNumber;
    }

    // =====================================================================================
    // Reset request — pulse E12
    // =====================================================================================

    private void OnFailureReset(bool requested)
    {
        // Only the rising edge pulses; the falling edge from RequestFailureReset is ignored.
        if (!requested)
        {
            return;
        }

        // The desired assembly holds E12 for the configured number of scans, so the host need not
        // time the pulse.
        _session.Desired.PulseFailureReset(_options.FaultResetPulseCycles);
        _logger.LogInformation(
            "Evnotro: failure reset requested; E12 pulsed for {Cycles} cycles.",
            _options.FaultResetPulseCycles);
    }

    // =====================================================================================
    // Producing assembly arrived
    // =====================================================================================

    /// <summary>
    /// The producing assembly arrives every scan interval. Decodes the physical units and status bits,
    /// derives arc-stable from the configured <see cref="ArcStableSource"/>, and publishes everything.
    /// </summary>
    private void OnDataReceived(byte[] producing)
    {
        // A callback already queued when Dispose detaches the handler still arrives; it is dropped
        // here.
        if (_disposed)
        {
            return;
        }

        // Decoding uses the mode we asked for, not one read back from the welder.
        var workingMode = _session.Desired.WorkingMode;
        var image = AImageDecoder.Decode(producing, _scaling, workingMode);
        var status = image.Status;

        Publish(_current, image.Current);
        Publish(_voltage, image.Voltage);
        Publish(_wireFeed, image.WireFeedSpeed);

        Publish(_powerSourceFault, status.PowerSourceFailure);
        Publish(_errorCode, status.FaultCode);
        Publish(_communicationReady, status.CommunicationReady);

        Publish(_settingOverRange, Bits.Get(producing, SettingOverRangeBit));
        // Kept in a local because it both publishes and gates the wire-inch release below.
        var wireFeederOk = Bits.Get(producing, WireFeederOkBit);
        Publish(_wireFeederOk, wireFeederOk);

        // Checked against the feeder's own bit: the inch is released only when the feeder does not report OK.
        if (!wireFeederOk)
        {
            ReleaseWireInchOnFeederFault();
        }
        // Publishing welding-start from the arc-ignited bit overwrites the host's ask on the
        // shared signal; OnHostSet skips the echo, so the desired assembly is not rewritten.
        Publish(_weldingStart, status.ArcIgnited);
        Publish(_arcStable, IsArcStable(status));

        Publish(_workingMode, workingMode);
        Publish(_pulseMode, workingMode == WeldingModeMap.PulseSynergy);
        // Pulse synergy (1) reads back as Manual; a following Manual write from the host would
        // select DC synergy (0).
        Publish(_mode, WeldingModeMap.ToWeldingMode(workingMode));
    }

    /// <summary>
    /// Any value other than A01 or A01AndA03, A03 included, uses the welding bit alone.
    /// </summary>
    private bool IsArcStable(AImageStatus status) => _arcStableSource switch
    {
        ArcStableSource.A01 => status.ArcIgnited,
        ArcStableSource.A01AndA03 => status.ArcIgnited && status.Welding,
        _ => status.Welding,
    };

    // =====================================================================================
    // Connection bridge
    // =====================================================================================

    private void OnConnectionChanged(bool connected)
    {
        // A02 tracks the connection. ArcStable and WireInch are dropped when the link goes down because
        // neither is rewritten while the machine is down — leaving them latched would say the arc was fine.
        Publish(_robotMotionRelease, connected);
        // Only the loss of the link clears these; a reconnect leaves them to the next producing
        // assembly. The inch is cleared in the desired assembly too, since OnHostSet skips the echo.
        if (!connected)
        {
            Publish(_arcStable, false);
            _session.Desired.WireInch = false;
            Publish(_wireInch, false);
        }
    }

    /// <summary>
    /// Releases a held wire inch, both in the desired assembly and on the host-facing signal.
    /// </summary>
    private void ReleaseWireInchOnFeederFault()
    {
        // Skips the write when no inch is held, since this runs every scan while the feeder is not
        // OK.
        if (!WireInch)
        {
            return;
        }

        // Cleared directly without the gate, then published, so OnHostSet sees the echo and does
        // not write again.
        _session.Desired.WireInch = false;
        Publish(_wireInch, false);
    }

    // =====================================================================================
    // Helpers
    // =====================================================================================

    private static WritableSignal<T> Signal<T>(string name, string? unit) => new(new SignalMetadata(
        Name: name,
        Source: new Uri("signal://evnotro/" + name),
        Unit: unit,
        SamplingFrequencyLimit: default));

    /// <summary>
    /// Writes the desired mode without range check, mode warning or lock.
    /// </summary>
    internal void SetWorkingModeForTest(int wireValue)
    {
        _session.Desired.WorkingMode = wireValue;
    }

    private void OnHostSet<T>(WritableSignal<T> signal, T value, Action write)
    {
        // Skips only when this thread is inside Publish for this very signal with an equal value;
        // a different value from a nested host write still goes through.
        if (ReferenceEquals(_publishingSignal, signal)
            && _publishingValue is T published
            && EqualityComparer<T>.Default.Equals(published, value))
        {
            return;
        }

        lock (_gate)
        {
            write();
        }
    }

    /// <summary>
    /// Saves and restores the previous markers so nested publishes unwind correctly, and restores
    /// them even when a subscriber throws.
    /// </summary>
    private static void Publish<T>(WritableSignal<T> signal, T value)
    {
        var previousSignal = _publishingSignal;
        var previousValue = _publishingValue;
        _publishingSignal = signal;
        _publishingValue = value;
        try
        {
            signal.Set(value);
        }
        finally
        {
            _publishingSignal = previousSignal;
            _publishingValue = previousValue;
        }
    }

    private void WarnNonJobMode(WeldingMode mode)
    {
        if (_nonJobModeWarned)
        {
            return;
        }

        _nonJobModeWarned = true;
        _logger.LogWarning(
            "Evnotro: welding mode set to {Mode}. This plugin version writes no setpoints, so E33–E64 stay zero. On a P02 = DN station the welder takes its parameters from the stored JOB and will ignore the mode; if the panel has been changed to P02 = DF the welder expects setpoints from us and will see zero current. Check P02 at the front panel.",
            mode);
    }

    /// <summary>
    /// Called once from the constructor; the flag keeps any later call silent.
    /// </summary>
    private void WarnAssumedScaling()
    {
        if (_assumedScalingWarned)
        {
            return;
        }

        _assumedScalingWarned = true;
        _logger.LogWarning(
            "Evnotro: the scaling profile is ASSUMED — no full-scale value has been measured against a real Artsen Plus/Pro 500. Current, voltage and wire-feed readings are proportional but their absolute values are not trustworthy. Set ScalingMeasured once the full scales have been measured.");
    }

    // =====================================================================================
    // Disposal — releases the subscriptions and the session
    // =====================================================================================

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before detaching so an OnDataReceived already running stops at its next check.
        _disposed = true;
        _session.DataReceived -= OnDataReceived;
        _session.ConnectionChanged -= OnConnectionChanged;

        // Released before the final publish, so clearing the inch below reaches no host-write
        // callback and leaves the desired assembly untouched.
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }
        _subscriptions.Clear();

        // WIRE_INCH_OUT is a host request, so it is cleared rather than restored.
        Publish(_wireInch, false);

        // The machine owns the session, so it disposes it last, after every handler is detached.
        _session.Dispose();
    }
}
