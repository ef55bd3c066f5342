// Stand-in for the Evnotro welder's EtherNet/IP adapter: a device is not rebuilt, so this answers
// on loopback what the plug-in asks of one. Explicit messaging on TCP 44818 (RegisterSession,
// UnRegisterSession, SendRRData with the Identity object, the Assembly object's attribute 3 of
// instances 100 and 150, Forward_Open and Forward_Close) and class-1 I/O on UDP 2222. Each T→O image is computed from the last E image received and this stand-in's
// own settings, with the project's own SignalMap, Bits and ScalingProfile.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvraNix.Evnotro.Eip;
using EvraNix.Evnotro.Eip.Signals;
using EvraNix.WeldingMachine.Evnotro;

namespace EvraNix.Stubs.Welder;

/// <summary>What the stand-in welder is and what it does when asked to weld.</summary>
public sealed record WelderSettings
{
    public IPAddress Address { get; init; } = IPAddress.Parse("127.0.0.2");
    public EvnotroIdentity Identity { get; init; } = EvnotroIdentity.Expected;
    public float Volts { get; init; } = 20f;
    public float Amps { get; init; } = 150f;
    public float WireCmMin { get; init; } = 500f;
    /// <summary>A fault code standing from the start (A06 and A09–A16) until E12 rises; 0 for none.</summary>
    public int FaultCode { get; init; }
    /// <summary>The wire feeder does not report OK (A28 low).</summary>
    public bool FeederFault { get; init; }
    /// <summary>E01 and E02 strike no arc.</summary>
    public bool NoArc { get; init; }

    /// <summary>Reads <c>--address A --volts V --amps A --wire CMMIN --fault N --feeder-fault --no-arc
    /// --identity VENDOR,TYPE,PRODUCT,MAJOR.MINOR,NAME</c>.</summary>
    public static WelderSettings Parse(string[] args)
    {
        var settings = new WelderSettings();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            float Number() => float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
            settings = args[i] switch
            {
                "--address" => settings with { Address = IPAddress.Parse(Next()) },
                "--volts" => settings with { Volts = Number() },
                "--amps" => settings with { Amps = Number() },
                "--wire" => settings with { WireCmMin = Number() },
                "--fault" => settings with { FaultCode = int.Parse(Next()) },
                "--feeder-fault" => settings with { FeederFault = true },
                "--no-arc" => settings with { NoArc = true },
                "--identity" => settings with { Identity = ParseIdentity(Next()) },
                _ => throw new ArgumentException($"Unknown option {args[i]}."),
            };
        }
        return settings;
    }

    private static EvnotroIdentity ParseIdentity(string text)
    {
        var p = text.Split(',', 5);
        var rev = p[3].Split('.');
        return new(ushort.Parse(p[0]), ushort.Parse(p[1]), ushort.Parse(p[2]), byte.Parse(rev[0]), byte.Parse(rev[1]), p[4]);
    }
}

/// <summary>The stand-in welder; listening from construction until disposed.</summary>
public sealed class WelderStandIn : IDisposable
{
    private readonly WelderSettings _settings;
    private readonly TcpListener _listener;
    private readonly Socket _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _gate = new();
    private readonly byte[] _e = new byte[SignalMap.AssemblySize];
    private int _faultCode;
    private uint _nextHandle;

    // The one class-1 connection, while open.
    private bool _open;
    private uint _otId, _toId;
    private ushort _serial, _vendor;
    private uint _originatorSerial;
    private IPEndPoint? _toTarget;
    private uint _toRpiUs;
    private double _watchdogMs;
    private DateTime _lastOt;

    /// <summary>One line per request and per change of the E image received.</summary>
    public event Action<string>? Log;

    /// <summary>The last E image read out of the O→T frames.</summary>
    public byte[] LastEImage { get { lock (_gate) return (byte[])_e.Clone(); } }

    /// <summary>A07, communication ready; a test may drop it while the images keep flowing.</summary>
    public bool CommunicationReady { get; set; } = true;

    public WelderStandIn(WelderSettings settings)
    {
        _settings = settings;
        _faultCode = settings.FaultCode;
        _listener = new TcpListener(settings.Address, EipClient.DefaultPort);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        // ReuseAddress lets this socket share port 2222 with an originator's wildcard socket on the
        // same machine; datagrams to this address still come here.
        _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Bind(new IPEndPoint(settings.Address, Class1Session.IoPort));
        new Thread(AcceptLoop) { IsBackground = true, Name = "welder-tcp" }.Start();
        new Thread(ReceiveLoop) { IsBackground = true, Name = "welder-udp-rx" }.Start();
        new Thread(ProduceLoop) { IsBackground = true, Name = "welder-udp-tx" }.Start();
    }

