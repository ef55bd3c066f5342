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
