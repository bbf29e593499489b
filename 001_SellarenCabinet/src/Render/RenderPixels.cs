/*
 * Converts between ImageSharp Rgba32 images and flat BGRA byte buffers, so the lamp masking
 * routines, which work on BGRA bytes, can run on rendered pictures. Overlay and Shaped copy an
 * image out with ToBgra and let LampOverlayMask or ArtworkMask change that buffer. Overlay then
 * writes the result back into the same image, while Shaped builds a new image from it with
 * FromBgra. Buffers are row-major with four bytes per pixel.
 */
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;
using Sellaren.Layout.Editing.Bloom;

namespace Sellaren.Cabinet.Render;

internal static class RenderPixels
{
    /// <summary>The image's own bytes in B, G, R, A order per pixel.</summary>
    public static byte[] ToBgra(SixLabors.ImageSharp.Image<Rgba32> image)
    {
        var bytes = new byte[image.Width * image.Height * 4];
        var i = 0;
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var px = row[x];
                    bytes[i++] = px.B;
                    bytes[i++] = px.G;
                    bytes[i++] = px.R;
                    bytes[i++] = px.A;
                }
            }
        });
        return bytes;
    }

    public static SixLabors.ImageSharp.Image<Rgba32> FromBgra(ReadOnlySpan<byte> bgra, int width, int height)
    {
        var image = new SixLabors.ImageSharp.Image<Rgba32>(width, height);
        // A span cannot be captured by the pixel-row lambda, so the first width*height*4 bytes are
        // copied to an array; a shorter buffer makes this slice throw.
        var copy = bgra[..(width * height * 4)].ToArray();
        image.ProcessPixelRows(rows =>
        {
            var i = 0;
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    // Source bytes run B, G, R, A, so indices 2, 1, 0, 3 give R, G, B, A; bytes
                    // 10, 20, 30, 255 become red 30, green 20, blue 10.
                    row[x] = new Rgba32(copy[i + 2], copy[i + 1], copy[i], copy[i + 3]);
                    i += 4;
                }
            }
        });
        return image;
    }

    /// <summary>Overlay a picture cell for cell, mask and strength the way the device draws it.</summary>
    public static void Overlay(SixLabors.ImageSharp.Image<Rgba32> image,
        SixLabors.ImageSharp.Image<Rgba32> overlay, LampOverlayMode mode, double strength)
    {
        var bgra = ToBgra(image);
        // Apply changes bgra in place, and the loop below copies that result back into image.
        LampOverlayMask.Apply(bgra, image.Width, image.Height,
            ToBgra(overlay), overlay.Width, overlay.Height, mode, strength);
        image.ProcessPixelRows(rows =>
        {
            var i = 0;
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    row[x] = new Rgba32(bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]);
                    i += 4;
                }
            }
        });
    }

    /// <summary>An artwork cut to the grid the device lights it on, or <see langword="null"/> where
    /// the grid does not shape the artwork.</summary>
    public static SixLabors.ImageSharp.Image<Rgba32>? Shaped(
        SixLabors.ImageSharp.Image<Rgba32> image, IReadOnlyList<LampCell> cells, bool round)
    {
        // Null tells RenderDraw.ShapedPicture to draw the unshaped source; an image returned here
        // is new and that caller disposes it.
        if (!ArtworkMask.IsShaped(cells, round)) { return null; }
        var bgra = ToBgra(image);
        ArtworkMask.Apply(bgra, image.Width, image.Height, cells, round);
        return FromBgra(bgra, image.Width, image.Height);
    }
}
