using System.Text;
using EvraNix.Evnotro.Eip;

namespace EvraNix.WeldingMachine.Evnotro;

/// <summary>
/// Reads <see cref="EvnotroIdentity"/> off the wire. Public so an <see cref="EipClient"/>
/// consumer can gate a connection on the device’s identity on its own.
/// </summary>
public static class IdentityReader
{
    /// <summary>CIP Identity is class 1, instance 1.</summary>
    public const ushort IdentityClass = 1;

    /// <summary>
    /// One GetAttributeSingle per field.
    /// </summary>
    public static EvnotroIdentity Read(EipClient client)
    {
        ArgumentNullException.ThrowIfNull(client);

        // BitConverter reads the bytes in the machine's own byte order, and it throws if fewer
        // than two bytes came back. These three reads are not inside a try, so a refused attribute
        // propagates to the caller.
        var vendorId = BitConverter.ToUInt16(client.GetAttribute(IdentityClass, 1, 1));
        var deviceType = BitConverter.ToUInt16(client.GetAttribute(IdentityClass, 1, 2));
        var productCode = BitConverter.ToUInt16(client.GetAttribute(IdentityClass, 1, 3));

        // Attribute 4 holds the revision as the major byte followed by the minor byte. A reply
        // that is too short is zero-filled rather than thrown, so 1.35 cut down to one byte reads
        // as 1.0 and then fails MatchesDevice.
        var rev = client.GetAttribute(IdentityClass, 1, 4);
        var major = rev.Length > 0 ? rev[0] : (byte)0;
        var minor = rev.Length > 1 ? rev[1] : (byte)0;

        // The product name is read last and cannot throw a CipException. A device that refuses
        // only the name still yields an identity with an empty name.
        return new EvnotroIdentity(vendorId, deviceType, productCode, major, minor,
            ReadProductName(client));
    }

    /// <summary>
    /// The Identity Object’s Product Name (1, 1, 7), or string.Empty where the device
    /// REFUSES it. A refusal is captured, never thrown. Public for the same reason
    /// <see cref="Read"/> is: a diagnostic above the machine wants the name.
    /// </summary>
    public static string ReadProductName(EipClient client)
    {
        ArgumentNullException.ThrowIfNull(client);

        try
        {
            // A one-byte reply, such as a bare count of zero, falls through to string.Empty and is
            // never decoded.
            var raw = client.GetAttribute(IdentityClass, 1, 7);
            // SHORT STRING: one count byte, then the characters. The declared count is clamped
            // to what came back, so a short reply degrades rather than overruns.
            return raw.Length > 1
                ? Encoding.ASCII.GetString(raw, 1, Math.Min(raw[0], raw.Length - 1))
                : string.Empty;
        }
        catch (CipException)
        {
            // A refusal is captured, not thrown.
            return string.Empty;
        }
    }
}