    private void Say(string line) => Log?.Invoke(line);

    // ------------------------------------------------------------------ explicit messaging

    private void AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch { return; }
            new Thread(() => Serve(client)) { IsBackground = true, Name = "welder-session" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        client.NoDelay = true;
        var peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        using var _ = client;
        using var stream = client.GetStream();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var header = new byte[CipEncap.HeaderSize];
                stream.ReadExactly(header);
                var data = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
                stream.ReadExactly(data);
                ushort command = BinaryPrimitives.ReadUInt16LittleEndian(header);
                byte[] reply;
                switch (command)
                {
                    case CipEncap.RegisterSession:
                        uint handle;
                        lock (_gate) handle = ++_nextHandle;
                        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), handle);
                        Say($"RegisterSession: handle {handle}");
                        reply = data;
                        break;
                    case CipEncap.UnRegisterSession:
                        Say("UnRegisterSession");
                        return;
                    case CipEncap.SendRRData:
                        reply = SendRRData(data, peer);
                        break;
                    default:
                        Say($"Encapsulation command 0x{command:X4} refused");
                        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 0x0001);
                        reply = [];
                        break;
                }
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), (ushort)reply.Length);
                stream.Write(header);
                stream.Write(reply);
            }
        }
        catch (Exception)
        {
            // The originator closed the connection, or the stand-in is stopping.
        }
    }

    /// <summary>Unpacks the unconnected data item, answers it, and packs the reply the same way.</summary>
    private byte[] SendRRData(byte[] frame, IPAddress peer)
    {
        int count = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(6));
        int o = 8;
        byte[] request = [];
        for (int i = 0; i < count && o + 4 <= frame.Length; i++)
        {
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(o));
            int len = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(o + 2));
            if (type == 0x00B2) request = frame.AsSpan(o + 4, len).ToArray();
            o += 4 + len;
        }
        var (general, extended, data) = MessageRouter(request, peer);
        var item = new List<byte> { (byte)(request[0] | 0x80), 0, general, (byte)(extended is null ? 0 : 1) };
        if (extended is { } ext) item.AddRange(BitConverter.GetBytes(ext));
        item.AddRange(data);
        var reply = new byte[16 + item.Count];
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(12), 0x00B2);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(14), (ushort)item.Count);
        item.CopyTo(reply, 16);
        return reply;
    }

    private (byte General, ushort? Extended, byte[] Data) MessageRouter(byte[] request, IPAddress peer)
    {
        byte service = request[0];
        int pathLength = request[1] * 2;
        var path = ReadPath(request.AsSpan(2, pathLength));
        var body = request.AsSpan(2 + pathLength);
        path.TryGetValue(0x20, out var cls);
        path.TryGetValue(0x24, out var instance);
        if (service == ConnectionManager.ForwardOpenService && cls == ConnectionManager.ClassCode)
            return ForwardOpen(body, peer);
        if (service == ConnectionManager.ForwardCloseService && cls == ConnectionManager.ClassCode)
            return ForwardClose(body);
        path.TryGetValue(0x30, out var attribute);
        if (cls == EipClient.AssemblyClass && attribute == 3 && AssemblyData(service, instance, body) is { } assembly)
            return assembly;
        if (service != EipClient.GetAttributeSingle)
        {
            Say($"Service 0x{service:X2} to class 0x{cls:X2}: not supported");
            return (0x08, null, []);
        }
        if (cls != EipClient.IdentityClass || instance != 1)
        {
            Say($"Get_Attribute_Single class 0x{cls:X2} instance {instance}: no such object");
            return (0x05, null, []);
        }
        var id = _settings.Identity;
        byte[]? value = attribute switch
        {
            1 => BitConverter.GetBytes(id.VendorId),
            2 => BitConverter.GetBytes(id.DeviceType),
            3 => BitConverter.GetBytes(id.ProductCode),
            4 => [id.MajorRevision, id.MinorRevision],
            7 => [(byte)id.ProductName.Length, .. Encoding.ASCII.GetBytes(id.ProductName)],
            _ => null,
        };
        Say($"Get_Attribute_Single identity attribute {attribute}{(value is null ? ": not supported" : "")}");
        return value is null ? ((byte)0x14, null, []) : ((byte)0x00, null, value);
    }

    /// <summary>
    /// Attribute 3 of the Assembly object: the A image (100) read as a T→O frame carries it, the E
    /// image (150) read, or written as an O→T frame would; null for any other request.
    /// </summary>
    private (byte, ushort?, byte[])? AssemblyData(byte service, int instance, ReadOnlySpan<byte> body)
    {
        byte[] data = [];
        string? changed = null;
        lock (_gate)
        {
            switch ((service, instance))
            {
                case (EipClient.GetAttributeSingle, SignalMap.ProducingAssembly):
                    ComputeAImage(data = new byte[SignalMap.AssemblySize]);
                    break;
                case (EipClient.GetAttributeSingle, SignalMap.ConsumingAssembly):
                    data = (byte[])_e.Clone();
                    break;
                case (EipClient.SetAttributeSingle, SignalMap.ConsumingAssembly):
                    changed = StoreEImage(body);
                    break;
                default:
                    return null;
            }
        }
        Say($"{(service == EipClient.GetAttributeSingle ? "Get" : "Set")}_Attribute_Single assembly {instance}");
        if (changed is not null) Say(changed);
        return ((byte)0x00, null, data);
    }

    /// <summary>Logical segments of an EPATH, by their 8-bit type (class 0x20, instance 0x24, attribute 0x30).</summary>
    private static Dictionary<int, int> ReadPath(ReadOnlySpan<byte> path)
    {
        var segments = new Dictionary<int, int>();
        for (int o = 0; o + 1 < path.Length;)
        {
            int type = path[o] & 0xFE;
            bool wide = (path[o] & 0x01) != 0;
            segments.TryAdd(type, wide ? BinaryPrimitives.ReadUInt16LittleEndian(path[(o + 2)..]) : path[o + 1]);
            o += wide ? 4 : 2;
        }
        return segments;
    }

    private (byte, ushort?, byte[]) ForwardOpen(ReadOnlySpan<byte> body, IPAddress peer)
    {
        // body: tick, ticks, O→T id, T→O id, serial, vendor, originator serial, multiplier code,
        // 3 reserved, O→T RPI, O→T parameters, T→O RPI, T→O parameters, transport, path.
        lock (_gate)
        {
            if (_open)
            {
                Say("Forward_Open refused: a connection is already open (0x0106)");
                return (0x01, 0x0106, []);
            }
            _toId = BinaryPrimitives.ReadUInt32LittleEndian(body[6..]);
            _serial = BinaryPrimitives.ReadUInt16LittleEndian(body[10..]);
            _vendor = BinaryPrimitives.ReadUInt16LittleEndian(body[12..]);
            _originatorSerial = BinaryPrimitives.ReadUInt32LittleEndian(body[14..]);
            int multiplier = 4 << body[18];
            uint otRpi = BinaryPrimitives.ReadUInt32LittleEndian(body[22..]);
            _toRpiUs = BinaryPrimitives.ReadUInt32LittleEndian(body[28..]);
            _otId = (uint)Random.Shared.Next(1, int.MaxValue);
            _watchdogMs = otRpi / 1000.0 * multiplier;
            _toTarget = new IPEndPoint(peer, Class1Session.IoPort);
            _lastOt = DateTime.UtcNow;
            _open = true;
            Say($"Forward_Open: O→T id 0x{_otId:X8}, T→O id 0x{_toId:X8}, RPI {otRpi / 1000.0}/{_toRpiUs / 1000.0} ms, producing to {_toTarget}");
            var reply = new byte[26];
            BinaryPrimitives.WriteUInt32LittleEndian(reply, _otId);
            body.Slice(6, 12).CopyTo(reply.AsSpan(4));
            BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(16), otRpi);
            BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(20), _toRpiUs);
            return (0x00, null, reply);
        }
    }

    private (byte, ushort?, byte[]) ForwardClose(ReadOnlySpan<byte> body)
    {
        lock (_gate) _open = false;
        Say("Forward_Close: producing stopped");
        // The reply echoes the serial, vendor and originator serial, then no application data.
        return (0x00, null, [.. body.Slice(2, 8), 0, 0]);
    }

    // ------------------------------------------------------------------ class-1 I/O

    private void ReceiveLoop()
    {
        var buf = new byte[600];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (!_cts.IsCancellationRequested)
        {
            int n;
            try { n = _udp.ReceiveFrom(buf, ref from); }
            catch { return; }
            // Count, sequenced address item (id, sequence), data item (CIP sequence, Run/Idle, E image).
            if (n < 24 || BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(2)) != 0x8002) continue;
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(6));
            var image = buf.AsSpan(24, n - 24);
            string? changed = null;
            lock (_gate)
            {
                if (!_open || id != _otId) continue;
                _lastOt = DateTime.UtcNow;
                changed = StoreEImage(image);
            }
            if (changed is not null) Say(changed);
        }
    }

    /// <summary>
    /// Takes an E image as the welder's command; the line that tells of it, or null when nothing
    /// changed. A rising E12 clears the standing fault. Called under the gate.
    /// </summary>
    private string? StoreEImage(ReadOnlySpan<byte> image)
    {
        image = image[..Math.Min(image.Length, _e.Length)];
        if (image.SequenceEqual(_e)) return null;
        bool resetRose = Bits.Get(image, DesiredEImage.FailureReset) && !Bits.Get(_e, DesiredEImage.FailureReset);
        image.CopyTo(_e);
        var changed = "E image: " + Describe(_e);
        if (resetRose && _faultCode != 0)
        {
            changed += $"; failure reset clears Err{_faultCode}";
            _faultCode = 0;
        }
        return changed;
    }

    private static string Describe(byte[] e)
    {
        var bits = SignalMap.InputBits.Where(b => b.Get(e, DesiredEImage.Wire)).Select(b => b.Tag);
        return $"[{string.Join(' ', bits)}] working mode {SignalMap.WorkingMode.Value(e)}, JOB {SignalMap.JobNumber.Value(e)}";
    }

    private void ProduceLoop()
    {
        uint sequence = 0;
        while (!_cts.IsCancellationRequested)
        {
            byte[]? frame = null;
            IPEndPoint? target;
            uint rpiUs;
            lock (_gate)
            {
                target = _toTarget;
                rpiUs = _toRpiUs;
                if (_open && (DateTime.UtcNow - _lastOt).TotalMilliseconds > _watchdogMs)
                {
                    _open = false;
                    Say($"Watchdog: no O→T frame within {_watchdogMs} ms; connection dropped");
                }
                if (_open)
                {
                    sequence++;
                    frame = new byte[20 + SignalMap.AssemblySize];
                    BinaryPrimitives.WriteUInt16LittleEndian(frame, 2);
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), 0x8002);
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), 8);
                    BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(6), _toId);
                    BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(10), sequence);
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(14), 0x00B1);
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(16), 2 + SignalMap.AssemblySize);
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(18), (ushort)sequence);
                    ComputeAImage(frame.AsSpan(20));
                }
            }
            if (frame is not null && target is not null)
            {
                try { _udp.SendTo(frame, target); }
                catch { if (_cts.IsCancellationRequested) return; }
            }
            Thread.Sleep(Math.Max(1, (int)((frame is null ? 20_000 : rpiUs) / 1000)));
        }
    }

    /// <summary>The welder's answer to the last E image; called under the gate.</summary>
    private void ComputeAImage(Span<byte> a)
    {
        var scale = ScalingProfile.Assumed;
        Bits.Set(a, AImageStatus.CommunicationReadyBit, CommunicationReady, DesiredEImage.Wire);
        Bits.Set(a, 28, !_settings.FeederFault, DesiredEImage.Wire); // A28 wire feeder OK
        bool weld = Bits.Get(_e, DesiredEImage.StartWelding) && Bits.Get(_e, DesiredEImage.RobotReady) && !_settings.NoArc;
        if (weld)
        {
            Bits.Set(a, AImageStatus.ArcIgnitedBit, true, DesiredEImage.Wire);
            Bits.Set(a, AImageStatus.WeldingBit, true, DesiredEImage.Wire);
            SignalMap.RealVoltage.Write(a, ScalingProfile.ToCounts(_settings.Volts, scale.FeedbackVoltageFullScaleV));
            SignalMap.RealCurrent.Write(a, ScalingProfile.ToCounts(_settings.Amps, scale.FeedbackCurrentFullScaleA));
        }
        if (weld || Bits.Get(_e, DesiredEImage.Inching))
            SignalMap.WireSpeed.Write(a, ScalingProfile.ToCounts(_settings.WireCmMin, scale.FeedbackWireFeedFullScaleCmMin));
        if (_faultCode != 0)
        {
            Bits.Set(a, AImageStatus.PowerSourceFailureBit, true, DesiredEImage.Wire);
            SignalMap.ErrorCode.Write(a, _faultCode);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _udp.Close();
    }
}
