using System.Net;
using System.Net.Sockets;
using System.Numerics;
using EvraNix.Evnotro.Eip;
using EvraNix.Evnotro.Eip.Signals;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Everything the class-1 TRANSPORT needs, and nothing it doesn’t.
///
/// Two of these fields are COUPLED rather than independent, and the coupling is the trap:
/// <code>
///   watchdog  =  RpiMs  x  TimeoutMultiplier        the CONSUMING side's timeout
/// </code>
/// Lower the RPI without lowering the multiplier and the consuming watchdog shrinks in
/// proportion (200 ms x 64 = 12.8 s down to 20 ms x 64 = 1.28 s). Treat the pair as one unit
/// and change both, or neither.
///
/// RPI and multiplier are therefore FIELDS RATHER THAN CONSTANTS, and so is the fault-reset
/// SHAPE. A consumer gets 20 / 4 / the default shape by default and should change them
/// deliberately, never accidentally via a DTO that leaves them unset.
/// </summary>
public sealed record EvnotroConnectionOptions
{
    /// <summary>
    /// A four-part literal IPv4 address, because the transport it feeds builds one with
    /// IPAddress.Parse and nothing else — there is no fallback to a host name.
    /// </summary>
    public string Ip { get; init; } = SignalMap.DefaultHost;

    /// <summary>
    /// The default here is the port EtherNet/IP uses for explicit messaging over TCP; Validate
    /// accepts any value from 1 to 65535.
    /// </summary>
    public int Port { get; init; } = EipClient.DefaultPort;

    /// <summary>
    /// RpiMs is the cycle time of the connection. Validate caps it at 3200, so RpiMicroseconds
    /// peaks at 3,200,000 and always fits in a uint.
    /// </summary>
    public int RpiMs { get; init; } = 20;

    /// <summary>
    /// Only powers of two from 4 to 512 pass Validate. Because WatchdogMs is RpiMs times this
    /// value, the defaults give 20 x 4 = 80 ms.
    /// </summary>
    public int TimeoutMultiplier { get; init; } = 4;

    /// <summary>
    /// Validate accepts only 0 or 1.
    /// </summary>
    public int ConfigInstance { get; init; } = 0;

    public int ConnectTimeoutMs { get; init; } = 3000;

    public int ReconnectDelayMs { get; init; } = 1000;

    /// <summary>
    /// The hold and pulse cycle counts are validated separately. Nothing here requires the hold
    /// count to be larger than the pulse count.
    /// </summary>
    public int FaultResetHoldCycles { get; init; } = 5;

    public int FaultResetPulseCycles { get; init; } = 3;

    public bool AutoResetCommsFaults { get; init; } = true;

    /// <summary>
    /// How long a throw waits for the PLC to answer the ignition REQUEST before giving up.
    ///
    /// <b>0 disables the timeout.</b> A non-zero value must lie in 500–60000 ms, and if one IS
    /// set it must be longer than a weld, or it throws on welds that would have completed.
    /// </summary>
    public int IgnitionTimeoutMs { get; init; } = 0;

    /// <summary>
    /// Assert the connected device is Evnotro’s. Disable only against another CompactCom
    /// deployment.
    /// </summary>
    public bool AssertIdentity { get; init; } = true;

    /// <summary>
    /// <see cref="Ip"/> as an address for LOGGING and for the transport. Never resolves — a bad
    /// value fails here, on the caller’s thread, rather than throwing from inside the
    /// device’s worker and looking like a network fault.
    /// </summary>
    public IPAddress ResolveAddress() => IPAddress.Parse(Ip);

    /// <summary>
    /// The RPI in MICROSECONDS.
    /// </summary>
    public uint RpiMicroseconds => (uint)(RpiMs * 1000);

    /// <summary>
    /// Multiplier to its wire code, which deliberately starts at 4x rather than 1.
    /// </summary>
    public byte TimeoutMultiplierCode => (byte)(BitOperations.Log2((uint)TimeoutMultiplier) - 2);

