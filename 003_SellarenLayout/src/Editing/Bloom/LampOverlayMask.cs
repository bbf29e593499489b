namespace Sellaren.Layout.Editing.Bloom;

using System.Globalization;

/// <summary>
/// How a lamp overlay is carried onto artwork. Both the editor's live preview and the
/// stamped layout's art go through <see cref="Apply"/>, so the two can never disagree about
/// what an overlay does.
/// </summary>
public static class LampOverlayMask
{
    /// <summary>
    /// A stable token for an overlay's contribution: its key, how it is carried, and its
    /// strength. Anything that changes what <see cref="Apply"/> writes changes this.
    /// </summary>
    public static string Signature(string overlayKey, LampOverlayMode mode, double strength) =>
        $"overlay:{overlayKey}:{mode}:{strength.ToString("F4", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Carries an overlay image onto a picture in place, over everywhere the picture is
    /// drawn at all.
    /// </summary>
    /// <presumption name="bgra">
    /// <paramref name="bgra"/> holds <paramref name="width"/> times <paramref name="height"/>
    /// straight-alpha bgra pixels. <paramref name="overlay"/> is a BGRA8 image of
    /// <paramref name="overlayWidth"/> times <paramref name="overlayHeight"/>.
    /// </presumption>
    /// <postcondition>
    /// Transparent pixels are unchanged, and every other pixel carries the overlay stretched
    /// over the whole picture, weighted by the strength and the overlay's own alpha.
    /// Mode <see cref="LampOverlayMode.Tint"/> multiplies the picture's colour by the
    /// overlay's; any other mode puts the overlay itself on top.
    /// </postcondition>
    public static void Apply(
        Span<byte> bgra,
        int width,
        int height,
        ReadOnlySpan<byte> overlay,
        int overlayWidth,
        int overlayHeight,
        LampOverlayMode mode,
        double strength)
    {
        Check(bgra, width, height, nameof(bgra));
        Check(overlay, overlayWidth, overlayHeight, nameof(overlay));

        // A strength of NaN or infinity counts as no overlay, and other values are held between 0
        // and 1.
        double amount = double.IsFinite(strength) ? Math.Clamp(strength, 0.0, 1.0) : 0.0;

        // With zero strength the picture is left exactly as it was and no sampling is done.
        if (amount <= 0)
        {
            return;
        }

        Span<double> source = stackalloc double[4];
        for (int y = 0; y < height; y++)
        {
            // This maps pixel centres onto the overlay. With a picture 100 high and an overlay 50
            // high, row 0 maps to -0.25, and At clamps that to the edge.
            double overlay_y = (y + 0.5) / height * overlayHeight - 0.5;
            for (int x = 0; x < width; x++)
            {
                double overlay_x = (x + 0.5) / width * overlayWidth - 0.5;
                int offset = (y * width + x) * 4;
                // A transparent pixel never gains colour, and Apply never changes alpha.
                if (bgra[offset + 3] == 0)
                {
                    continue;
                }

                Sample(overlay, overlayWidth, overlayHeight, overlay_x, overlay_y, source);
                // The overlay's own alpha scales how hard it is stamped, so a transparent
                // pixel of an overlay does nothing and a soft edge on it is honoured.
                double weight = amount * source[3] / 255.0;
                if (weight <= 0)
                {
                    continue;
                }

                // Only the three colour channels are mixed; the picture's alpha is kept as it is.
                for (int channel = 0; channel < 3; channel++)
                {
                    double lit = bgra[offset + channel];
                    double sample = source[channel];
                    // With Tint, a channel of 200 under an overlay of 128 gives 100.4. At weight
                    // 0.5 it then blends to 150.2, which is stored as 150.
                    double mixed = mode == LampOverlayMode.Tint ? lit * sample / 255.0 : sample;
                    bgra[offset + channel] = (byte)Math.Clamp(Math.Round(lit + (mixed - lit) * weight), 0, 255);
                }
            }
        }
    }

