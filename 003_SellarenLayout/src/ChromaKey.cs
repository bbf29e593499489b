using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout;

public static class ChromaKey
{
    /// <summary>
    /// Tolerance for a hand-keyed chroma image, on the 0–255 scale. Within this margin
    /// of the key colour, on every channel, the pixel is keyed out; beyond it, along
    /// any channel, it is treated as artwork.
    /// </summary>
    public const int DefaultTolerance = 40;

    // The background is the colour the corners agree on: three of four, or better.
    private const int ConsensusCorners = 3;

    /// <summary>Key out every pixel near <paramref name="keyRgb"/> (pure green by default).</summary>
    public static byte[] MakeTransparentPng(byte[] sourceImage, uint keyRgb = 0x00FF00u, int tolerance = DefaultTolerance)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        // Channel differences never exceed 255, so 255 keys every pixel.
        if (tolerance is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(tolerance));

        using var source = Image.Load<Rgba32>(sourceImage);
        // Only alpha is cleared; the keyed pixels keep their RGB values.
        KeyPixels(source, keyRgb, tolerance);
        return Encode(source);
    }

    /// <summary>
    /// Key a strip to transparent. Without a key colour the background is read from the
    /// image's corners. Returns null when no background is found or nothing was keyed.
    /// </summary>
    public static byte[]? KeyOutPng(byte[] sourceImage, uint? keyRgb, int tolerance = DefaultTolerance)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        if (tolerance is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(tolerance));

        using var source = Image.Load<Rgba32>(sourceImage);
        var colour = keyRgb ?? DetectBackground(source, tolerance);
        if (colour is null) return null;

        // Counts only pixels that were visible before, so an image already keyed comes back null.
        return KeyPixels(source, colour.Value, tolerance) > 0 ? Encode(source) : null;
    }

    /// <summary>
    /// RgbWithAlpha is forced so the cleared alpha is always written, whatever colour type the
    /// source had.
    /// </summary>
    private static readonly PngEncoder PngRgbaEncoder = new() { ColorType = PngColorType.RgbWithAlpha };

    public static uint? DetectBackground(Image<Rgba32> image, int tolerance = DefaultTolerance)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A 1x1 image gives four copies of one pixel, so it always finds a background.
        var right = image.Width - 1;
        var bottom = image.Height - 1;

        // Cluster the four corners by proximity and keep the most-agreeing cluster.
        Span<Rgba32> corners = [image[0, 0], image[right, 0], image[0, bottom], image[right, bottom]];

        var agreement = 0;
        var key = default(Rgba32);
        foreach (var candidate in corners)
        {
            // If three or more corners are transparent, agreement stays below three and the result
            // is null.
            if (candidate.A == 0) continue;

            var support = 0;
            foreach (var corner in corners)
            {
                // transparent corners take no part in the vote
                if (corner.A == 0) continue;
                if (Near(corner, candidate.R, candidate.G, candidate.B, tolerance)) support++;
            }

            // Strict comparison: on a tie the earlier corner wins, in the order top-left,
            // top-right, bottom-left, bottom-right.
            if (support > agreement)
            {
                agreement = support;
                key = candidate;
            }
        }

        // Packed as 0xRRGGBB with alpha dropped; a green corner (0,255,0) gives 0x00FF00.
        return agreement >= ConsensusCorners ? (uint)key.R << 16 | (uint)key.G << 8 | key.B : null;
    }

    public static uint? ParseKeyColour(string? text)
    {
        // "#FF00FF" and "FF00FF" both name the same colour — tolerating the hash
        // spares a caller from having to think about which they were handed.
        var hex = (text ?? string.Empty).Trim().TrimStart('#');
        // Null or blank text gives null. Eight digits are accepted but only the low 24 bits are
        // kept, so "80FF00FF" gives 0xFF00FF.
        return (hex.Length is 6 or 8)
            && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? rgb & 0xFFFFFFu : null;
    }

    private static int KeyPixels(Image<Rgba32> image, uint keyRgb, int tolerance)
    {
        var keyR = (byte)(keyRgb >> 16);
        var keyG = (byte)(keyRgb >> 8);
        var keyB = (byte)keyRgb;
        var changed = 0;

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    ref var pixel = ref row[x];
                    if (!Near(pixel, keyR, keyG, keyB, tolerance))
                        continue;

                    // A pixel that was already transparent is not counted, so keying twice reports
                    // zero the second time.
                    if (pixel.A != 0) changed++;
                    pixel.A = 0;
                }
            }
        });

        return changed;
    }

    /// <summary>
    /// Each channel is tested on its own and alpha is ignored. With 40 against 0x00FF00,
    /// (30,220,10) is keyed but (41,255,0) is not.
    /// </summary>
    private static bool Near(Rgba32 pixel, byte r, byte g, byte b, int tolerance) =>
        Math.Abs(pixel.R - r) <= tolerance
        && Math.Abs(pixel.G - g) <= tolerance
        && Math.Abs(pixel.B - b) <= tolerance;

    // One shared encoder instance serves every call.

    private static byte[] Encode(Image<Rgba32> image)
    {
        using var output = new MemoryStream();
        image.SaveAsPng(output, PngRgbaEncoder);
        return output.ToArray();
    }
}
