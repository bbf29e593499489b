namespace Sellaren.Layout.Editing.Bloom;

/// <summary>
/// Cuts a lamp's art block to where it responds: by a mask image, by a feathered circle, or
/// by the union of several of them.
/// </summary>
public static class LineMask
{
    /// <summary>
    /// A token for what <see cref="Bake"/> writes: the mask key when there is one, otherwise
    /// the circle, and empty when there is neither.
    /// </summary>
    public static string Signature(string? maskKey, LampSpot? spot) =>
        maskKey is { Length: > 0 } ? "mask:" + maskKey
        : spot is null || spot.IsEmpty ? string.Empty
        : $"spot:{spot.X.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{spot.Y.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{spot.Radius.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{spot.Feather.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// One block's BGRA8: the picture with <paramref name="cells"/> applied through
    /// <see cref="ArtworkMask.Apply"/>, its alpha then carried by a mask when it has one or a
    /// circle when it does not, and premultiplied once at the end.
    /// </summary>
    /// <presumption name="picture">
    /// <paramref name="picture"/> holds <paramref name="width"/> times <paramref name="height"/>
    /// straight-alpha bgra pixels.
    /// </presumption>
    public static byte[] Bake(
        ReadOnlySpan<byte> picture,
        int width,
        int height,
        (byte[] Pattern, int Width, int Height)? mask,
        LampSpot? spot,
        IReadOnlyList<LampCell> cells,
        bool round)
    {
        Check(picture, width, height, nameof(picture));

        byte[] block = picture.Slice(0, width * height * 4).ToArray();
        // This runs before any masking, on the straight-alpha copy.
        ArtworkMask.Apply(block, width, height, cells, round);

        // A mask wins over a circle, and the circle is ignored whenever a mask is given.
        if (mask is (var pattern, var pattern_width, var pattern_height))
        {
            ApplyMask(block, width, height, pattern, pattern_width, pattern_height);
        }
        else if (spot is not null && !spot.IsEmpty)
        {
            ApplySpot(block, width, height, spot);
        }

        // Premultiplying comes last so that colour is scaled by the final alpha. Doing it earlier
        // would leave colour scaled by an alpha that the mask or circle then changes.
        Premultiply(block);
        return block;
    }

    /// <summary>
    /// Scales each pixel's alpha by the highest coverage any of the patches gives it, so the
    /// block responds wherever at least one of its masks or circles covers it.
    /// </summary>
    /// <presumption name="bgra">
    /// bgra is straight alpha, width by height.
    /// </presumption>
    /// <postcondition>
    /// The colours are untouched. The result is false and bgra is unchanged when there is no
    /// patch or a patch has neither a mask nor a non-empty circle.
    /// </postcondition>
    public static bool ApplyPatches(
        Span<byte> bgra,
        int width,
        int height,
        IReadOnlyList<((byte[] Pattern, int Width, int Height)? Mask, LampSpot? Spot)> patches)
    {
        Check(bgra, width, height, nameof(bgra));
        ArgumentNullException.ThrowIfNull(patches);

        // One patch with neither a mask nor a circle rejects the whole list, not just that patch,
        // and bgra is left untouched.
        if (patches.Count == 0 || patches.Any(patch => patch.Mask is null && (patch.Spot is null || patch.Spot.IsEmpty)))
        {
            return false;
        }

        var response = new byte[width * height];
        var source = new byte[width * height * 4];

        foreach (var (maskPattern, spot) in patches)
        {
            // A fully opaque white source lets ApplyMask and ApplySpot, which skip zero alpha,
            // leave the bare coverage in each alpha byte.
            source.AsSpan().Fill(byte.MaxValue);

            if (maskPattern is (var sourceMask, var sourceWidth, var sourceHeight))
            {
                ApplyMask(source, width, height, sourceMask, sourceWidth, sourceHeight);
            }
            else
            {
                // The check above guarantees a non-empty circle whenever the mask is null.
                ApplySpot(source, width, height, spot!);
            }

            for (var index = 0; index < response.Length; index++)
            {
                // Patches combine by their maximum, not their sum, so coverages of 0.4 and 0.7
                // give 0.7.
                response[index] = Math.Max(response[index], source[index * 4 + 3]);
            }
        }

        for (var index = 0; index < response.Length; index++)
        {
            var alpha = index * 4 + 3;
            // Integer division truncates: 200 * 128 / 255 gives 100.
            bgra[alpha] = (byte)(bgra[alpha] * response[index] / 255);
        }

        return true;
    }

    /// <summary>Premultiplies straight-alpha BGRA in place.</summary>
    public static void Premultiply(Span<byte> bgra)
    {
        // A trailing partial pixel is left alone.
        for (var pixel = 0; pixel + 3 < bgra.Length; pixel += 4)
        {
            var alpha = bgra[pixel + 3];

            if (alpha != byte.MaxValue)
            {
                // For example, 200 at alpha 128 gives 100. Fully opaque pixels are skipped because
                // they would not change.
                bgra[pixel] = (byte)(bgra[pixel] * alpha / byte.MaxValue);
                bgra[pixel + 1] = (byte)(bgra[pixel + 1] * alpha / byte.MaxValue);
                bgra[pixel + 2] = (byte)(bgra[pixel + 2] * alpha / byte.MaxValue);
            }
        }
    }

