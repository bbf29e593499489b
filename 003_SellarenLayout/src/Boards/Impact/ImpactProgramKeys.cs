using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// The allocation's two operands, read from the program itself.
/// </summary>
public static class ImpactProgramKeys
{
    /// <summary>
    /// Entries of -1 are wildcards. Bytes 2 to 5 are the four bytes Operand reads as the table
    /// address.
    /// </summary>
    static readonly int[] StakeLookup = [0x20, 0x7C, -1, -1, -1, -1, 0x20, 0x30, 8, 0, 0x81, 0x93];
    static readonly int[] JackpotLookup = [0x20, 0x7C, -1, -1, -1, -1, 0x20, 0x30, 8, 0, 0x52, 0x80, 102];
    static readonly int[] ListCompare = [0x20, 0x33, 8, 0, 0xB0, 0x95, 102];
    const int ListBaseReach = 256;

    /// <summary>How many entries the bound covers, as written.</summary>
    const int MaxEntries = 256;

    /// <summary>
    /// Every allocation the ROM supports, as (column, row). Empty when the routines
    /// or the list cannot be located.
    /// </summary>
    public static IReadOnlyList<(int, int)> Permitted(
        ReadOnlySpan<byte> image, bool switch7Closed = false)
    {
        // Each pattern must match exactly once. A missing or repeated match gives no permitted
        // pairs rather than a guess.
        if (Operand(image, JackpotLookup) is not { } rows
            || Operand(image, StakeLookup) is not { } columns
            || ListBase(image) is not { } list) return [];

        // The entries the fetch would reach: the routine reads words 0 and 1 of each slot
        // and stops on a zero second word, and 256 is its bound.
        var results = new HashSet<uint>();
        for (int slot = 0; slot < MaxEntries; slot++)
        {
            // Each slot is 8 bytes: the result word, then a delta word. The maths is in long so a
            // high list address cannot overflow.
            long at = list + 8L * slot;
            // A slot running past the image end ends the list the same way a zero delta does.
            if (Long(image, at) is not { } result || Long(image, at + 4) is not { } delta
                || delta == 0)
                break;
            results.Add(result);
        }

        var permitted = new List<(int, int)>();
        // Column 0 is never tried. Pairs come out ordered by row, then column.
        for (int row = 0; row < 8; row++)
            for (int column = 1; column < 16; column++)
            {
                if (Long(image, rows + 4L * column) is not { } wide
                    || wide == uint.MaxValue) continue;       // denominations the ROM lacks

                if (Long(image, columns + 4L * row) is not { } cell) continue;
                // Keeps the low 24 bits of the two words ORed together, then sets bit 24.
                // 0x00012000 | 0x00000300 gives 0x01012300.
                uint result = ((wide | cell) & 0xFFFFFF) | (1u << 24);
                // This amounts to setting bit 16.
                result = (result & ~(1u << 16)) | (1u << 16);
                // Without the seven test closed the series allocation is used.
                if ((result & (1u << 22)) == 0)
                    result = (result & ~(0xFu << 20)) | (switch7Closed ? 1u << 20 : 1u << 21);

                if (results.Contains(result)) permitted.Add((column, row));
            }
        return permitted;
    }

    /// <summary>
    /// The 32-bit word after the single match of <paramref name="pattern"/>, or null.
    /// </summary>
    static long? Operand(ReadOnlySpan<byte> image, int[] pattern)
    {
        // Reads at the match start plus 2, which is the wildcard run in both lookup patterns.
        int at = Single(image, pattern);
        return at < 0 ? null : Long(image, at + 2);
    }

    /// <summary>
    /// The list address: the 32-bit immediate of the nearest 0x26 0x7C word before the compare.
    /// </summary>
    static long? ListBase(ReadOnlySpan<byte> image)
    {
        int compare = Single(image, ListCompare);
        if (compare < 0) return null;
        // Scans backwards on even offsets from six bytes before the compare, at most 256 bytes
        // back. The first hit, the nearest one, wins.
        for (int i = compare - 6; i >= Math.Max(0, compare - ListBaseReach); i -= 2)
            if (image[i] == 0x26 && image[i + 1] == 0x7C) return Long(image, i + 2);
        return null;
    }

    /// <summary>The address of the single match, or -1.</summary>
    static int Single(ReadOnlySpan<byte> image, int[] pattern)
    {
        int found = -1;
        // Only even offsets are tried, and the pattern must fit wholly inside the image.
        for (int at = 0; at + pattern.Length <= image.Length; at += 2)
        {
            if (!Matches(image, at, pattern)) continue;
            // A second match makes the result ambiguous, so it is reported as not found.
            if (found >= 0) return -1;
            found = at;
        }
        return found;
    }

    static bool Matches(ReadOnlySpan<byte> image, int at, int[] pattern)
    {
        for (int i = 0; i < pattern.Length; i++)
            if (pattern[i] >= 0 && image[at + i] != pattern[i]) return false;
        return true;
    }

    static uint? Long(ReadOnlySpan<byte> image, long at)
        => at < 0 || at + 4 > image.Length ? null : BinaryPrimitives.ReadUInt32BigEndian(image.Slice((int)at, 4));
}
