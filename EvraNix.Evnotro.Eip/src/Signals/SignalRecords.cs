/*
 * Describes named signals in a byte buffer: BitFlag for one data bit, BitField for a run of bits,
 * and EnumOption for mapping a field value to a label. All of them are addressed by data bit
 * numbers that start at 1 and are read through Bits.
 */
namespace EvraNix.Evnotro.Eip.Signals;

public sealed record BitFlag(int DataBit, string Prefix, string Name, string? Description = null) {
    /// <summary>
    /// The bit number is padded to two digits, so prefix "X" with bit 7 gives "X07".
    /// </summary>
    public string Tag => $"{Prefix}{DataBit:00}";
    /// <summary>
    /// This is the byte holding the bit, counted from 0, so bit 8 is in byte 0 and bit 9 is in byte
    /// 1.
    /// </summary>
    public int ByteIndex => (DataBit - 1) / 8;

    public bool Get(ReadOnlySpan<byte> buf, BitOrder o) => Bits.Get(buf, DataBit, o);
}

public sealed record EnumOption(int Value, string Label);

public sealed record BitField(int FirstDataBit, int LastDataBit, string Prefix, string Name, RegKind Kind = RegKind.Unsigned, string Unit = "raw", IReadOnlyList<EnumOption>? Options = null, string? Description = null) {
    /// <summary>
    /// A one-bit field shows a single tag such as "X05", and a wider one shows a range such as
    /// "X05-X07".
    /// </summary>
    public string Tag => FirstDataBit == LastDataBit ? $"{Prefix}{FirstDataBit:00}" : $"{Prefix}{FirstDataBit:00}-{Prefix}{LastDataBit:00}";
    public int BitCount => LastDataBit - FirstDataBit + 1;
    /// <summary>
    /// A count of 32 or more is capped because 1 &lt;&lt; 32 wraps to 1 in C#. For example, 3 bits
    /// give 7.
    /// </summary>
    public int MaxValue => BitCount >= 32 ? int.MaxValue : (1 << BitCount) - 1;
    public int FirstByte => (FirstDataBit - 1) / 8;
    public int LastByte => (LastDataBit - 1) / 8;

    public int Raw(ReadOnlySpan<byte> buf, BitOrder o = BitOrder.MsbFirst) => Bits.GetField(buf, FirstDataBit, BitCount, o);

    public int Value(ReadOnlySpan<byte> buf, BitOrder o = BitOrder.MsbFirst) {
        int raw = Raw(buf, o);
        // Only 16-bit signed fields are sign-extended, so raw 0xFFFF reads as -1 there. Signed
        // fields of other widths stay unsigned.
        return Kind == RegKind.Signed && BitCount == 16 ? (short)raw : raw;
    }

    /// <summary>
    /// Only the low BitCount bits of value are written, and higher bits are dropped.
    /// </summary>
    public void Write(Span<byte> buf, int value, BitOrder o = BitOrder.MsbFirst) => Bits.SetField(buf, FirstDataBit, BitCount, value, o);

    public string Label(ReadOnlySpan<byte> buf, BitOrder o) {
        int v = Value(buf, o);
        if (Options == null) return v.ToString();
        // An unmatched value falls back to "value N", and when option values repeat, the first
        // match wins.
        return Options.FirstOrDefault(x => x.Value == v)?.Label ?? $"value {v}";
    }
}
