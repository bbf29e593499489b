namespace Sellaren.Core.Boards;

/// <summary>How the boards' money counters are read out of RAM.</summary>
public static class RamCells
{
    /// <summary>
    /// The counter of <paramref name="bytes"/> bytes at <paramref name="offset"/>, as binary or
    /// packed BCD, most significant byte first unless <paramref name="littleEndian"/>. A counter
    /// that does not lie wholly in <paramref name="ram"/> reads 0; a BCD nibble above 9 counts as
    /// its binary value.
    /// </summary>
    public static long Read(ReadOnlySpan<byte> ram, long offset, int bytes, bool bcd, bool littleEndian)
    {
        if (bytes <= 0 || offset < 0 || offset + bytes > ram.Length) return 0;
        long value = 0;
        for (var i = 0; i < bytes; i++)
        {
            var b = ram[(int)offset + (littleEndian ? bytes - 1 - i : i)];
            value = bcd ? value * 100 + (b >> 4) * 10 + (b & 0x0F) : (value << 8) | b;
        }
        return value;
    }
}
