using System.Numerics;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// Reads the DIP setting of the machine a recording came from, out of the GAM.
/// </summary>
public static class ElectrocoinGamDip
{
    /// <summary>The recorded DIP byte, or null when the record carries none.</summary>
    public static byte? From(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);

        foreach (var line in gam.Values("DIP"))
        {
            // Runs of spaces collapse, so the fields are the same however the line is spaced.
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the first DIP line whose first field is "1" counts; if it has other than two
            // fields the result is null, and later lines are not searched.
            if (fields.Length >= 1 && fields[0] == "1")
                return fields.Length == 2 ? Parse(fields[1]) : null;
        }
        return null;
    }

    /// <summary>
    /// An eight-character bit string, bit 0 first. Anything else gives null.
    /// </summary>
    public static byte? Parse(string? bits)
    {
        // Character i sets bit i, so "10100000" gives 5.
        if (bits is not { Length: 8 }) return null;

        var value = 0;
        for (var i = 0; i < 8; i++)
        {
            switch (bits[i])
            {
                case '1': value |= 1 << i; break;
                case '0': break;
                default: return null;
            }
        }
        return (byte)value;
    }
}
