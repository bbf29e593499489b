namespace Sellaren.Layout.Boards.Pluto6.Editing;

public static class ChromaKey
{
    private const int BytesPerPixel = 4;

    /// <summary>How far each channel may be from the detected background colour. Anti-aliased glyph edges fall outside this and are kept.</summary>
    public const int DefaultTolerance = 40;

    /// <summary>The four-corner consensus is only meaningful when enough corners agree, so anything less is refused rather than guessed.</summary>
    private const int ConsensusCorners = 3;

    /// <summary>
    /// Finds the screen's background colour by majority vote over the four corners. Requiring a majority rejects a generated backdrop that runs up to
    /// the edge on one corner and would otherwise win on a single-pixel sample.
    /// </summary>
    /// <param name="bgra">The image as B,G,R,A bytes, top-down, <paramref name="width"/> times <paramref name="height"/> pixels.</param>
    /// <param name="keyRgb">The chosen corner's colour, packed as 0xRRGGBB.</param>
    /// <returns>False when no corner reaches the consensus count.</returns>
    public static bool TryDetectBackground(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        out uint keyRgb,
        int tolerance = DefaultTolerance)
    {
        ValidateBuffer(bgra, width, height, tolerance);

        keyRgb = 0;
        // Byte offsets of top-left, top-right, bottom-left and bottom-right. For example, a 4x3
        // image gives 0, 12, 32, 44. In a 1x1 image all four are 0, so it always reaches
        // consensus.
        Span<int> corners = [0, (width - 1) * BytesPerPixel, (height - 1) * width * BytesPerPixel, ((height - 1) * width + width - 1) * BytesPerPixel];

        var bestAgreement = 0;
        var bestOffset = 0;
        foreach (var sample in corners)
        {
            var agreement = 0;
            foreach (var corner in corners)
            {
                // Each sample is also compared with itself, so agreement is at least 1, and the
                // consensus of 3 means the sample plus two other corners. Offsets +2, +1 and +0
                // are R, G and B.
                if (Matches(bgra, corner, bgra[sample + 2], bgra[sample + 1], bgra[sample], tolerance))
                    agreement++;
            }

            // Strictly greater, so on a tie the earlier corner in the list wins.
            if (agreement > bestAgreement)
            {
                bestAgreement = agreement;
                bestOffset = sample;
            }
        }

        if (bestAgreement < ConsensusCorners)
            return false;

        // Packs R, G, B high to low. For example, R=0x30, G=0x20, B=0x10 gives 0x302010.
        keyRgb = ((uint)bgra[bestOffset + 2] << 16) | ((uint)bgra[bestOffset + 1] << 8) | bgra[bestOffset];
        return true;
    }

    /// <summary>
    /// Zeroes the alpha of every pixel within tolerance of <paramref name="keyRgb"/> — and only those pixels, so glyph edges keep their alpha.
    /// </summary>
    /// <returns>The number of pixels whose alpha was zeroed.</returns>
    public static int MakeTransparent(
        Span<byte> bgra,
        int width,
        int height,
        uint keyRgb,
        int tolerance = DefaultTolerance)
    {
        ValidateBuffer(bgra, width, height, tolerance);

        var keyR = (byte)(keyRgb >> 16);
        var keyG = (byte)(keyRgb >> 8);
        var keyB = (byte)keyRgb;

        var keyed = 0;
        // Only the RGB channels decide a match; the existing alpha is not consulted.
        for (var offset = 0; offset < width * height * BytesPerPixel; offset += BytesPerPixel)
        {
            if (Matches(bgra, offset, keyR, keyG, keyB, tolerance))
            {
                bgra[offset + 3] = 0;
                keyed++;
            }
        }

        return keyed;
    }

    /// <summary>
    /// Detect-then-key in one step. Returns false, leaving the bytes untouched, when no consensus colour exists — keying on a guess would key on
    /// content too.
    /// </summary>
    public static bool TryKeyBackground(
        Span<byte> bgra,
        int width,
        int height,
        int tolerance = DefaultTolerance)
    {
        if (!TryDetectBackground(bgra, width, height, out var keyRgb, tolerance))
            return false;

        // Keys with the same tolerance that found the colour, so the corners that agreed are
        // themselves keyed.
        MakeTransparent(bgra, width, height, keyRgb, tolerance);
        return true;
    }

    private static bool Matches(
        ReadOnlySpan<byte> bgra,
        int offset,
        byte keyR,
        byte keyG,
        byte keyB,
        int tolerance)
    {
        // Each channel is checked on its own with an inclusive bound, so tolerance 0 means an
        // exact colour match.
        return Math.Abs(bgra[offset + 2] - keyR) <= tolerance
            && Math.Abs(bgra[offset + 1] - keyG) <= tolerance
            && Math.Abs(bgra[offset] - keyB) <= tolerance;
    }

    private static void ValidateBuffer(ReadOnlySpan<byte> bgra, int width, int height, int tolerance)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);
        ArgumentOutOfRangeException.ThrowIfNegative(tolerance);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(tolerance, 255);
        // A longer buffer is accepted; bytes past width*height*4 are never read or written.
        if (bgra.Length < width * height * BytesPerPixel)
            throw new ArgumentException(
                $"A {width} by {height} BGRA8 image needs {width * height * BytesPerPixel} bytes; got {bgra.Length}.",
                nameof(bgra));
    }
}
