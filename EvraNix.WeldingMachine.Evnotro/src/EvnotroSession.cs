using System.Diagnostics;
using Microsoft.Extensions.Logging;
using EvraNix.Evnotro.Eip;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// One class-1 connection to a Evnotro welding machine, owning the whole arc.
/// </summary>
/// <remarks>
/// <para>
/// This is the class-1 counterpart of the class-3 <c>EvnotroController</c>, and it is not the
/// same design. A class-3 request/response can time out and be retried; a class-1 connection
/// has no such layer — its only signal that communication is alive is the T→O data packets.
/// So the session has two jobs the class-3 controller never had:
/// </para>
/// <list type="bullet">
///   <item><description>keep producing at the RPI even when there is nothing to weld, so the
///         welder does not hold the channel open on its own timeout-multiplier clock; and</description></item>
///   <item><description>return every output to zero-current zero-gas on the way out, because a
///         dead transport simply stops refreshing them and the valves stay open.</description></item>
/// </list>
/// </remarks>
public sealed class EvnotroSession : IDisposable
{
    private readonly EvnotroConnectionOptions _options;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;
    private readonly Lock _gate = new();

    private EipClient? _client;
    private Class1Session? _transport;
    private ForwardOpenSpec? _spec;
    private ConnectionKeys _keys;
    private FaultResetPolicy? _faultReset;
    private FrontPanelDiagnostic? _diagnostic;
    private long _lastCycleTimestamp;
    private long _packetsSentAtLastCycle;

    private volatile bool _linkUp;
    private volatile bool _communicationReady;

    private const ushort OwnershipConflict = 0x0106;

    /// <summary>
    /// The number of cycles transmitted in the safe state before the connection is torn down
    /// on disposal.
    /// </summary>
    public const int SafeStateCycles = 3;

    public DesiredEImage Desired { get; } = new();
    public bool IsConnected => _linkUp && _communicationReady;
    public AImageStatus Status { get; private set; }
    public string? LastError { get; private set; }
    public long ConnectionCount { get; private set; }

    public event Action<byte[]>? DataReceived;
    public event Action<bool>? ConnectionChanged;

