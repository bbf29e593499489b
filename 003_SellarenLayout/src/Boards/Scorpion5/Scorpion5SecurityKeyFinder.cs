using System.Buffers.Binary;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Locates a Scorpion 5 program's security key inside its ROM bytes, with its
/// key-table address and entry count.
/// </summary>
/// <remarks>
/// The search works on the ROM's sixteen-bit grid. It gives null when the
/// bytes do not carry the cipher code, the table load, the call to the cipher
/// and the loop bound in order.
/// </remarks>
public static class Scorpion5SecurityKeyFinder
{
    /// <summary>The cipher code's bytes.</summary>
    public static ReadOnlySpan<byte> CipherPattern => [0x10, 0x32, 0x08, 0x00, 0x72, 0x0F, 0xC2, 0x82];

    /// <summary>Largest entry count accepted.</summary>
    public const int MaxKeys = 64;

    /// <summary>Largest distance from a call's target forward to a matched pattern.</summary>
    private const int MaxPatternDepth = 1024;

    /// <summary>Bytes after the table load searched for the call to the cipher.</summary>
    private const int MaxCallDistance = 32;

    /// <summary>Bytes after the table load searched for the loop bound.</summary>
    private const int MaxBoundDistance = 96;

    /// <summary>
    /// Null unless the cipher code, the table load, the call and the loop bound all line up.
    /// </summary>
    public static Scorpion5SecurityKey? Find(ReadOnlySpan<byte> image)
    {
        // Without an even-offset copy of the cipher code, no table load can pass, so the scan is
        // skipped.
        var code = AlignedMatches(image, CipherPattern);
        if (code.Count == 0)
        {
            return null;
        }

        // The two opcode words and the table address must all fit.
        for (var at = 0; at + 8 <= image.Length; at += 2)
        {
            var word = BinaryPrimitives.ReadUInt16BigEndian(image[at..]);
            // The low three bits are a register number, and the next word must carry the same one.
            if ((word & 0xFFF8) != 0xE988)
            {
                continue;
            }

            var half = word & 7;
            if (BinaryPrimitives.ReadUInt16BigEndian(image[(at + 2)..]) != (0x0680 | half))
            {
                continue;
            }

            var address = BinaryPrimitives.ReadUInt32BigEndian(image[(at + 4)..]);
            // All sixteen key bytes must lie inside the image.
            if (address + 16 > image.Length || !CallsCipher(image, at + 8, code))
            {
                continue;
            }

            var bound = LoopBound(image, at + 8);
            if (bound is not { } end || end + 2 > image.Length)
            {
                continue;
            }

            var count = BinaryPrimitives.ReadUInt16BigEndian(image[(int)end..]);
            // The bound minus the table address must be 1 to 64 whole 16-byte entries. An address
            // of 0x1000 and a bound of 0x1040 give four entries.
            var length = end - (long)address;
            if (count < 1 || count > MaxKeys || length < 16 || length > 64 * 16 || length % 16 != 0)
            {
                continue;
            }

            return new Scorpion5SecurityKey(image.Slice((int)address, 16).ToArray(), (int)address, count);
        }

        return null;
    }

    /// <summary>Every place <paramref name="pattern"/> begins on an even offset.</summary>
    private static List<int> AlignedMatches(ReadOnlySpan<byte> image, ReadOnlySpan<byte> pattern)
    {
        var matches = new List<int>();
        for (var start = 0; ;)
        {
            var hit = image[start..].IndexOf(pattern);
            if (hit < 0)
            {
                return matches;
            }

            var at = start + hit;
            if ((at & 1) == 0)
            {
                matches.Add(at);
            }

            // Resuming one byte on finds overlapping hits, so an odd hit cannot hide an even one a
            // byte later.
            start = at + 1;
        }
    }

    /// <summary>The longword carried by the first matching immediate move within range, if there is one.</summary>
    private static long? LoopBound(ReadOnlySpan<byte> image, int from)
    {
        // Leaves room for the opcode word and the longword after it.
        var last = Math.Min(image.Length - 6, from + MaxBoundDistance);
        for (var at = from; at <= last; at += 2)
        {
            // The mask clears bits 9 to 11, so any register field matches.
            if ((BinaryPrimitives.ReadUInt16BigEndian(image[at..]) & 0xF1FF) == 0x3039)
            {
                return BinaryPrimitives.ReadUInt32BigEndian(image[(at + 2)..]);
            }
        }

        return null;
    }

    /// <summary>Whether the first JSR within range of <paramref name="from"/> targets a point shortly before a matched pattern.</summary>
    private static bool CallsCipher(ReadOnlySpan<byte> image, int from, List<int> patterns)
    {
        var last = Math.Min(image.Length - 6, from + MaxCallDistance);
        for (var at = from; at <= last; at += 2)
        {
            if (image[at] == 0x4E && image[at + 1] == 0xB9)
            {
                var target = BinaryPrimitives.ReadUInt32BigEndian(image[(at + 2)..]);
                // Only the first JSR counts. Its target must be at or before a pattern and less
                // than MaxPatternDepth bytes ahead of it.
                return patterns.Exists(p => target <= p && p - target < MaxPatternDepth);
            }
        }

        return false;
    }
}
