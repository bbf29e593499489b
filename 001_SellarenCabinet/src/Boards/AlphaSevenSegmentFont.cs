namespace Sellaren.Cabinet.Boards;

/// <summary>
/// Text as seven-segment codes, for boards whose alphanumeric text is shown on digit displays.
/// A code lights segment a with bit 6 down to segment g with bit 0, as the segment painters read
/// it; bit 7 is the digit's decimal point.
/// </summary>
public static class AlphaSevenSegmentFont
{
    /// <summary>The decimal point's bit.</summary>
    private const byte Point = 0x80;

    /// <summary>Digits, then letters as a seven-segment display can best show them.</summary>
    private static readonly Dictionary<char, byte> Glyphs = new()
    {
        ['0'] = 0x7E, ['1'] = 0x30, ['2'] = 0x6D, ['3'] = 0x79, ['4'] = 0x33,
        ['5'] = 0x5B, ['6'] = 0x5F, ['7'] = 0x70, ['8'] = 0x7F, ['9'] = 0x7B,
        ['A'] = 0x77, ['B'] = 0x1F, ['C'] = 0x4E, ['D'] = 0x3D, ['E'] = 0x4F, ['F'] = 0x47,
        ['G'] = 0x5E, ['H'] = 0x37, ['I'] = 0x06, ['J'] = 0x3C, ['K'] = 0x57, ['L'] = 0x0E,
        ['M'] = 0x54, ['N'] = 0x15, ['O'] = 0x1D, ['P'] = 0x67, ['Q'] = 0x73, ['R'] = 0x05,
        ['S'] = 0x5B, ['T'] = 0x0F, ['U'] = 0x3E, ['V'] = 0x1C, ['W'] = 0x2A, ['X'] = 0x37,
        ['Y'] = 0x3B, ['Z'] = 0x6D,
        ['-'] = 0x01, ['_'] = 0x08, ['='] = 0x09, ['\''] = 0x02, ['"'] = 0x22,
        ['['] = 0x4E, [']'] = 0x78, ['?'] = 0x65,
    };

    /// <summary>The code for one character; a character the display cannot show is blank.</summary>
    public static byte Encode(char c) => Glyphs.TryGetValue(char.ToUpperInvariant(c), out var code) ? code : (byte)0;

    /// <summary>
    /// The codes for <paramref name="text"/> across <paramref name="digits"/> digits, left to
    /// right. A point or comma lights the point of the digit before it instead of taking a digit;
    /// digits past the text stay blank and text past the digits is cut off.
    /// </summary>
    public static byte[] Text(string text, int digits)
    {
        var codes = new byte[Math.Max(0, digits)];
        var at = -1;
        foreach (var c in text ?? string.Empty)
        {
            if (c is '.' or ',' && at >= 0 && at < codes.Length && (codes[at] & Point) == 0)
            {
                codes[at] |= Point;
                continue;
            }
            if (++at >= codes.Length)
            {
                break;
            }
            codes[at] = c is '.' or ',' ? Point : Encode(c);
        }
        return codes;
    }
}