    /// <summary>
    /// The consuming watchdog in ms, for logging.
    ///
    /// Deliberately NOT checked against anything: whether a PARTICULAR pair is good is run
    /// data, not something this record can decide.
    /// </summary>
    public int WatchdogMs => RpiMs * TimeoutMultiplier;

    /// <summary>
    /// Throws <see cref="ArgumentException"/> naming the FIRST invalid field. Idempotent, and
    /// safe to call from the hot path: every check is arithmetic.
    ///
    /// Deliberately NOT checked: that FaultResetHoldCycles exceeds FaultResetPulseCycles.
    /// </summary>
    public void Validate()
    {
        // The first failing check throws and the rest are skipped. For that reason the address is
        // checked before any of the range checks.
        if (!IsDottedQuad(Ip))
            throw new ArgumentException(
                $"Ip is '{Ip}', which is not a four-part literal IPv4 address. The class-1 transport " +
                "is built from IPAddress.Parse, so a host name would connect over TCP and then fail " +
                "once the device already looked connected — and a truncated address is worse, because " +
                "it silently succeeds against a DIFFERENT machine.",
                nameof(Ip));

        // Each Require call names only its own field. A later field is reported only after every
        // earlier field has passed.
        Require(Port is >= 1 and <= 65535, nameof(Port), Port, "1–65535");
        Require(RpiMs is >= 1 and <= 3200, nameof(RpiMs), RpiMs,
            "1–3200 ms");
        Require(ConnectTimeoutMs is >= 500 and <= 30_000, nameof(ConnectTimeoutMs), ConnectTimeoutMs,
            "500–30000 ms");
        Require(ReconnectDelayMs is >= 250 and <= 60_000, nameof(ReconnectDelayMs), ReconnectDelayMs,
            "250–60000 ms");
        // Any other value fails here at configuration time, before any connection is attempted.
        Require(ConfigInstance is 0 or 1, nameof(ConfigInstance), ConfigInstance, "0 or 1");
        Require(FaultResetHoldCycles is >= 1 and <= 100, nameof(FaultResetHoldCycles), FaultResetHoldCycles,
            "1–100 cycles");
        Require(FaultResetPulseCycles is >= 1 and <= 50, nameof(FaultResetPulseCycles), FaultResetPulseCycles,
            "1–50 cycles");
        // 0 is not "below the floor", it is OFF.
        Require(IgnitionTimeoutMs is 0 or (>= 500 and <= 60_000), nameof(IgnitionTimeoutMs),
            IgnitionTimeoutMs, "500–60000 ms, or 0 to disable");

        // The wire carries log2(n/4), so only these eight are expressible. BitOperations.Log2
        // would otherwise silently floor a 70 to a 64.
        Require(TimeoutMultiplier is 4 or 8 or 16 or 32 or 64 or 128 or 256 or 512,
            nameof(TimeoutMultiplier), TimeoutMultiplier,
            "a power of two from 4 to 512 — the wire carries log2(n/4) as a single code");
    }

    /// <summary>
    /// True for a four-part IPv4 literal. .NET’s own parser is MORE permissive — it accepts
    /// shorter forms such as a two-part (10.90) or three-part (127.0.1) address, each of which
    /// would hand the transport an address the operator did not write.
    /// </summary>
    private static bool IsDottedQuad(string candidate)
        => IPAddress.TryParse(candidate, out var addr)
           && addr.AddressFamily == AddressFamily.InterNetwork
           && candidate.Count(c => c == '.') == 3;

    /// <summary>
    /// The message shows both the rejected value and the allowed range. For example, a Port of 0
    /// gives "Port is 0; it must be 1–65535."
    /// </summary>
    private static void Require(bool satisfied, string property, object value, string expected)
    {
        if (!satisfied)
            throw new ArgumentException($"{property} is {value}; it must be {expected}.", property);
    }
}