    /// <summary>
    /// A block of a single colour over the part of the work area that
    /// <paramref name="inside"/> accepts, with the overlay then carried onto it the way
    /// <see cref="Apply"/> does.
    /// </summary>
    /// <presumption name="width">Both are positive cell counts.</presumption>
    /// <presumption name="inside">
    /// A predicate from a work area position, each axis from 0 to 1 edge to edge.
    /// </presumption>
    /// <postcondition>
    /// The result is <paramref name="width"/> by <paramref name="height"/> BGRA8; each cell
    /// holds the colour, its alpha the colour's alpha times the share of its four samples
    /// that fall inside.
    /// </postcondition>
    public static byte[] ColourFill(
        uint colour,
        int width,
        int height,
        ReadOnlySpan<byte> overlay,
        int overlayWidth,
        int overlayHeight,
        LampOverlayMode mode,
        double strength,
        Func<double, double, bool> inside)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);
        ArgumentNullException.ThrowIfNull(inside);

        byte[] block = new byte[width * height * 4];
        // The colour is packed as alpha, red, green and blue, from the top byte down.
        byte colour_alpha = (byte)(colour >> 24);
        byte colour_red = (byte)(colour >> 16);
        byte colour_green = (byte)(colour >> 8);
        byte colour_blue = (byte)colour;

        // Two samples each way, at a quarter and three quarters of a cell, so an edge gives
        // a cell 0, ¼, 2/4, ¾ or 4/4 of the colour's alpha.
        ReadOnlySpan<double> offsets = [0.25, 0.75];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                int hits = 0;
                foreach (double dy in offsets)
                {
                    foreach (double dx in offsets)
                    {
                        // Sample points are fractions of the work area. Column c with offset 0.25
                        // lands at (c + 0.25) / width.
                        if (inside((column + dx) / width, (row + dy) / height))
                        {
                            hits++;
                        }
                    }
                }

                int offset = (row * width + column) * 4;
                block[offset] = colour_blue;
                block[offset + 1] = colour_green;
                block[offset + 2] = colour_red;
                // Integer division truncates, so an alpha of 255 with three hits gives 191.
                block[offset + 3] = (byte)(colour_alpha * hits / 4);
            }
        }

        // Coverage is written before the overlay goes on, so cells with no hits stay transparent,
        // and Apply then skips them.
        Apply(block, width, height, overlay, overlayWidth, overlayHeight, mode, strength);
        return block;
    }

    /// <summary>
    /// A copy of a picture with the overlay carried onto it the way <see cref="Apply"/> does.
    /// </summary>
    /// <presumption name="picture">
    /// <paramref name="picture"/> holds <paramref name="width"/> times <paramref name="height"/>
    /// straight-alpha bgra pixels. <paramref name="overlay"/> is a BGRA8 image of its own size.
    /// </presumption>
    public static byte[] Bake(
        ReadOnlySpan<byte> picture,
        int width,
        int height,
        (byte[] Pattern, int Width, int Height) overlay,
        LampOverlayMode mode,
        double strength)
    {
        Check(picture, width, height, nameof(picture));

        // Only width * height pixels are copied, so extra bytes in picture are left out and
        // picture itself is never written.
        byte[] block = picture.Slice(0, width * height * 4).ToArray();
        Apply(block, width, height, overlay.Pattern, overlay.Width, overlay.Height, mode, strength);
        return block;
    }

    /// <presumption name="x">Both are in pixels, origin top left, and either may lie past the image.</presumption>
    /// <postcondition>
    /// Bilinear over BGRA, each axis clamped to the edge pixel at the border, so an overlay
    /// that is not the picture's size covers the picture edge to edge.
    /// </postcondition>
    private static void Sample(ReadOnlySpan<byte> image, int width, int height, double x, double y, Span<double> into)
    {
        // Floor keeps the blend between 0 and 1 for the negative positions at the top and left
        // edges.
        int left = (int)Math.Floor(x);
        int top = (int)Math.Floor(y);
        double blend_x = x - left;
        double blend_y = y - top;

        for (int channel = 0; channel < 4; channel++)
        {
            double upper = Lerp(At(image, width, height, left, top, channel),
                At(image, width, height, left + 1, top, channel), blend_x);
            double lower = Lerp(At(image, width, height, left, top + 1, channel),
                At(image, width, height, left + 1, top + 1, channel), blend_x);
            into[channel] = Lerp(upper, lower, blend_y);
        }
    }

    private static double At(ReadOnlySpan<byte> image, int width, int height, int x, int y, int channel)
    {
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        return image[(y * width + x) * 4 + channel];
    }

    private static double Lerp(double from, double to, double amount) => from + (to - from) * amount;

    private static void Check(ReadOnlySpan<byte> bgra, int width, int height, string name)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);

        if (bgra.Length < width * height * 4)
        {
            throw new ArgumentException(
                $"A {width} by {height} BGRA8 image needs {width * height * 4} bytes; got {bgra.Length}.", name);
        }
    }
}
