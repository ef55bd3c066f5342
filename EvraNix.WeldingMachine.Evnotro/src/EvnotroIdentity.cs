using EvraNix.Evnotro.Eip;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// What the device calls itself: the CIP Identity Object (class 1), read once on connect.
/// </summary>
public readonly record struct EvnotroIdentity(
    ushort VendorId,
    ushort DeviceType,
    ushort ProductCode,
    byte MajorRevision,
    byte MinorRevision,
    string ProductName)
{
    /// <summary>The expected identity: vendor 90, device type 43, product code 55,
    /// revision 1.35, "CompactCom 40 EIP".</summary>
    public static EvnotroIdentity Expected { get; } =
        new(VendorId: 90, DeviceType: 43, ProductCode: 55,
            MajorRevision: 1, MinorRevision: 35, ProductName: "CompactCom 40 EIP");

    /// <summary>
    /// "vendor 90, device type 43, product code 55, revision 1.35, 'CompactCom 40 EIP'" — so a
    /// log line says what the device IS, not that it looked sane.
    /// </summary>
    public override string ToString()
        => $"vendor {VendorId}, device type {DeviceType}, product code {ProductCode}, " +
           $"revision {MajorRevision}.{MinorRevision}, '{ProductName}'";

    /// <summary>
    /// True when vendor, device type, product code and revision all agree. The product name is
    /// not compared.
    /// </summary>
    public bool MatchesDevice(EvnotroIdentity other)
        => VendorId == other.VendorId
           && DeviceType == other.DeviceType
           && ProductCode == other.ProductCode
           && MajorRevision == other.MajorRevision
           && MinorRevision == other.MinorRevision;
}
