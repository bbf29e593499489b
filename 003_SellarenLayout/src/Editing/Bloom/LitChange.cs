namespace Sellaren.Layout.Editing.Bloom;

/// <summary>
/// Where a lit picture actually differs from its unlit one. A lit pixel is judged by how
/// much brighter it is than the unlit pixel under it, so a block that is the same either
/// side of the switch is keyed away rather than glowing.
/// </summary>
public static class LitChange
{
    /// <summary>A change at or below this counts as noise.</summary>
    public const double NoiseFloor = 0.05;

    /// <summary>A change at or above this counts in full.</summary>
    public const double FullChange = 0.2;

    /// <summary>
    /// Keys a lit picture's alpha, in place, to where it differs from the unlit one, sampled
    /// at the nearest unlit pixel. Returns false and leaves <paramref name="lit"/> alone when
    /// the sizes do not fit or nothing reads as a change.
    /// </summary>
    /// <presumption name="unlit">
    /// <paramref name="lit"/> is width by height and <paramref name="unlit"/> is unlitWidth by
    /// unlitHeight, both straight-alpha BGRA8.
    /// </presumption>
    public static bool Apply(Span<byte> lit, int width, int height, ReadOnlySpan<byte> unlit, int unlitWidth, int unlitHeight)
    {
        if (width <= 0 || height <= 0 || unlitWidth <= 0 || unlitHeight <= 0
            || lit.Length < width * height * 4 || unlit.Length < unlitWidth * unlitHeight * 4)
        {
            return false;
        }

        var coverage = new double[width * height];
        var changed = false;

        for (var row = 0; row < height; row++)
        {
            // This picks the nearest unlit row, with Min guarding the last one. With 100 lit rows
            // and 50 unlit rows, row 99 maps to 49.75 and so to row 49.
            var unlitRow = Math.Min(unlitHeight - 1, (int)((row + 0.5) * unlitHeight / height));

            for (var column = 0; column < width; column++)
            {
                var offset = (row * width + column) * 4;

                // The coverage of a transparent pixel stays 0, and its alpha is already 0.
                if (lit[offset + 3] == 0)
                {
                    continue;
                }

                var unlitColumn = Math.Min(unlitWidth - 1, (int)((column + 0.5) * unlitWidth / width));
                var change = Change(lit.Slice(offset, 4), unlit.Slice((unlitRow * unlitWidth + unlitColumn) * 4, 4));
                var amount = Coverage(change);

                coverage[row * width + column] = amount;
                changed |= amount > 0;
            }
        }

        // When nothing reads as a change, alpha is left alone instead of the whole picture being
        // keyed away.
        if (!changed)
        {
            return false;
        }

        for (var index = 0; index < coverage.Length; index++)
        {
            var alpha = index * 4 + 3;
            lit[alpha] = (byte)Math.Round(lit[alpha] * coverage[index]);
        }

        return true;
    }

    /// <summary>
    /// How much brighter a lit pixel is than the unlit pixel under it, from 0 to 1, as the
    /// largest gain over the three colour channels, each weighted by its pixel's alpha.
    /// </summary>
    public static double Change(ReadOnlySpan<byte> lit, ReadOnlySpan<byte> unlit)
    {
        var litOpacity = lit[3] / 255.0;
        var unlitOpacity = unlit[3] / 255.0;
        var channel = 0.0;

        for (var index = 0; index < 3; index++)
        {
            // Starting from 0 means a channel that is darker when lit adds nothing. The result is
            // never negative.
            channel = Math.Max(channel, lit[index] * litOpacity - unlit[index] * unlitOpacity);
        }

        return channel / 255.0;
    }

    /// <summary>
    /// A smoothstep: nothing within the noise floor, everything past the full change, and a
    /// ramp between.
    /// </summary>
    public static double Coverage(double change)
    {
        if (change <= NoiseFloor)
        {
            return 0;
        }

        if (change >= FullChange)
        {
            return 1;
        }

        // For example, a change of 0.125 gives t 0.5 and coverage 0.5.
        var t = (change - NoiseFloor) / (FullChange - NoiseFloor);
        return t * t * (3 - 2 * t);
    }
}
