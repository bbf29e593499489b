namespace Sellaren.Layout;

/// <summary>
/// Segment masks for the 64 characters from space to underscore, in three character sets. Bits 0-14
/// are the whole-cell segments and the point, bits 15-18 the four half bars of the top and bottom,
/// bit 19 the comma tail.
/// </summary>
public static class AlphaSegmentFont
{
    /// <summary>
    /// Bit 14. CommaTail is bit 19, and HalfBars is bits 15 to 18 (32768 + 65536 + 131072 +
    /// 262144).
    /// </summary>
    public const int Point = 16384;
    public const int CommaTail = 524288;
    public const int HalfBars = 491520;
    public const int SegmentCount = 20;
    private static readonly int[][] Sets = new int[][]
    {
        [
            16383,247,4751,57,4623,121,113,189,246,4617,30,3184,56,1334,2358,63,243,2111,2291,237,
            4609,62,9264,10294,11520,5376,9225,48,2304,6,4808,8,0,575,544,9416,4845,1087,191,1024,
            3072,8448,16320,4800,540672,192,16384,9216,9279,4608,219,207,230,237,253,7,255,239,4159,
            8255,127,200,319,4227
        ],
        [
            4191,247,4751,57,4623,121,113,189,246,4617,30,3184,56,1334,2358,63,243,2111,2291,237,
            4609,62,9264,10294,11520,5376,9225,294969,2304,196614,10240,8,0,295689,544,4814,4845,177893,428893,1024,3072,
            8448,16320,4800,540672,192,16384,9216,9279,4608,219,207,230,237,253,7,255,239,294921,40961,9224,200,2312,
            4227
        ],
        [
            4191,247,4751,57,4623,121,113,189,246,4617,30,3184,56,1334,2358,63,243,2111,2291,237,4609,
            62,9264,10294,11520,5376,9225,294969,2304,196623,10240,8,0,9416,544,4814,4845,0,0,1024,3072,
            8448,16320,4800,540672,192,16384,9216,9279,4608,219,207,230,237,253,7,255,239,0,
            0,9224,200,2312,4227
        ]
    };

    /// <summary>The bits for one character: the charset's row, without the half bars for 14-segment,
    /// or for 16-segment without the whole top and bottom bars when the glyph uses half bars.</summary>
    public static int Glyph(char ch, int charset, bool sixteenSegment)
    {
        // Lower case shares the upper-case glyphs. Anything outside space (0x20) to underscore
        // (0x5F) lights nothing.
        ch = char.ToUpperInvariant(ch);
        if (ch < ' ' || ch > '_') { return 0; }

        // Rows are indexed by the low six bits, so '@' is 0, 'A' is 1 and space is 32. A charset
        // outside 0 to 2 falls back to set 1.
        int mask = Sets[charset is >= 0 and <= 2 ? charset : 1][ch & 0x3f];
        if (!sixteenSegment) { return mask & ~HalfBars; }
        // Clearing bits 0 and 3 drops the whole top and bottom bars, so only their half bars
        // light.
        return (mask & HalfBars) == 0 ? mask : (mask & ~9);
    }

    /// <summary>What a profile paints for a mask: the mask itself for 14-segment, or for 16 the whole
    /// top and bottom bars replaced by their two half bars.</summary>
    public static int Painted(int mask, bool sixteenSegment)
    {
        if (!sixteenSegment) { return mask; }
        // 98304 sets bits 15 and 16 (the top halves), and 393216 sets bits 17 and 18 (the bottom
        // halves).
        return (mask & ~9)
            | ((mask & 1) != 0 ? 98304 : 0)
            | ((mask & 8) != 0 ? 393216 : 0);
    }

    /// <summary>Whether the profile paints this segment.</summary>
    public static bool IsPainted(int segment, bool sixteenSegment)
        => sixteenSegment ? segment is not (0 or 3) : (HalfBars & (1 << segment)) == 0;

    /// <summary>Lay parsed banner text into cells: a point or comma rides on the glyph behind it, so
    /// it takes no cell of its own.</summary>
    public static int[] Cells(string sliced, int cells, AlphaSegmentStyle style)
    {
        ArgumentNullException.ThrowIfNull(sliced);
        ArgumentNullException.ThrowIfNull(style);

        // A zero or negative cell count gives an empty array, and the first glyph then ends the
        // loop.
        var result = new int[Math.Max(0, cells)];
        // Starts at -1, so a point before the first glyph has no cell to ride on and is dropped.
        var at = -1;

        for (var i = 0; i < sliced.Length; i++)
        {
            if (AlphaCells.IsPoint(sliced, i))
            {
                // Only ever true for a cell already filled, because the loop breaks before at
                // passes the last cell.
                if (at is >= 0 and var last && last < result.Length)
                {
                    // A comma lights both the point and the tail below it.
                    result[last] |= sliced[i] == ',' ? CommaTail | Point : Point;
                }
            }
            else if (++at >= result.Length) { break; }
            else
            {
                result[at] = Glyph(sliced[i], style.Charset, style.SixteenSegment);
            }
        }

        return result;
    }
}
