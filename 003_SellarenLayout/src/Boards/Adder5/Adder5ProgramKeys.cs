using System.Buffers.Binary;
using Sellaren.Core.Boards.Adder5;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>
/// The codes a program's key table accepts, read out of the program ROM itself rather than
/// recorded per game.
/// </summary>
public static class Adder5ProgramKeys
{
    /// <summary>The id sequence that marks the start of a key table.</summary>
    private static readonly byte[] PrizeIds = [0, 10, 0, 42, 0, 74, 0, 106, 0, 4];

    /// <summary>
    /// The positions of the table's non-negative words after the id run, in order; empty when the
    /// image holds no word-aligned table with room for all of them.
    /// </summary>
    public static IReadOnlyList<int> JackpotCodes(ReadOnlySpan<byte> image)
    {
        // Every match is tried in turn, so an odd-aligned or truncated hit does not hide a later
        // table.
        for (var from = 0; ;)
        {
            var hit = image[from..].IndexOf(PrizeIds);
            if (hit < 0)
                return [];
            var table = from + hit;
            // Resuming one byte past the hit lets overlapping matches be checked.
            from = table + 1;
            // The table starts on a word boundary and needs sixteen words after its header.
            if ((table & 1) != 0 || table + 12 + 2 * 16 > image.Length)
                continue;
            var codes = new List<int>();
            // Word 0 is never reported. Word k is read at table + 12 + 2k, so a table at 0x100
            // reads word 3 at 0x112.
            for (var pair = 1; pair < 16; pair++)
            {
                var code = BinaryPrimitives.ReadInt16BigEndian(image[(table + 12 + 2 * pair)..]);
                // Non-negative means the sign bit is clear.
                if (code >= 0)
                    codes.Add(pair);
            }
            // The first aligned table that fits decides the result, even if it yields no codes.
            return codes;
        }
    }
}
