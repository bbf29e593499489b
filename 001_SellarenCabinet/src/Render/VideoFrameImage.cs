using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Core.Boards;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Turns a CPU-decoded <see cref="VideoFrame"/> into an image. The frame's pixels are
/// <c>0x00RRGGBB</c> values; each becomes an opaque pixel.
/// </summary>
public static class VideoFrameImage
{
    /// <summary>Builds an image from the frame's own width, height and pixels.</summary>
    public static Image<Rgba32> ToImage(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // The image is at least 1×1. A frame with no width or height leaves that single pixel
        // unwritten.
        var image = new Image<Rgba32>(Math.Max(1, frame.Width), Math.Max(1, frame.Height));

        uint[] pixels = frame.Pixels.ToArray();
        int width = frame.Width;

        image.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < frame.Height; y++)
            {
                Span<Rgba32> row = rows.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                {
                    // Pixels are stored row-major. For example, 0x00FF8000 gives R 255, G 128, B
                    // 0. The top byte is ignored and alpha is always 255.
                    uint pixel = pixels[(y * width) + x];
                    row[x] = new Rgba32(
                        (byte)(pixel >> 16),
                        (byte)(pixel >> 8),
                        (byte)pixel,
                        0xFF);
                }
            }
        });

        return image;
    }

    /// <summary>Encodes the frame as PNG, in memory.</summary>
    public static byte[] ToPng(VideoFrame frame)
    {
        using var image = ToImage(frame);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>Writes the frame to a PNG file.</summary>
    public static void SavePng(VideoFrame frame, string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var image = ToImage(frame);
        image.SaveAsPng(path);
    }
}