    /// <summary>
    /// Scales a block's alpha in place by a mask's coverage, the mask stretched over the
    /// whole block.
    /// </summary>
    /// <presumption name="bgra">
    /// <paramref name="bgra"/> holds <paramref name="width"/> times <paramref name="height"/>
    /// straight-alpha bgra pixels. <paramref name="mask"/> is BGRA8 of the mask's own size.
    /// </presumption>
    /// <postcondition>
    /// A pixel whose alpha was 0 is still 0, and every other pixel is that alpha times the
    /// mask's coverage there.
    /// </postcondition>
    public static void ApplyMask(
        Span<byte> bgra,
        int width,
        int height,
        ReadOnlySpan<byte> mask,
        int maskWidth,
        int maskHeight)
    {
        Check(bgra, width, height, nameof(bgra));
        Check(mask, maskWidth, maskHeight, nameof(mask));

        for (var y = 0; y < height; y++)
        {
            // This uses the same pixel-centre mapping as the overlay, with the edges clamped in
            // CoverageAt.
            double maskY = (y + 0.5) / height * maskHeight - 0.5;

            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                byte alpha = bgra[offset + 3];

                if (alpha == 0)
                {
                    continue;
                }

                // Bilinear, with the corners clamped to the mask's edge. The coverage is the
                // brightness and the alpha together, so a mask's own transparency also means
                // "not part of this panel".
                double maskX = (x + 0.5) / width * maskWidth - 0.5;
                double coverage = SampleCoverage(mask, maskWidth, maskHeight, maskX, maskY);
                // Coverage is between 0 and 1, so alpha can only fall.
                bgra[offset + 3] = (byte)Math.Round(alpha * coverage);
            }
        }
    }

    /// <summary>
    /// Scales a block's alpha in place by a circle: full inside the part the feather leaves
    /// hard, falling away to nothing at the radius, and none of the block outside it.
    /// </summary>
    /// <presumption name="bgra">bgra.Length is at least width times height pixels.</presumption>
    public static void ApplySpot(Span<byte> bgra, int width, int height, LampSpot spot)
    {
        Check(bgra, width, height, nameof(bgra));
        ArgumentNullException.ThrowIfNull(spot);

        // The radius is a fraction of the shorter side.
        double centreX = spot.X * width;
        double centreY = spot.Y * height;
        // The centre is a fraction of each side. On a 200 by 100 block, Radius 0.5 is 50 pixels.
        double radius = spot.Radius * Math.Min(width, height);

        for (var y = 0; y < height; y++)
        {
            // Distances are measured to pixel centres.
            double deltaY = y + 0.5 - centreY;

            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;

                if (bgra[offset + 3] == 0)
                {
                    continue;
                }

                double deltaX = x + 0.5 - centreX;
                double coverage = SpotCoverage(Math.Sqrt(deltaX * deltaX + deltaY * deltaY), radius, spot.Feather);
                bgra[offset + 3] = (byte)Math.Round(bgra[offset + 3] * coverage);
            }
        }
    }

    /// <summary>
    /// How much of the circle covers a point <paramref name="distance"/> from its centre, 0 at
    /// or beyond the radius and 1 within the part left hard by <paramref name="feather"/>,
    /// falling away with a smoothstep between.
    /// </summary>
    /// <presumption name="radius">Positive; a circle with none covers nothing.</presumption>
    public static double SpotCoverage(double distance, double radius, double feather)
    {
        if (radius <= 0 || distance >= radius)
        {
            return 0;
        }

        // Feather 0 gives a hard edge at the radius, and feather 1 fades all the way from the
        // centre. With radius 50 and feather 0.4, the hard part ends at 30, and a distance of 40
        // gives t 0.5 and coverage 0.5.
        double hard = radius * (1 - Math.Clamp(feather, 0, 1));
        if (distance <= hard)
        {
            return 1;
        }

        // radius - hard is never zero here, because with no feather, every distance under the
        // radius has already returned 1.
        double t = (radius - distance) / (radius - hard);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// The mask's coverage at an arbitrary point, in mask pixels: its brightness under its own
    /// alpha, so a mask stays a mask whether it is black on white or white on transparency.
    /// </summary>
    /// <presumption name="u">
    /// u and v are in mask pixels, top left 0, pixel centres at half steps, and may lie outside
    /// the mask - the edges are clamped.
    /// </presumption>
    private static double SampleCoverage(ReadOnlySpan<byte> mask, int maskWidth, int maskHeight, double u, double v)
    {
        int left = (int)Math.Floor(u);
        int top = (int)Math.Floor(v);
        double tx = u - left;
        double ty = v - top;

        double upper = Lerp(CoverageAt(mask, maskWidth, maskHeight, left, top),
            CoverageAt(mask, maskWidth, maskHeight, left + 1, top), tx);
        double lower = Lerp(CoverageAt(mask, maskWidth, maskHeight, left, top + 1),
            CoverageAt(mask, maskWidth, maskHeight, left + 1, top + 1), tx);

        return Lerp(upper, lower, ty);
    }

    private static double CoverageAt(ReadOnlySpan<byte> mask, int maskWidth, int maskHeight, int x, int y)
    {
        x = Math.Clamp(x, 0, maskWidth - 1);
        y = Math.Clamp(y, 0, maskHeight - 1);

        int offset = (y * maskWidth + x) * 4;
        // These are the Rec. 601 luma weights, with red at offset 2 in bgra order.
        double luma = (0.299 * mask[offset + 2] + 0.587 * mask[offset + 1] + 0.114 * mask[offset]) / 255.0;

        // Opaque black gives 0, opaque white gives 1, and a transparent pixel gives 0 whatever its
        // colour.
        return luma * (mask[offset + 3] / 255.0);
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
