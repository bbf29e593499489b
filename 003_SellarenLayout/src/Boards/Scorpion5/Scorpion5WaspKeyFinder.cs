namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Lifts a Scorpion 5 program's ticket-sound key: eight bytes stored after a
/// "BET" tag.
/// </summary>
/// <remarks>
/// In the later layout, bytes +12 and +17 after the tag are 1 and 2 and the
/// key is at +22. In the earlier layout, byte +11 is 1 and the key is at +14.
/// A later-layout record wins. Otherwise the first earlier-layout record is
/// used.
/// </remarks>
public static class Scorpion5WaspKeyFinder
{
    /// <summary>
    /// The key's eight bytes, or null when the ROM carries no record of either
    /// layout.
    /// </summary>
    public static byte[]? Find(ReadOnlySpan<byte> image)
    {
        byte[]? earliest = null;
        for (var start = 0; ;)
        {
            var hit = image[start..].IndexOf("BET"u8);
            if (hit < 0)
            {
                return earliest;
            }

            var at = start + hit;
            start = at + 1;
            // Records whose later-layout key would run past the end are skipped, even if they
            // match the earlier layout.
            if (at + 30 > image.Length)
            {
                continue;
            }

            // A later-layout record returns at once, even after an earlier-layout record.
            if (image[at + 12] == 0x01 && image[at + 17] == 0x02)
            {
                return image.Slice(at + 22, 8).ToArray();
            }

            // Only the first earlier-layout record is kept.
            if (earliest is null && image[at + 11] == 0x01)
            {
                earliest = image.Slice(at + 14, 8).ToArray();
            }
        }
    }
}
