using System.Buffers.Binary;
using System.Net.Sockets;

namespace EvraNix.Evnotro.Eip;

/// <summary>
/// Connection types for EtherNet/IP connections.
/// </summary>
public enum CipConnectionType
{
    /// <summary>
    /// Numeric values are fixed codes, so members must not be renumbered or reordered.
    /// </summary>
    Null = 0,
    Multicast = 1,
    PointToPoint = 2,
}

/// <summary>CIP connection scheduling priority.</summary>
public enum CipPriority
{
    /// <summary>
    /// Values 0..3 are the fixed priority codes; keep them unchanged.
    /// </summary>
    Low = 0,
    High = 1,
    Scheduled = 2,
    Urgent = 3,
}

/// <summary>EtherNet/IP encapsulation command codes and the fixed header size.</summary>
public static class CipEncap
{
    /// <summary>Command, length, session handle, status, sender context and options.</summary>
    public const int HeaderSize = 24;

    public const ushort RegisterSession = 0x0065;
    public const ushort UnRegisterSession = 0x0066;
    public const ushort SendRRData = 0x006F;
}