    public EvnotroSession(EvnotroConnectionOptions options, ILogger logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options.Validate();

        Desired.Changed += PushDesiredToWire;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Re-renders the O→T image whenever the desired image changes.
    /// </summary>
    /// <remarks>
    /// If there is no connection this does nothing, and that is deliberate: the next
    /// connection renders the current <see cref="DesiredEImage"/> in full before its first
    /// packet is sent, so nothing is lost by not buffering the update.
    /// </remarks>
    private void PushDesiredToWire()
    {
        // The field is copied to a local because TearDown may null it concurrently from another
        // thread.
        var transport = _transport;
        if (transport is null)
            return;

        var snapshot = Desired.Snapshot();
        // The copy is clamped to the shorter of the two lengths, so an image larger than the
        // output buffer is truncated rather than overflowing it.
        transport.MutateOut(buffer =>
            snapshot.AsSpan(0, Math.Min(snapshot.Length, buffer.Length)).CopyTo(buffer));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (TryConnect(ct))
                    await HoldAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                // Transport and protocol failure are both per-connection: log, drop through to
                // TearDown, and reconnect. Nothing here faults the plugin.
                LastError = e.Message;
                _logger.LogWarning(e, "Evnotro session at {Ip}:{Port} failed", _options.Ip, _options.Port);
            }
            finally
            {
                TearDown();
            }

            // This check prevents a pointless delay after a cancellation that arrived during
            // teardown.
            if (ct.IsCancellationRequested)
                return;

            try
            {
                // The delay applies after every ended connection, whether it failed or dropped, so
                // a persistently failing device is retried at a fixed pace.
                await Task.Delay(_options.ReconnectDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <returns><c>false</c> if the connection could not be opened, which <see cref="RunAsync"/> retries.</returns>
    private bool TryConnect(CancellationToken ct)
    {
        var client = new EipClient();
        try
        {
            client.Connect(_options.Ip, _options.Port, _options.ConnectTimeoutMs);

            if (_options.AssertIdentity)
                AssertIdentity(client);

            var spec = BuildSpec();
            // Fresh random keys on every attempt keep a new Forward_Open from reusing the serials
            // of an old connection the welder has not yet reaped.
            var keys = ConnectionKeys.Mint();
            var result = client.ForwardOpen(spec,
                keys.ToConnectionId,
                keys.ConnectionSerial,
                keys.VendorId,
                keys.OriginatorSerial);

            var transport = new Class1Session(_options.ResolveAddress(), spec, result);
            transport.DataReceived += OnDataReceived;

            // Publish the live state before the first packet is sent, so the first cycle is
            // rendered from the current desired image.
            lock (_gate)
            {
                _client = client;
                _transport = transport;
                _spec = spec;
                _keys = keys;
                _faultReset = new FaultResetPolicy(_options);
                _diagnostic = new FrontPanelDiagnostic(_options.IgnitionTimeoutMs);
                _lastCycleTimestamp = Stopwatch.GetTimestamp();
                // The counter restarts at zero to match the new transport, whose sent count starts
                // fresh.
                _packetsSentAtLastCycle = 0;
                ConnectionCount++;
            }

            // Assert robot-ready and render the full desired image before the transport starts.
            Desired.RobotReadyAsserted = true;
            // This runs before Start, so the first packet the transport sends already carries
            // robot-ready and the current desired image.
            PushDesiredToWire();

            transport.Start();
            // IsConnected remains false until the first received packet reports
            // communication-ready.
            _linkUp = true;
            LastError = null;

            _logger.LogInformation(
                "Evnotro class-1 connection up to {Ip}: {Summary}, watchdog {Watchdog} ms",
                _options.Ip, result.Summary, _options.WatchdogMs);
            return true;
        }
        catch (CipException e) when (e.Status.Extended == OwnershipConflict)
        {
            // On this topology RocketWelder is the ONLY originator, so 0x0106 is never a
            // competing client — it is our own previous session that the welder's watchdog
            // has not yet reaped. Waiting and retrying is the entire recovery.
            LastError = e.Message;
            _logger.LogWarning(
                "Evnotro at {Ip} reports an ownership conflict (0x0106). On this topology " +
                "RocketWelder is the sole originator, so this is a previous connection of ours " +
                "that the welder's {Watchdog} ms watchdog has not yet reaped. Retrying in {Delay} ms.",
                _options.Ip, _options.WatchdogMs, _options.ReconnectDelayMs);

            client.Dispose();
            return false;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            _logger.LogWarning("Evnotro connect to {Ip}:{Port} failed: {Message}",
                _options.Ip, _options.Port, e.Message);
            // Disposing without Forward_Close does NOT leak a connection on the device: a
            // connection that is never closed simply ages out by its watchdog.
            client.Dispose();
            return false;
        }
    }

    private void AssertIdentity(EipClient client)
    {
        try
        {
            var identity = IdentityReader.Read(client);
            if (identity.MatchesDevice(EvnotroIdentity.Expected))
            {
                _logger.LogInformation("Evnotro identity at {Ip}: {Identity}", _options.Ip, identity);
                return;
            }

            // The connection still proceeds: the identity is a diagnostic, not a gate.
            _logger.LogWarning(
                "Evnotro identity mismatch at {Ip}. Expected {Expected}; the device reports {Actual}. " +
                "Continuing — the identity never gates the connection — but this is what being " +
                "pointed at the wrong device on a flat cell network looks like.",
                _options.Ip, EvnotroIdentity.Expected, identity);
        }
        catch (Exception e)
        {
            // A failed identity read is a diagnostic, never a gate.
            _logger.LogWarning(e,
                "Could not read the CIP identity at {Ip}. Continuing: the identity is a diagnostic, not a gate.",
                _options.Ip);
        }
    }

    /// <summary>
    /// Holds the connection until it drops, the watchdog fires, or cancellation.
    /// </summary>
    /// <remarks>
    /// Keeping the O→T watchdog fed is the transport's job on its own thread and is done
    /// whether or not anyone is welding. This loop only polls the link for death; the actual
    /// data path is <see cref="OnDataReceived"/>.
    /// </remarks>
    private async Task HoldAsync(CancellationToken ct)
    {
        // The event is raised on hold entry, but IsConnected is typically still false here because
        // communication-ready has not yet been read.
        RaiseConnectionChanged();

        while (!ct.IsCancellationRequested)
        {
            // Polling once per RPI means a timed-out or failed transport is noticed within about
            // one cycle.
            await Task.Delay(_options.RpiMs, ct);

            var transport = _transport;
            // A null transport means TearDown has already run, so holding is over.
            if (transport is null)
                return;

            // A silent T→O stream is a dead welder, not just a welder with the arc off.
            if (transport.TimedOut)
            {
                _logger.LogWarning(
                    "Evnotro at {Ip}: no T→O packet within the {Watchdog} ms watchdog. Dropping the connection.",
                    _options.Ip, _options.WatchdogMs);
                return;
            }

            if (transport.LastError is { } error)
            {
                _logger.LogWarning("Evnotro transport error at {Ip}: {Error}", _options.Ip, error);
                return;
            }
        }
    }

    /// <summary>
    /// Runs on the transport thread, once per data packet.
    /// </summary>
    /// <remarks>
    /// The fault-reset handshake and the front-panel diagnostic both run here, once per
    /// received packet.
    /// </remarks>
    private void OnDataReceived(byte[] producing)
    {
        var status = AImageStatus.Read(producing);
        Status = status;

        // IsConnected needs both the link flag and the welder's communication-ready bit. The event
        // fires only when this combination changes, not on every packet.
        var wasConnected = IsConnected;
        // A welder that drops communication-ready while packets still flow makes IsConnected false
        // without tearing the connection down.
        _communicationReady = status.CommunicationReady;
        if (IsConnected != wasConnected)
            RaiseConnectionChanged();

        CountTransmittedCycles();
        var elapsedMs = ElapsedSinceLastCycleMs();

        EvaluateFaultReset(status);
        EvaluateFrontPanel(status, elapsedMs);

        DataReceived?.Invoke(producing);
    }

    /// <summary>
    /// Notifies the desired image once per transmitted cycle.
    /// </summary>
    /// <remarks>
    /// Keyed off <see cref="Class1Session.PacketsSent"/> rather than off receives, because
    /// what settles the desired image is transmitting, not the welder answering.
    /// </remarks>
    private void CountTransmittedCycles()
    {
        var transport = _transport;
        if (transport is null)
            return;

        var sent = transport.PacketsSent;
        // Exchange makes the claimed range of packets disjoint from any other caller, so each
        // transmitted packet notifies the desired image once. If several packets went out between
        // receives, this notifies once for each of them.
        var previous = Interlocked.Exchange(ref _packetsSentAtLastCycle, sent);
        // When the count has not advanced since the last receive, the loop runs zero times.
        for (var i = previous; i < sent; i++)
            Desired.OnTransmitted();
    }

    private double ElapsedSinceLastCycleMs()
    {
        var now = Stopwatch.GetTimestamp();
        // The first cycle after connecting measures from the timestamp set in TryConnect, not from
        // zero, so the first elapsed value is never huge.
        var previous = Interlocked.Exchange(ref _lastCycleTimestamp, now);
        // This converts Stopwatch ticks to milliseconds. For example, 100,000 ticks at a 10 MHz
        // frequency is 10 ms.
        return (now - previous) * 1000.0 / Stopwatch.Frequency;
    }

    private void EvaluateFaultReset(AImageStatus status)
    {
        var policy = _faultReset;
        if (policy is null)
            return;

        // OnCycle reports true only for the faults the policy accepts as ours. Those are answered
        // by pulsing the reset for the configured number of cycles.
        if (policy.OnCycle(status.PowerSourceFailure, status.FaultCode))
        {
            Desired.PulseFailureReset(_options.FaultResetPulseCycles);
            _logger.LogInformation(
                "Evnotro at {Ip} was latched in Err{Code} — the communication fault our own disconnect " +
                "causes, and one the welder's front panel cannot clear. Pulsing E12 for {Cycles} cycles.",
                _options.Ip, policy.ObservedFaultCode, _options.FaultResetPulseCycles);
            return;
        }

        // A real arc fault is left exactly where it is, and logged every cycle it reads.
        if (policy.Decision == FaultResetDecision.LeftForOperator && status.PowerSourceFailure)
        {
            _logger.LogWarning(
                "Evnotro at {Ip} reports fault code {Code}. E12 is deliberately NOT pulsed: only Err27 " +
                "and Err28 are ours to clear, and clearing anything else would hide a real power-source " +
                "fault. Clear it from the panel, or through the plugin's failure-reset signal.",
                _options.Ip, policy.ObservedFaultCode);
        }
    }

    private void EvaluateFrontPanel(AImageStatus status, double elapsedMs)
    {
        var diagnostic = _diagnostic;
        if (diagnostic is null)
            return;

        // The intent is read from the desired image rather than computed alongside it, so this
        // can never drift from what is being transmitted.
        var intentToWeld = Desired.WeldingStart && Desired.RobotReadyAsserted;

        if (diagnostic.Observe(intentToWeld, status.ArcIgnited, elapsedMs))
            _logger.LogWarning("Evnotro at {Ip}: {Warning}", _options.Ip, diagnostic.Warning);
    }

    private void RaiseConnectionChanged()
    {
        try
        {
            ConnectionChanged?.Invoke(IsConnected);
        }
        catch (Exception e)
        {
            // A raising subscriber must never propagate into reconnection.
            _logger.LogWarning(e, "A connection-changed subscriber threw; the session continues.");
        }
    }

    private ForwardOpenSpec BuildSpec()
        => ForwardOpenSpec.ExclusiveOwner() with
        {
            ConfigInstance = (ushort)_options.ConfigInstance,
            RpiMicroseconds = _options.RpiMicroseconds,
            TimeoutMultiplierCode = _options.TimeoutMultiplierCode,
        };

    /// <summary>
    /// Tears the current connection down, whatever state it is in.
    /// </summary>
    /// <remarks>
    /// Returns the desired image to the safe state, disposes the transport, then sends
    /// Forward_Close and disposes the client.
    /// </remarks>
    private void TearDown()
    {
        EipClient? client;
        Class1Session? transport;
        ForwardOpenSpec? spec;
        ConnectionKeys keys;

        lock (_gate)
        {
            client = _client;
            transport = _transport;
            spec = _spec;
            keys = _keys;
            _client = null;
            _transport = null;
            _spec = null;
            _faultReset = null;
            _diagnostic = null;
        }

        // This is read before the flags are cleared, so the connection-changed event fires only if
        // the session was actually reported as connected.
        var wasConnected = IsConnected;
        _linkUp = false;
        _communicationReady = false;

        // Returns EVERY output field to zero: the safe state an orderly close must leave behind.
        Desired.ReturnToSafe();
        // ...and clears robot-ready, so the next connection asserts it afresh.
        Desired.RobotReadyAsserted = false;

        if (transport is not null)
        {
            // The handler is unsubscribed before dispose, so a late packet cannot run the fault or
            // diagnostic logic against a torn-down session.
            transport.DataReceived -= OnDataReceived;
            transport.Dispose();
        }

        // The spec is checked together with the client because Forward_Close needs the same spec
        // and keys that opened the connection.
        if (client is not null && spec is not null)
        {
            // A failed close is reported but never thrown: the welder's own watchdog will reap it.
            try
            {
                client.ForwardClose(spec, keys.ConnectionSerial, keys.VendorId, keys.OriginatorSerial);
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Forward_Close failed; the watchdog will reap the connection.");
            }
            client.Dispose();
        }

        if (wasConnected)
            RaiseConnectionChanged();
    }

    /// <summary>
    /// Keeps the transport open until at least <paramref name="cycles"/> more packets have been
    /// sent, or a deadline passes.
    /// </summary>
    private void TransmitAtLeast(int cycles)
    {
        var transport = _transport;
        if (transport is null)
            return;

        // The target is taken from the current count, so only packets sent after this call count
        // towards it. For example, 3 cycles at a 10 ms RPI gives a deadline of max(500, 300) = 500
        // ms.
        var target = transport.PacketsSent + cycles;
        // A stalled send loop must not hang disposal or stall the plugin's worker thread.
        var deadline = TimeSpan.FromMilliseconds(Math.Max(500, _options.RpiMs * cycles * 10));
        var started = Stopwatch.StartNew();

        while (transport.PacketsSent < target && started.Elapsed < deadline)
        {
            try
            {
                Thread.Sleep(1);
            }
            catch (ThreadInterruptedException)
            {
                return;
            }
        }

        if (transport.PacketsSent < target)
        {
            _logger.LogWarning(
                "Evnotro at {Ip}: only {Sent} of {Wanted} safe-state cycles were transmitted before " +
                "closing. The welder will fall back on its own {Watchdog} ms watchdog.",
                _options.Ip, cycles - (target - transport.PacketsSent), cycles, _options.WatchdogMs);
        }
    }

    public void Dispose()
    {
        // Zero the arc BEFORE cancelling the loop, so the transport that keeps running while
        // we wait for it to wind down is already producing the safe state.
        Desired.WeldingStart = false;
        Desired.Gas = false;
        Desired.WireInch = false;
        // This waits for the safe image to actually go out on the wire before the loop is
        // cancelled and the transport is disposed.
        TransmitAtLeast(SafeStateCycles);

        _cts.Cancel();
        try
        {
            // The wait is bounded to 5 s. If the loop has not finished by then, TearDown below
            // still runs.
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // Cancellation is the expected outcome.
        }

        // TearDown also runs inside the loop's finally block. A second call finds the fields
        // already null and only repeats the safe-state writes.
        TearDown();
        // The handler is detached after TearDown, so the safe-state changes made by TearDown still
        // reach the wire.
        Desired.Changed -= PushDesiredToWire;
        _cts.Dispose();
    }
}
