/*
 * Reads and writes single bits and small integer fields in a byte buffer, addressed by data bit
 * numbers that start at 1. The field helpers loop over the single-bit Get and Set, so both share
 * the same byte order and range rules.
 */
namespace EvraNix.Evnotro.Eip.Signals;

public static class Bits {
    public static bool Get(ReadOnlySpan<byte> buf, int dataBit, BitOrder order = BitOrder.MsbFirst) {
        // Data bits start at 1. For example, dataBit 10 gives i 9 and byte 1, then bit 6 (mask
        // 0x40) for MsbFirst or bit 1 (mask 0x02) for LsbFirst.
        int i = dataBit - 1;
        int bi = i / 8;
        // The unsigned compare rejects both negative and past-the-end byte indexes, and such bits
        // read as false.
        if ((uint)bi >= (uint)buf.Length) return false;
        int bitInByte = order == BitOrder.LsbFirst ? i % 8 : 7 - (i % 8);
        return (buf[bi] & (1 << bitInByte)) != 0;
    }

    public static void Set(Span<byte> buf, int dataBit, bool value, BitOrder order) {
        int i = dataBit - 1;
        int bi = i / 8;
        // Out-of-range bits are ignored, so a short buffer is neither grown nor faulted.
        if ((uint)bi >= (uint)buf.Length) return;
        int bitInByte = order == BitOrder.LsbFirst ? i % 8 : 7 - (i % 8);
        if (value) buf[bi] |= (byte)(1 << bitInByte);
        else buf[bi] &= (byte)~(1 << bitInByte);
    }

    public static int GetField(ReadOnlySpan<byte> buf, int first, int count, BitOrder order) {
        int v = 0;
        for (int i = 0; i < count; i++)
            if (Get(buf, first + i, order)) v |= 1 << i;
        return v;
    }

    public static void SetField(Span<byte> buf, int first, int count, int value, BitOrder order) {
        for (int i = 0; i < count; i++)
            Set(buf, first + i, (value & (1 << i)) != 0, order);
    }
}
