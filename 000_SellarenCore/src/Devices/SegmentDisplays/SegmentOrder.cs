namespace Sellaren.Core.Devices.SegmentDisplays;

/// <summary>
/// The two orders a seven-segment code is held in. A frame holds segment a
/// in bit 0 up to segment g in bit 6; the cabinet's displays (and their
/// painters) hold segment a in bit 6 down to g in bit 0. Bit 7, the decimal
/// point, is the same in both.
/// </summary>
public static class SegmentOrder
{
    /// <summary>A cabinet-order code in frame order.</summary>
    public static byte FromCabinetOrder(byte code) => Reverse(code);

    /// <summary>A frame-order code in cabinet order.</summary>
    public static byte ToCabinetOrder(byte code) => Reverse(code);

    /// <summary>
    /// <paramref name="count"/> frame-order codes from <paramref name="offset"/>
    /// in cabinet order; codes past the end of <paramref name="codes"/> are blank.
    /// </summary>
    public static byte[] ToCabinetOrder(ReadOnlySpan<byte> codes, int offset, int count)
    {
        var cabinet = new byte[Math.Max(0, count)];
        for (var i = 0; i < cabinet.Length; i++)
        {
            var at = offset + i;
            cabinet[i] = at >= 0 && at < codes.Length ? ToCabinetOrder(codes[at]) : (byte)0;
        }
        return cabinet;
    }

    /// <summary>Swaps the seven segment bits end for end, keeping the decimal point.</summary>
    private static byte Reverse(byte code)
    {
        var result = code & 0x80;
        for (var segment = 0; segment < 7; segment++)
        {
            if ((code & (1 << segment)) != 0)
            {
                result |= 1 << (6 - segment);
            }
        }
        return (byte)result;
    }
}
