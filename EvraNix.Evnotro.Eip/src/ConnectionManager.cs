using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace EvraNix.Evnotro.Eip;

/// <summary>A Forward_Open request description.</summary>
public sealed record ForwardOpenSpec
{
    public const ushort AssemblyClass = 0x04;

    /// <summary>Leave true. The defaults are config 0, consume 0x96, produce 0x64.</summary>
    public bool IncludeConfigSegment { get; init; } = true;
    public ushort ConfigInstance { get; init; } = 0;
    public ushort ConsumeInstance { get; init; } = 0x96;
    public ushort ProduceInstance { get; init; } = 0x64;

    /// <summary>Application data size in bytes.</summary>
    public int OtDataSize { get; init; } = 37;
    public int ToDataSize { get; init; } = 37;

    /// <summary>O→T wire layout carries a 32-bit Run/Idle header ahead of the assembly data.
    /// T→O is pure data. The size word covers the whole packet, header included.</summary>
    public bool OtRunIdleHeader { get; init; } = true;

    /// <summary>Requested packet interval, 20 ms by default.</summary>
    public uint RpiMicroseconds { get; init; } = 20_000;
    /// <summary>Timeout multiplier code; 0 means x4.</summary>
    public byte TimeoutMultiplierCode { get; init; }

    public CipConnectionType OtType { get; init; } = CipConnectionType.PointToPoint;
    public CipConnectionType ToType { get; init; } = CipConnectionType.PointToPoint;
    public CipPriority Priority { get; init; } = CipPriority.Scheduled;

    /// <summary>When true, socket information with the I/O port is included.</summary>
    public bool IncludeSocketInfo { get; init; } = true;
    public ushort IoPort { get; init; } = Class1Session.IoPort;

    /// <summary>
    /// The O→T wire size counts the 4-byte Run/Idle header only when it is enabled. With the
    /// defaults, 37 + 4 gives 41.
    /// </summary>
    public int OtWireSize => OtDataSize + (OtRunIdleHeader ? 4 : 0);
    public int ToWireSize => ToDataSize;

    /// <summary>When true, the declared sizes include the 16-bit sequence count.</summary>
    public bool SequenceCountInDeclaredSize { get; init; } = true;
    private int SeqOverhead => SequenceCountInDeclaredSize ? 2 : 0;
    /// <summary>
    /// With the defaults the O→T declared size is 41 + 2 = 43 and the T→O size is 37 + 2 = 39.
    /// These are the values packed into the network parameter words.
    /// </summary>
    public int OtDeclaredSize => OtWireSize + SeqOverhead;
    public int ToDeclaredSize => ToWireSize + SeqOverhead;

    /// <summary>
    /// Each code step doubles the multiplier: code 0 gives x4, 1 gives x8, 3 gives x32. A code of 5
    /// or more overflows the 8 bits the request reserves for it.
    /// </summary>
    public int TimeoutMultiplier => 4 << TimeoutMultiplierCode;

    /// <summary>The default command/control connection.</summary>
    public static ForwardOpenSpec ExclusiveOwner() => new();

    /// <summary>Input-only heartbeat: consumes the producer's current data, owns nothing.</summary>
    public static ForwardOpenSpec InputOnly() => new()
    {
        ConsumeInstance = 3, OtDataSize = 0, OtRunIdleHeader = false,
    };

    /// <summary>Multicast listen-only: rides the same multicast group the producer is already
    /// sending.</summary>
    public static ForwardOpenSpec ListenOnly() => new()
    {
        ConsumeInstance = 4, OtDataSize = 0, OtRunIdleHeader = false, ToType = CipConnectionType.Multicast,
    };

    public string PathText
    {
        get
        {
            // PathText formats the same bytes BuildPath produces, for example "20 04 24 00 2C 96
            // 2C 64" with the defaults.
            var p = BuildPath();
            return string.Join(' ', p.Select(b => b.ToString("X2")));
        }
    }

    /// <summary>EPATH: 20 04 (class) [24 cfg] 2C consume 2C produce, logical segments.</summary>
    public byte[] BuildPath()
    {
        var dst = new List<byte>(10);
        Seg(dst, 0x20, AssemblyClass);
        if (IncludeConfigSegment) Seg(dst, 0x24, ConfigInstance);
        Seg(dst, 0x2C, ConsumeInstance);
        Seg(dst, 0x2C, ProduceInstance);
        return dst.ToArray();
    }

    internal static void Seg(List<byte> dst, byte type8, ushort value)
    {
        // Instances up to 0xFF use the 8-bit form, type byte then value. Larger ones set bit 0 of
        // the type for the 16-bit form, with a pad byte and then the value low byte first. 0x96
        // becomes 2C 96, and 0x0190 becomes 2D 00 90 01.
        if (value <= 0xFF)
        {
            dst.Add(type8);
            dst.Add((byte)value);
        }
        else
        {
            dst.Add((byte)(type8 | 1));
            dst.Add(0);
            dst.Add((byte)value);
            dst.Add((byte)(value >> 8));
        }
    }

    /// <summary>Builds a network parameter word from connection type, priority and size.</summary>
    public static ushort NetworkParameters(CipConnectionType type, CipPriority priority, int size)
        => (ushort)(((int)type << 13) | ((int)priority << 10) | (size & 0x1FF));
}

