namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// The four Forward_Open selectors that together identify one connection to an adapter.
/// </summary>
public readonly record struct ConnectionKeys(
    uint ToConnectionId,
    ushort ConnectionSerial,
    ushort VendorId,
    uint OriginatorSerial)
{
    /// <summary>
    /// The vendor id this app presents on every Forward_Open.
    /// </summary>
    public const ushort RocketWelderVendorId = 255;

    /// <summary>
    /// Mints a fresh, per-session set of keys: the connection id, connection serial and
    /// originator serial are random and non-zero, the vendor id is <see cref="RocketWelderVendorId"/>.
    /// </summary>
    public static ConnectionKeys Mint()
        => new(
            (uint)Random.Shared.Next(1, int.MaxValue),
            (ushort)Random.Shared.Next(1, ushort.MaxValue),
            RocketWelderVendorId,
            (uint)Random.Shared.Next(1, int.MaxValue));
}
