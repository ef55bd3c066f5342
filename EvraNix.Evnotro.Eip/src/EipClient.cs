using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace EvraNix.Evnotro.Eip;

/// <summary>CIP general status plus, when general is 1, the connection manager's extended status word.</summary>
public sealed record CipStatus(byte General, ushort Extended)
{
    /// <summary>
    /// Only the general status decides success. The extended word is informational.
    /// </summary>
    public bool IsSuccess => General == 0x00;

    public override string ToString() => General switch
    {
        0x00 => "success",
        0x01 => $"connection failure (extended 0x{Extended:X4} — {ExtendedText(Extended)})",
        0x05 => "path destination unknown (no such object/instance)",
        0x08 => "service not supported",
        0x09 => "invalid attribute value",
        0x0e => "attribute not settable",
        0x13 => "not enough data",
        0x14 => "attribute not supported",
        0x15 => "too much data",
        _    => $"CIP general status 0x{General:X2}",
    };

    private static string ExtendedText(ushort e) => e switch
    {
        0x0100 => "connection already in use",
        0x0103 => "transport class/trigger not supported",
        0x0106 => "ownership conflict — another scanner owns this connection",
        0x0107 => "target connection not found",
        0x0108 => "invalid network connection parameter",
        0x0109 => "invalid connection size",
        0x0110 => "target application not configured",
        0x0111 => "RPI not supported",
        0x0113 => "out of connections",
        0x0114 => "vendor ID or product code mismatch",
        0x0115 => "device type mismatch",
        0x0116 => "revision mismatch",
        0x0117 => "invalid produced or consumed application path",
        0x0118 => "invalid or inconsistent configuration application path",
        0x0119 => "non-listen-only connection not opened",
        0x011A => "target object out of connections",
        0x0127 => "invalid originator-to-target size",
        0x0128 => "invalid target-to-originator size",
        0x0129 => "invalid configuration application path",
        0x012A => "invalid consuming application path",
        0x012B => "invalid producing application path",
        _      => "see CIP Volume 1 Table 3-5.33",
    };
}

public sealed class CipException : Exception
{
    public CipStatus Status { get; }

    public CipException(CipStatus status, string what) : base($"{what}: {status}") => Status = status;
}

