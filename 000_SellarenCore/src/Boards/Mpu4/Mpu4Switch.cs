using System.Globalization;

namespace Sellaren.Core.Boards.Mpu4;

/// <summary>One switch of the MPU4's matrix: its strobe and its bit, written <c>strobe:mask</c> with the mask in hex ("3:08").</summary>
public readonly record struct Mpu4Switch(int Strobe, byte Mask)
{
    /// <summary>Reads <c>strobe:mask</c>; throws <see cref="FormatException"/> on anything else.</summary>
    public static Mpu4Switch Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var colon = text.IndexOf(':');
        if (colon <= 0
            || !int.TryParse(text.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var strobe)
            || !byte.TryParse(text.AsSpan(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var mask)
            || strobe > 7 || mask == 0)
            throw new FormatException($"'{text}' is not an MPU4 switch (strobe:mask, as 3:08).");
        return new Mpu4Switch(strobe, mask);
    }

    /// <summary>The switch's input number: strobe times eight plus its lowest bit.</summary>
    public int Input => Strobe * 8 + System.Numerics.BitOperations.TrailingZeroCount(Mask);
}
