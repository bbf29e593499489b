using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

using Sellaren.Core;

namespace Sellaren.Layout;

/// <summary>
/// Splits a band image at its key colour - the colour of its bottom-right pixel - into an ink
/// layer of the key-coloured pixels and, if asked for, a glow of the other pixels blurred over
/// them.
/// </summary>
public static class OpaqueBand
{
    /// <summary>
    /// How far the glow reaches, as a share of one stop's run along the band.
    /// </summary>
    public const double GlowSpread = 0.06;

    /// <summary>The key colour: the band's bottom-right pixel, as 0xRRGGBB.</summary>
    public static uint Key(System.ReadOnlySpan<byte> bgra, int width, int height)
    {
        Check(bgra, width, height);
        // Byte offset of the last pixel, at four bytes per pixel in B, G, R, A order. A 3 by 2
        // band gives 20.
        int last = ((height - 1) * width + width - 1) * 4;
        return (uint)bgra[last + 2] << 16 | (uint)bgra[last + 1] << 8 | bgra[last];
    }

    /// <summary>
    /// The key-coloured pixels, dimmed by <paramref name="unlitDim"/> and made opaque; every other
    /// pixel is left transparent. Null when no pixel has the key colour.
    /// </summary>
    public static byte[]? Ink(System.ReadOnlySpan<byte> bgra, int width, int height, double unlitDim)
    {
        uint ink = Key(bgra, width, height);
        // Share of the key colour's brightness kept: a dim of 0.25 turns a channel of 200 into
        // 150. Clamping stops it going negative or brightening.
        double which = 1 - System.Math.Clamp(unlitDim, 0, 1);
        byte b = (byte)System.Math.Round((ink & 0xFF) * which);
        byte g = (byte)System.Math.Round(((ink >> 8) & 0xFF) * which);
        byte r = (byte)System.Math.Round(((ink >> 16) & 0xFF) * which);

        // A new array is all zero, so pixels that are not key-coloured stay fully transparent.
        byte[] pixels = new byte[width * height * 4];
        bool any = false;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            if (!IsKey(bgra, i, ink)) continue;
            pixels[i] = b;
            pixels[i + 1] = g;
            pixels[i + 2] = r;
            pixels[i + 3] = 255;
            any = true;
        }
        return any ? pixels : null;
    }

    /// <summary>
    /// The pixels that are not the key colour, blurred by <paramref name="radius"/> and kept only
    /// where they fall on key-coloured pixels. Null when the band is all key colour or has none.
    /// </summary>
    public static byte[]? Glow(System.ReadOnlySpan<byte> bgra, int width, int height, int radius)
    {
        uint key = Key(bgra, width, height);
        int count = width * height;
        float[] blue = new float[count];
        float[] green = new float[count];
        float[] red = new float[count];
        float[] alpha = new float[count];
        bool anyKey = false;
        bool anyOther = false;
        for (int i = 0; i < count; i++)
        {
            if (IsKey(bgra, i * 4, key))
            {
                anyKey = true;
                continue;
            }
            anyOther = true;
            blue[i] = bgra[i * 4];
            green[i] = bgra[i * 4 + 1];
            red[i] = bgra[i * 4 + 2];
            // Non-key pixels count as fully opaque whatever their own alpha, and key pixels add
            // nothing. After blurring, the colour channels are therefore scaled by the same
            // coverage as alpha.
            alpha[i] = 255;
        }
        if (!anyKey || !anyOther) return null;

        // A radius below one would leave the box one pixel wide and blur nothing.
        radius = Math.Max(1, radius);
        float[] scratch = new float[Math.Max(width, height)];
        foreach (float[] channel in new[] { blue, green, red, alpha })
        {
            // Three box passes each way.
            for (int pass = 0; pass < 3; pass++)
            {
                BoxRows(channel, width, height, radius, scratch);
                BoxColumns(channel, width, height, radius, scratch);
            }
        }

        byte[] pixels = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            // Glow is kept only over key-coloured pixels. Near-zero traces are dropped and left
            // transparent.
            if (!IsKey(bgra, i * 4, key) || alpha[i] < 0.5f) continue;
            pixels[i * 4] = ToByte(blue[i]);
            pixels[i * 4 + 1] = ToByte(green[i]);
            pixels[i * 4 + 2] = ToByte(red[i]);
            pixels[i * 4 + 3] = ToByte(alpha[i]);
        }
        return pixels;
    }

    /// <summary>
    /// Decodes a band image and builds its layers. Null when the image cannot be read or has no
    /// key-coloured pixels.
    /// </summary>
    public static OpaqueBandLayers? Build(byte[] encodedBand, double unlitDim, int stops, bool glow)
    {
        ArgumentNullException.ThrowIfNull(encodedBand);

        byte[] bgra;
        int width, height;
        // Only unreadable or unsupported images give null; any other failure propagates.
        try
        {
            using Image<Bgra32> image = Image.Load<Bgra32>(encodedBand);
            width = image.Width;
            height = image.Height;
            bgra = new byte[width * height * 4];
            image.CopyPixelDataTo(bgra);
        }
        catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            return null;
        }

        byte[]? ink = Ink(bgra, width, height, unlitDim);
        if (ink is null) return null;

        // Radius is the longer side per stop: 1024 pixels over 8 stops is 128, and 128 times 0.06
        // rounds to 8.
        int radius = (int)Math.Round(Math.Max(width, height) / (double)Math.Max(1, stops) * GlowSpread);
        return new OpaqueBandLayers(width, height, ink, glow ? Glow(bgra, width, height, radius) : null);
    }

    /// <summary>
    /// Compares blue, green and red only; the alpha byte never matters.
    /// </summary>
    private static bool IsKey(System.ReadOnlySpan<byte> bgra, int at, uint key) =>
        bgra[at] == (byte)key && bgra[at + 1] == (byte)(key >> 8) && bgra[at + 2] == (byte)(key >> 16);

    private static byte ToByte(float value) =>
        (byte)Math.Clamp((int)MathF.Round(value), 0, 255);

    private static void Check(System.ReadOnlySpan<byte> bgra, int width, int height)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            throw new ArgumentException("The pixels do not fill the size given.", nameof(bgra));
    }

    private static void BoxRows(float[] channel, int width, int height, int radius, float[] scratch)
    {
        float scale = 1f / (2 * radius + 1);
        for (int y = 0; y < height; y++)
        {
            int row = y * width;
            float sum = 0;
            for (int x = -radius; x <= radius; x++)
                sum += channel[row + Math.Clamp(x, 0, width - 1)];
            for (int x = 0; x < width; x++)
            {
                scratch[x] = sum * scale;
                // Slides the window by adding the pixel entering on the right and dropping the one
                // leaving on the left, both clamped to the row's ends. Results go to scratch
                // because the sum still reads unblurred values.
                sum += channel[row + Math.Min(x + radius + 1, width - 1)] - channel[row + Math.Max(x - radius, 0)];
            }
            Array.Copy(scratch, 0, channel, row, width);
        }
    }

    private static void BoxColumns(float[] channel, int width, int height, int radius, float[] scratch)
    {
        float scale = 1f / (2 * radius + 1);
        for (int x = 0; x < width; x++)
        {
            float sum = 0;
            for (int y = -radius; y <= radius; y++)
                sum += channel[Math.Clamp(y, 0, height - 1) * width + x];
            for (int y = 0; y < height; y++)
            {
                scratch[y] = sum * scale;
                sum += channel[Math.Min(y + radius + 1, height - 1) * width + x] - channel[Math.Max(y - radius, 0) * width + x];
            }
            for (int y = 0; y < height; y++)
                channel[y * width + x] = scratch[y];
        }
    }
}