/// <summary>Ports and connection ids recovered from a Forward_Open reply payload, including the
/// APIs the adapter actually granted.</summary>
public sealed record ForwardOpenResult(
    uint OtConnectionId,
    uint ToConnectionId,
    ushort ConnectionSerial,
    ushort VendorId,
    uint OriginatorSerial,
    uint OtApiMicroseconds,
    uint ToApiMicroseconds,
    IPAddress? MulticastAddress)
{
    public string Summary =>
        $"O→T id 0x{OtConnectionId:X8} · T→O id 0x{ToConnectionId:X8} · " +
        $"API {OtApiMicroseconds / 1000.0:0.#}/{ToApiMicroseconds / 1000.0:0.#} ms" +
        (MulticastAddress is null ? "" : $" · multicast {MulticastAddress}");
}

/// <summary>Builds and parses Connection Manager requests.</summary>
public static class ConnectionManager
{
    public const ushort ClassCode = 0x0006;
    public const byte ForwardOpenService = 0x54;
    public const byte ForwardCloseService = 0x4E;

    // Priority/time tick and timeout ticks sent with every request.
    private const byte PriorityTimeTick = 0x0A;
    private const byte TimeoutTicks = 0x0E;

    public static byte[] BuildForwardOpen(ForwardOpenSpec spec,
                                          uint toConnectionId, ushort connectionSerial,
                                          ushort vendorId, uint originatorSerial)
    {
        var epath = spec.BuildPath();
        // There are 36 fixed bytes from the service code to the path size, and 6 bytes of class 1,
        // instance 1 path ahead of them. With the default path of 8 bytes the buffer is 50 bytes.
        var dst = new byte[36 + 6 + epath.Length];
        int i = 0;
        dst[i++] = ForwardOpenService;
        dst[i++] = 2;
        dst[i++] = 0x20; dst[i++] = (byte)ClassCode; dst[i++] = 0x24; dst[i++] = 1;
        dst[i++] = PriorityTimeTick;
        dst[i++] = TimeoutTicks;

        // Originator-to-target connection id is assigned by the target and ignored here.
        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), 0); i += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), toConnectionId); i += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i), connectionSerial); i += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i), vendorId); i += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), originatorSerial); i += 4;

        dst[i++] = spec.TimeoutMultiplierCode;
        // The three reserved bytes are left at zero by the fresh array.
        i += 3; // reserved

        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), spec.RpiMicroseconds); i += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i),
            ForwardOpenSpec.NetworkParameters(spec.OtType, spec.Priority, spec.OtDeclaredSize)); i += 2;
        // The same RPI is requested in both directions.
        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), spec.RpiMicroseconds); i += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i),
            ForwardOpenSpec.NetworkParameters(spec.ToType, spec.Priority, spec.ToDeclaredSize)); i += 2;

        dst[i++] = 0x01;            // transport class 1, cyclic
        // The path size is counted in 16-bit words. Every segment Seg writes is 2 or 4 bytes, so
        // the path length is always even.
        dst[i++] = (byte)(epath.Length / 2);
        epath.CopyTo(dst.AsSpan(i));
        return dst;
    }

    public static ForwardOpenResult ParseForwardOpenReply(ReadOnlySpan<byte> data, IPAddress? multicast)
    {
        // The reply needs 26 bytes: two ids, serial, vendor, originator serial and the two APIs
        // take 24 of them. The multicast address is supplied by the caller and never read from
        // this payload.
        if (data.Length < 26)
            throw new InvalidOperationException("Forward_Open reply is too short.");
        return new ForwardOpenResult(
            BinaryPrimitives.ReadUInt32LittleEndian(data),
            BinaryPrimitives.ReadUInt32LittleEndian(data[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[10..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[12..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[20..]),
            multicast);
    }

    public static byte[] BuildForwardClose(ForwardOpenSpec spec,
                                           ushort connectionSerial, ushort vendorId, uint originatorSerial)
    {
        var epath = spec.BuildPath();
        // Forward_Close has 16 fixed bytes, then the path size and a reserved byte, then the same
        // path as the open. The path must match the Forward_Open that the serial, vendor and
        // originator serial identify.
        var dst = new byte[16 + 2 + epath.Length];
        int i = 0;
        dst[i++] = ForwardCloseService;
        dst[i++] = 2;
        dst[i++] = 0x20; dst[i++] = (byte)ClassCode; dst[i++] = 0x24; dst[i++] = 1;
        dst[i++] = PriorityTimeTick;
        dst[i++] = TimeoutTicks;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i), connectionSerial); i += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(i), vendorId); i += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(dst.AsSpan(i), originatorSerial); i += 4;
        dst[i++] = (byte)(epath.Length / 2);
        dst[i++] = 0x00;
        epath.CopyTo(dst.AsSpan(i));
        return dst;
    }

    /// <summary>Socket Address item of the given type. Port, address and sin_family (AF_INET)
    /// are big-endian.</summary>
    public static byte[] BuildSocketAddressItem(ushort typeId, IPAddress address, ushort port)
    {
        // An IPv4-mapped IPv6 address is unwrapped so its 4 bytes fit the item. Any other non-IPv4
        // address is replaced by 0.0.0.0.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork)
            address = IPAddress.Any;

        var dst = new byte[20];
        BinaryPrimitives.WriteUInt16LittleEndian(dst, typeId);
        // The item length of 16 covers family, port, 4 address bytes and 8 zero bytes that stay
        // zero.
        BinaryPrimitives.WriteUInt16LittleEndian(dst.AsSpan(2), 16);
        // Unlike the little-endian type and length words, the sockaddr fields are written
        // big-endian.
        BinaryPrimitives.WriteInt16BigEndian(dst.AsSpan(4), (short)AddressFamily.InterNetwork);
        BinaryPrimitives.WriteUInt16BigEndian(dst.AsSpan(6), port);
        address.GetAddressBytes().CopyTo(dst.AsSpan(8));
        return dst;
    }
}
