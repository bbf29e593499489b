using System;
using System.Globalization;
using System.Linq;

namespace Sellaren.Layout.Boards.Phoenix2;

/// <summary>
/// Reads a PHOENIX2 machine's own facts out of a program ROM and the <c>.gam</c> that
/// names it — the reel count from the <c>.gam</c>'s <c>REEL</c> lines, the
/// percentage key from its <c>SetPercent</c> word, the price key from its DIP 1 line
/// and the alpha-numeric font's address from the code.
/// </summary>
public static class Phoenix2ProfileGenerator
{
    /// <summary>The percentage keys a <c>SetPercent</c> word may name; the key's
    /// index is what the switches carry.</summary>
    private static readonly int[] PercentKey = [98, 82, 90, 74, 94, 78, 86, 70, 96, 80, 88, 72, 92, 76, 84, 0];

    /// <summary>The code that follows the font address.</summary>
    private static readonly byte[] FontLookup = [0x6F, 0xCB, 0x25, 0x26, 0x00, 0x19, 0x56, 0x23, 0x5E];

    /// <summary>
    /// Builds the profile for a program and its <c>.gam</c>.
    /// </summary>
    public static Phoenix2Profile Generate(byte[] program, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(program);

        // The reel count from the REEL lines, the percentage key from the SetPercent
        // word and the price key from the DIP 1 line.
        var reels = 0;
        var percent = 84;
        byte dip = 0xFF;
        var priceStrobed = false;

        // Lines split on '\n', and Trim removes any '\r'. Words split on spaces only, so
        // tab-separated lines match nothing.
        foreach (string line in (gamText ?? "").Split('\n'))
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2 && words[0] == "REEL"
                && int.TryParse(words[1], CultureInfo.InvariantCulture, out int count))
            {
                // The largest REEL count wins, so lines for reels 1 to 4 give four.
                reels = System.Math.Max(reels, count);
            }
            else if (words.Length >= 2 && words[0] == "SetPercent"
                && int.TryParse(words[1], CultureInfo.InvariantCulture, out int key))
            {
                // The last SetPercent line wins, and so does the last valid DIP 1 line.
                percent = key;
            }
            else if (words.Length >= 3 && words[0] == "DIP" && words[1] == "1"
                && words[2].Length == 8 && words[2].All(c => c is '0' or '1'))
            {
                // Only eight binary digits are accepted, read most significant first, so
                // "00000001" gives 1. With no DIP 1 line, 0xFF stays and inverts to 0x00.
                dip = System.Convert.ToByte(words[2], 2);
                priceStrobed = true;
            }
        }

        // No REEL lines means three reels; never more than six.
        reels = reels == 0 ? 3 : System.Math.Min(reels, 6);

        // A key the table does not hold, or 0, falls back to 84.
        int percentIndex = System.Array.IndexOf(PercentKey, percent);
        // 0 sits in the table at index 15, so it is caught by value. Otherwise a key of 0 would
        // select that index.
        if (percentIndex < 0 || percent == 0)
        {
            // 0x54 is 84, at index 14. Inverted and masked, the switch byte becomes 0x01, and
            // default switches print as 0000000100000000.
            percentIndex = System.Array.IndexOf(PercentKey, 0x54);
        }

        var switches = new byte[8];
        switches[3] = (byte)((~percentIndex) & 0x0F);   // RAM $4E: the key, inverted
        switches[5] = (byte)~dip;                       // RAM $52/$5C: the prices and the toggle

        var font = FindFont(program);

        return new Phoenix2Profile
        {
            ProgramRomSha1 = Phoenix2Profile.Sha1(program),
            Reels = reels,
            FontAddress = font,
            Switches = System.Convert.ToHexString(switches),
            Provenance = string.Create(CultureInfo.InvariantCulture,
                $"{reels} reels from the .gam's REEL lines; percentage key "
                + $"{PercentKey[percentIndex]}% on $4E; price key "
                + $"{(priceStrobed ? "from DIP 1" : "open")} on $52 strobed; font "
                + $"{(font is { } f ? "at $" + f.ToString("X4", CultureInfo.InvariantCulture) : "not found")}; wiring read from the ROM (docs\\hardware\\phoenix2.md)")
        };
    }

    /// <summary>The address of the alpha-numeric font: the little-endian word after a
    /// <c>0x11</c> opcode that <see cref="FontLookup"/> follows, where the font's page
    /// ends at or below <c>$E000</c>; <c>null</c> where there is none.</summary>
    public static int? FindFont(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Starting at 3 keeps i - 3 in range, and the bound keeps the whole lookup inside the
        // program.
        for (var i = 3; i + FontLookup.Length <= program.Length; i++)
        {
            if (program[i - 3] == 0x11
                && program.AsSpan(i, FontLookup.Length).SequenceEqual(FontLookup))
            {
                // Bytes 0x00 0xC0 after the 0x11 give page 0xC000.
                int page = program[i - 2] | program[i - 1] << 8;
                // The font's 256-byte page must end at or below $E000. A candidate past that is
                // skipped and the scan goes on, and the first passing match is returned.
                if (page + 0x100 <= 0xE000)
                {
                    return page;
                }
            }
        }

        return null;
    }
}
