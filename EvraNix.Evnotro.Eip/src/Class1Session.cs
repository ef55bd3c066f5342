using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvraNix.Evnotro.Eip;

/// <summary>
/// A live Class-1-style implicit I/O connection with the device over UDP/2222.
///
/// A fixed-period transmit loop sends the O→T data (with an optional Run/Idle header) at the requested RPI,
/// and a receive loop accepts T→O frames that match the assigned connection ID. The watchdog is the RPI
/// times the connection timeout multiplier.
/// </summary>
public sealed class Class1Session : IDisposable
{
    public const int IoPort = 2222;

    private readonly ForwardOpenSpec _spec;
    private readonly ForwardOpenResult _conn;
    private readonly IPEndPoint _target;
    private readonly byte[] _out;
    private readonly byte[] _in;
    private readonly object _gate = new();

    private Socket? _socket;
    private Thread? _txThread;
    private Thread? _rxThread;
    private CancellationTokenSource? _cts;
    private uint _txAddrSeq;
    private ushort _txCipSeq;

    /// <summary>Run/Idle header value: true = Run.</summary>
    public bool RunBit { get; set; } = true;

    /// <summary>Outbound O→T packets sent.</summary>
    public long PacketsSent { get; private set; }

    /// <summary>Every inbound packet that parsed and matched our assigned T→O connection ID.</summary>
    public long PacketsReceived { get; private set; }

    public long MalformedReceived { get; private set; }
    public DateTimeOffset? LastReceivedUtc { get; private set; }
    public ushort LastRxCipSequence { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// Stale only after at least one matching frame has arrived; before the first frame it stays
    /// false. With a 10 000 µs RPI and multiplier 4, silence longer than 40 ms counts as timed out.
    /// </summary>
    public bool TimedOut =>
        LastReceivedUtc is { } last &&
        (DateTimeOffset.UtcNow - last).TotalMilliseconds > _spec.RpiMicroseconds / 1000.0 * _spec.TimeoutMultiplier;

    /// <summary>
    /// Same limit as TimedOut, truncated to whole milliseconds. For example, 2 500 µs × 4 gives 10.
    /// </summary>
    public int WatchdogMs => (int)(_spec.RpiMicroseconds / 1000.0 * _spec.TimeoutMultiplier);

    /// <summary>Fires on the receive thread for each T→O frame that matches the connection ID.</summary>
    public event Action<byte[]>? DataReceived;

    public Class1Session(IPAddress targetAddress, ForwardOpenSpec spec, ForwardOpenResult conn)
    {
        _spec = spec;
        _conn = conn;
        _target = new IPEndPoint(targetAddress, IoPort);
        // The O→T buffer may be zero-length, and BuildOutPacket then copies no data.
        _out = new byte[Math.Max(spec.OtDataSize, 0)];
        // The T→O buffer is at least one byte, so snapshots and DataReceived always carry an array
        // of length 1 or more.
        _in = new byte[Math.Max(spec.ToDataSize, 1)];
    }

    /// <summary>Snapshot of the produced instance. The device sees whatever is here at each tick.</summary>
    public byte[] SnapshotOut() { lock (_gate) return (byte[])_out.Clone(); }

    /// <summary>Snapshot of the last T→O instance received.</summary>
    public byte[] SnapshotIn() { lock (_gate) return (byte[])_in.Clone(); }

    /// <summary>
    /// Mutate the produced buffer in place.
    /// </summary>
    public void MutateOut(Action<byte[]> edit) { lock (_gate) edit(_out); }

    public void Start()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Held at once, so Dispose also closes a socket whose bind or multicast join throws.
        _socket = socket;
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bind to IoPort so the device's unicast and multicast T→O traffic both arrive here.
        socket.Bind(new IPEndPoint(IPAddress.Any, IoPort));
        // The 500 ms timeout lets ReceiveLoop wake up and check for cancellation even when the
        // device is silent.
        socket.ReceiveTimeout = 500;

        if (_conn.MulticastAddress is { } mcast)
        {
            // Only join if the device actually sent us a multicast address in its sockaddr item.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(mcast, IPAddress.Any));
        }

        // Everything is assigned before the threads start, because both loops dereference _socket
        // and share the token.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        _rxThread = new Thread(() => ReceiveLoop(ct)) { IsBackground = true, Name = "cip-class1-rx" };
        _txThread = new Thread(() => TransmitLoop(ct)) { IsBackground = true, Name = "cip-class1-tx" };
        _rxThread.Start();
        _txThread.Start();
    }