/// <summary>
/// One TCP session to an EtherNet/IP device on port 44818, speaking explicit CIP.
///
/// Enough surface for a client: RegisterSession, SendRRData over the unconnected message router, and
/// Get_Attribute_Single / Set_Attribute_Single against Assembly (0x04). Implicit I/O itself runs over UDP (see
/// Class1Session).
/// </summary>
public sealed class EipClient : IDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private uint _session;
    private readonly object _gate = new();

    public const ushort DefaultPort = 44818;

    public const byte GetAttributeSingle = 0x0e;
    public const byte SetAttributeSingle = 0x10;
    public const ushort AssemblyClass    = 0x04;
    public const ushort IdentityClass    = 0x01;

    /// <summary>
    /// Connected only after a session handle has been set. Dispose resets the handle to zero.
    /// </summary>
    public bool IsConnected => _tcp?.Connected == true && _session != 0;
    public uint SessionHandle => _session;

    /// <summary>
    /// TCP connect bounded by <paramref name="timeoutMs"/>, then RegisterSession (protocol version 1,
    /// options 0), keeping the session handle the device returns. A refused or timed-out connect
    /// throws, and so does a refused registration.
    /// </summary>
    public void Connect(string host, int port, int timeoutMs)
    {
        var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
        try
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                try { tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch (OperationCanceledException)
                { throw new TimeoutException($"No TCP connection to {host}:{port} within {timeoutMs} ms."); }
            }

            lock (_gate)
            {
                _tcp = tcp;
                _stream = tcp.GetStream();
                Span<byte> register = stackalloc byte[4];
                BinaryPrimitives.WriteUInt16LittleEndian(register, 1);
                var (header, _) = SendEncapsulation(CipEncap.RegisterSession, 0, register);
                _session = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            }
        }
        catch
        {
            Dispose();
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Best-effort UnRegisterSession then close.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // UnRegisterSession is sent only if a session exists. Failures are ignored so the
            // stream and socket are always released.
            try { if (_session != 0 && _stream != null)
                SendEncapsulation(CipEncap.UnRegisterSession, _session, ReadOnlySpan<byte>.Empty); }
            catch { }
            _session = 0;
            _stream?.Dispose(); _stream = null;
            _tcp?.Dispose();    _tcp = null;
        }
    }

    // ------------------------------------------------------------------ attributes

    /// <summary>
    /// Read an Assembly instance byte string. The classic data-assembly definition is attribute 3.
    /// </summary>
    public byte[] ReadAssembly(int instance) =>
        GetAttribute(AssemblyClass, (ushort)instance, 3);

    /// <summary>
    /// Write an Assembly instance attribute 3.
    /// </summary>
    public void WriteAssembly(int instance, ReadOnlySpan<byte> data) =>
        SetAttribute(AssemblyClass, (ushort)instance, 3, data);

    public byte[] GetAttribute(ushort cls, ushort instance, ushort attribute)
    {
        byte[] path = BuildPath(cls, instance, attribute);
        var req = new byte[2 + path.Length];
        req[0] = GetAttributeSingle;
        // The path size is given in 16-bit words. BuildPath always produces an even number of
        // bytes, for example 6 bytes becomes 3 words.
        req[1] = (byte)(path.Length / 2);
        path.CopyTo(req.AsSpan(2));

        var (status, data) = SendUnconnected(req);
        if (!status.IsSuccess)
            throw new CipException(status, $"Get_Attribute_Single class 0x{cls:X2} instance {instance} attribute {attribute}");
        return data;
    }

    public void SetAttribute(ushort cls, ushort instance, ushort attribute, ReadOnlySpan<byte> value)
    {
        byte[] path = BuildPath(cls, instance, attribute);
        var req = new byte[2 + path.Length + value.Length];
        req[0] = SetAttributeSingle;
        req[1] = (byte)(path.Length / 2);
        path.CopyTo(req.AsSpan(2));
        value.CopyTo(req.AsSpan(2 + path.Length));

        var (status, _) = SendUnconnected(req);
        if (!status.IsSuccess)
            throw new CipException(status, $"Set_Attribute_Single class 0x{cls:X2} instance {instance} attribute {attribute}");
    }

    /// <summary>Our own interface address, for the Forward_Open socket address item.</summary>
    public IPAddress LocalAddress
    {
        get
        {
            // Falls back to Any when no TCP connection exists. An IPv4-mapped IPv6 address is
            // unmapped so the socket address item carries a plain IPv4 address.
            var ep = _tcp?.Client.LocalEndPoint as IPEndPoint;
            var a  = ep?.Address ?? IPAddress.Any;
            return a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
        }
    }

    // ------------------------------------------------------------------ connection manager

    /// <summary>
    /// Forward_Open as a CLASS 1 implicit I/O connection. Opening one is what makes the
    /// device start emitting UDP/2222, which is why Class1Session must run the watchdog afterwards.
    /// </summary>
    public ForwardOpenResult ForwardOpen(ForwardOpenSpec spec, uint toConnectionId,
                                         ushort connectionSerial, ushort vendorId, uint originatorSerial)
    {
        byte[] req = ConnectionManager.BuildForwardOpen(spec, toConnectionId,
            connectionSerial, vendorId, originatorSerial);

        // One socket-address item per direction, originator-to-target first then target-to-originator.
        var extra = new List<byte>();
        int n = 0;
        if (spec.IncludeSocketInfo)
        {
            // The O→T item advertises Any and the T→O item advertises our own interface. Both use
            // the spec's I/O port.
            extra.AddRange(ConnectionManager.BuildSocketAddressItem(0x8000, IPAddress.Any, spec.IoPort));
            extra.AddRange(ConnectionManager.BuildSocketAddressItem(0x8001, LocalAddress, spec.IoPort));
            // The two extra items must be counted in the CPF item count that SendUnconnected
            // writes.
            n = 2;
        }

        var (status, data, mcast) = SendUnconnected(req, CollectionsMarshal.AsSpan(extra), n);
        if (!status.IsSuccess)
            throw new CipException(status, $"Forward_Open (path {spec.PathText}, O→T {spec.OtDeclaredSize} B, T→O {spec.ToDeclaredSize} B declared)");
        return ConnectionManager.ParseForwardOpenReply(data, mcast);
    }

    public CipStatus ForwardClose(ForwardOpenSpec spec, ushort connectionSerial,
                                  ushort vendorId, uint originatorSerial)
    {
        byte[] req = ConnectionManager.BuildForwardClose(spec, connectionSerial, vendorId, originatorSerial);
        // Forward_Close failures are returned rather than thrown, so teardown can continue.
        var (status, _, _) = SendUnconnected(req, ReadOnlySpan<byte>.Empty, 0);
        return status;
    }

    /// <summary>
    /// Probe mode: same path-building as GetAttribute/SetAttribute, but returns the status instead of
    /// throwing, so callers can survey what a device does and does not answer.
    /// </summary>
    public (CipStatus Status, byte[] Data) TryService(byte service, ushort cls, ushort instance,
                                                      ushort? attribute, ReadOnlySpan<byte> payload = default)
    {
        byte[] path = BuildPath(cls, instance, attribute);
        var req = new byte[2 + path.Length + payload.Length];
        req[0] = service;
        req[1] = (byte)(path.Length / 2);
        path.CopyTo(req.AsSpan(2));
        payload.CopyTo(req.AsSpan(2 + path.Length));

        // The status is returned without checking success. Encapsulation or transport errors still
        // throw from SendEncapsulation.
        return SendUnconnected(req);
    }

    // ------------------------------------------------------------------ transport

    private static byte[] BuildPath(ushort cls, ushort instance, ushort? attribute)
    {
        var p = new List<byte>(8);
        void Seg(byte type8, ushort value)
        {
            // A value up to 255 uses the 8-bit segment form: type and value. Larger values use the
            // 16-bit form, with the type's low bit set, a pad byte, then the value little-endian.
            // For example, instance 0x0123 gives 25 00 23 01.
            if (value <= 0xff) { p.Add(type8); p.Add((byte)value); }
            else { p.Add((byte)(type8 | 0x01)); p.Add(0x00); p.Add((byte)(value & 0xff)); p.Add((byte)(value >> 8)); }
        }
        Seg(0x20, cls); Seg(0x24, instance);
        if (attribute is not null) Seg(0x30, attribute.Value);
        return p.ToArray();
    }

    /// <summary>
    /// Unconnected explicit messaging through the session's own router path (empty path = "self").
    /// </summary>
    private (CipStatus, byte[]) SendUnconnected(ReadOnlySpan<byte> messageRouterRequest)
    {
        var (s, d, _) = SendUnconnected(messageRouterRequest, ReadOnlySpan<byte>.Empty, 0);
        return (s, d);
    }

    private (CipStatus Status, byte[] Data, IPAddress? Multicast) SendUnconnected(
        ReadOnlySpan<byte> messageRouterRequest, ReadOnlySpan<byte> extraItems, int extraItemCount)
    {
        // CPF: interface 0 : uint32, timeout : uint16, item count : uint16,
        //      null address item (type 0x0000, length 0),
        //      unconnected data item (type 0x00B2, length), followed by any extra items.
        // extraItemCount is INCLUDED in that count.
        Span<byte> frame = stackalloc byte[16 + messageRouterRequest.Length + extraItems.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame[0..],  0);         // interface handle, CIP
        BinaryPrimitives.WriteUInt16LittleEndian(frame[4..],  5); // timeout, seconds
        // Two fixed items, the null address item and the unconnected data item, plus any
        // caller-supplied extra items.
        BinaryPrimitives.WriteUInt16LittleEndian(frame[6..],  (ushort)(2 + extraItemCount));
        BinaryPrimitives.WriteUInt16LittleEndian(frame[8..],  0x0000);
        BinaryPrimitives.WriteUInt16LittleEndian(frame[10..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(frame[12..], 0x00B2);
        BinaryPrimitives.WriteUInt16LittleEndian(frame[14..], (ushort)messageRouterRequest.Length);
        messageRouterRequest.CopyTo(frame[16..]);
        if (!extraItems.IsEmpty) extraItems.CopyTo(frame[(16 + messageRouterRequest.Length)..]);

        var (_, payload) = SendEncapsulation(CipEncap.SendRRData, _session, frame);
        return ParseMessageRouterReply(payload);
    }

    /// <summary>Parse out the message router reply and any multicast socket address item.</summary>
    private static (CipStatus Status, byte[] Data, IPAddress? Multicast) ParseMessageRouterReply(byte[] payload)
    {
        if (payload.Length < 10)
            throw new InvalidOperationException("Truncated SendRRData reply.");
        // The item count sits after the 4-byte interface handle and the 2-byte timeout, so at
        // offset 6. The items start at 8.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6));
        int o = 8;
        CipStatus? status = null;
        byte[] data = [];
        IPAddress? multicast = null;
        for (int i = 0; i < count; i++)
        {
            // A truncated item list stops parsing instead of throwing. Whatever was parsed so far
            // is used.
            if (o + 4 > payload.Length) break;
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(o));
            ushort len  = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(o + 2));
            o += 4;
            if (o + len > payload.Length) break;
            var item = payload.AsSpan(o, len);

            if (type == 0x00B2)
            {
                if (item.Length < 4) throw new InvalidOperationException("Truncated message router reply.");
                byte g = item[2], add = item[3];
                // The additional status size is in words. The extended status is read only when at
                // least one word is present, and the reply data starts after those words. For
                // example, size 1 means data starts at offset 6.
                ushort ext = add >= 1 && item.Length >= 6 ? BinaryPrimitives.ReadUInt16LittleEndian(item[4..]) : (ushort)0;
                status = new CipStatus(g, ext);
                data = item[(4 + add * 2)..].ToArray();
            }
            else if (type == 0x8001 && item.Length >= 8)
            {
                // Socket address item: sockaddr family : int16, port : uint16, IP : uint32, zero : 64.
                var ip = new IPAddress(item.Slice(4, 4).ToArray());
                // Only multicast counts — ParseForwardOpenReply takes this as the class1 multicast address.
                if (ip.GetAddressBytes()[0] is >= 224 and <= 239)
                    multicast = ip;
            }
            o += len;
        }
        // A reply is required to contain a data item. Without one there is no status to report.
        if (status is null) throw new InvalidOperationException("No unconnected data item in the reply.");
        return (status, data, multicast);
    }

    private (byte[] Header, byte[] Data) SendEncapsulation(ushort command, uint session, ReadOnlySpan<byte> data)
    {
        // One request/reply exchange at a time on the shared stream, so replies cannot interleave
        // between callers.
        lock (_gate)
        {
            var stream = _stream ?? throw new InvalidOperationException("Not connected.");
            var hdr = new byte[CipEncap.HeaderSize];
            BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(0), command);
            BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(2), (ushort)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(4), session);
            stream.Write(hdr);
            if (data.Length > 0) stream.Write(data);
            stream.Flush();

            byte[] reply = ReadExactly(stream, CipEncap.HeaderSize);
            int len = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(2));
            byte[] payload = len > 0 ? ReadExactly(stream, len) : [];
            // The encapsulation status is at offset 8 of the header. Any non-zero value throws
            // after the payload is read, so the next reply starts at its own header.
            uint status = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(8));
            if (status != 0)
                throw new InvalidOperationException($"Encapsulation error 0x{status:X8} on command 0x{command:X4}.");

            return (reply, payload);
        }
    }

    private static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var buf = new byte[count];
        int filled = 0;
        while (filled < count)
        {
            // NetworkStream.Read can return fewer bytes than requested, so the loop keeps reading.
            // A return of zero means the peer closed the connection.
            int n = stream.Read(buf, filled, count - filled);
            if (n <= 0) throw new IOException("Connection closed by the device.");
            filled += n;
        }
        return buf;
    }
}