    /// <summary>
    /// Fixed-period transmit at the requested RPI.
    /// </summary>
    private void TransmitLoop(CancellationToken ct)
    {
        // The period is clamped to at least 1 ms, so an RPI below 1000 µs cannot make the loop
        // spin. For example, 500 µs still ticks every 1 ms.
        double periodMs = Math.Max(1, _spec.RpiMicroseconds / 1000.0);
        // Absolute-deadline scheduling: accumulate the target instant and sleep until it.
        double nextMs = 0;
        var clock = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested)
        {
            // Deadlines build up from zero on the stopwatch, so sleep rounding does not add up to
            // drift over many ticks.
            nextMs += periodMs;
            double delay = nextMs - clock.Elapsed.TotalMilliseconds;
            if (delay > 0)
                Thread.Sleep((int)Math.Ceiling(delay));
            else
                nextMs = clock.Elapsed.TotalMilliseconds; // overran the deadline - resync rather than burst

            try
            {
                byte[] packet = BuildOutPacket();
                _socket!.SendTo(packet, _target);
                lock (_gate) PacketsSent++;
            }
            catch (Exception ex)
            {
                // Disposing closes the socket under a blocked or pending SendTo. The failure that
                // follows is expected and ends the loop without recording an error.
                if (ct.IsCancellationRequested) break;
                lock (_gate) LastError = $"tx: {ex.Message}";
            }
        }
    }

    private byte[] BuildOutPacket()
    {
        // The data item is the 2-byte CIP sequence count plus the declared wire size. The 18
        // header bytes are the item count (2), the address item header (4), connection ID and
        // sequence (8), and the data item header (4).
        int payload = 2 + _spec.OtWireSize;
        byte[] p = new byte[18 + payload];
        int o = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), 0x0002); o += 2;       // CPF item count
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), 0x8002); o += 2;       // sequenced address item
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), 8);    o += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(o), _conn.OtConnectionId); o += 4;
        // Both sequence counters and the copy of _out are taken under _gate, so a MutateOut edit
        // is never half-seen. Each packet also gets its own pair of sequence numbers.
        lock (_gate)
        {
            // The 32-bit address sequence and the 16-bit CIP sequence are pre-incremented, so the
            // first packet carries 1. Both wrap silently at their type's maximum.
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(o), ++_txAddrSeq);     o += 4;
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), 0x00b1);           o += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), (ushort)payload);  o += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(o), ++_txCipSeq);      o += 2;

            // Run/Idle header, emitted when the connection declares one.
            if (_spec.OtRunIdleHeader)
            {
                // The Run/Idle header occupies 4 bytes ahead of the application data. Changing
                // RunBit takes effect from the next tick.
                BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(o), RunBit ? 1u : 0u);
                o += 4;
            }
            if (_out.Length > 0) _out.CopyTo(p.AsSpan(o));
        }
        return p;
    }

    private void ReceiveLoop(CancellationToken ct)
    {
        byte[] buf = new byte[600];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            int n;
            // The first catch swallows receive timeouts. The second records other errors while the
            // session is live. The last catch ends the loop once cancellation has begun.
            try { n = _socket!.ReceiveFrom(buf, ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { continue; }
            catch (Exception ex) when (!ct.IsCancellationRequested) { lock (_gate) LastError = $"rx: {ex.Message}"; continue; }
            catch { break; }

            // A frame without both a sequenced address item and a data item counts as malformed.
            // Parsed frames for other connections are dropped silently.
            if (!TryParse(buf.AsSpan(0, n), out uint connId, out ushort cipSeq, out var data))
            { lock (_gate) MalformedReceived++; continue; }
            if (connId != _conn.ToConnectionId) continue;   // UDP is connectionless; filter to ours

            byte[]? pushed = null;
            lock (_gate)
            {
                // Only the overlap is copied. A short frame leaves the tail of _in holding older
                // bytes, and a long frame is cut to _in's size.
                data.Slice(0, Math.Min(data.Length, _in.Length)).CopyTo(_in);
                PacketsReceived++; LastRxCipSequence = cipSeq; LastReceivedUtc = DateTimeOffset.UtcNow;
                pushed = (byte[])_in.Clone();
            }
            // The event is raised outside the lock with a private clone. Handlers cannot stall the
            // transmit loop or change _in.
            DataReceived?.Invoke(pushed);
        }
    }

    private static bool TryParse(ReadOnlySpan<byte> p, out uint connectionId, out ushort cipSequence,
                                 out ReadOnlySpan<byte> data)
    {
        connectionId = 0; cipSequence = 0; data = default;
        if (p.Length < 2) return false;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(p);
        int o = 2;
        bool sockInfo = false, gotData = false;
        // Unknown item types are skipped by their length. If an item type repeats, the last
        // occurrence wins.
        for (int i = 0; i < count; i++)
        {
            // Every read is bounds-checked against the frame, so a length field that overruns the
            // datagram rejects the whole frame.
            if (o + 4 > p.Length) return false;
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(p[o..]);
            ushort len = BinaryPrimitives.ReadUInt16LittleEndian(p[(o + 2)..]);
            o += 4;
            if (o + len > p.Length) return false;
            var item = p.Slice(o, len);
            if (type == 0x8002 && len >= 8) { connectionId = BinaryPrimitives.ReadUInt32LittleEndian(item); sockInfo = true; }
            else if (type == 0x00b1 && len >= 2)
            { cipSequence = BinaryPrimitives.ReadUInt16LittleEndian(item); data = item[2..]; gotData = true; }
            o += len;
        }
        return sockInfo && gotData;
    }

    // ------------------------------------------------------------------ dispose

    public void Dispose()
    {
        // Cancel first, then close the socket to unblock ReceiveFrom. Each thread gets 500 ms to
        // exit before the socket is disposed.
        try { _cts?.Cancel(); } catch { }
        try { _socket?.Close(); } catch { }
        _txThread?.Join(500);
        _rxThread?.Join(500);
        _socket?.Dispose();
        _socket = null;
        _cts?.Dispose();
        _cts = null;
    }
}
