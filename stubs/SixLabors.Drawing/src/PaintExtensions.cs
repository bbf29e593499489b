// Replaces SixLabors.ImageSharp.Drawing (not served): Paint and DrawImage on an ImageSharp
// processing context. Paint rasterises what its canvas gathered with SkiaSharp, anti-aliased and
// blended source-over, on the part of the image the shapes cover, and writes the result back into
// the image's own pixels.
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>The drawing calls the painters make on <see cref="IImageProcessingContext"/>.</summary>
public static class PaintExtensions
{
    /// <summary>Draws what <paramref name="draw"/> lays on the canvas onto the image being processed.</summary>
    public static IImageProcessingContext Paint(this IImageProcessingContext context, Action<DrawingCanvas> draw)
    {
        var canvas = new DrawingCanvas();
        draw(canvas);
        return canvas.Operations.Count == 0 ? context : context.ApplyProcessor(new SkiaPaint(canvas));
    }

    /// <summary>Draws the <paramref name="source"/> part of <paramref name="image"/> with its top left at
    /// <paramref name="location"/>, at <paramref name="opacity"/>.</summary>
    public static IImageProcessingContext DrawImage(this IImageProcessingContext context, Image image,
        Point location, Rectangle source, float opacity)
    {
        using var part = image.Clone(c => c.Crop(source));
        return context.DrawImage(part, location, opacity);
    }

    /// <summary>Runs one canvas over the image's pixels.</summary>
    private sealed class SkiaPaint(DrawingCanvas canvas) : IImageProcessor
    {
        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration,
            Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel> => new Run<TPixel>(canvas, configuration, source, sourceRectangle);
    }

    private sealed class Run<TPixel>(DrawingCanvas canvas, Configuration configuration, Image<TPixel> image,
        Rectangle within) : IImageProcessor<TPixel>
        where TPixel : unmanaged, IPixel<TPixel>
    {
        public void Execute()
        {
            // Only the pixels the shapes can touch go through Skia.
            var reach = canvas.Operations[0].Bounds();
            foreach (var operation in canvas.Operations) { reach = SKRect.Union(reach, operation.Bounds()); }
            var outer = SKRectI.Ceiling(reach, outwards: true);
            var region = Rectangle.Intersect(within,
                Rectangle.FromLTRB(outer.Left, outer.Top, outer.Right, outer.Bottom));
            if (region.Width <= 0 || region.Height <= 0) { return; }

            var before = new Rgba32[region.Width * region.Height];
            image.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < region.Height; y++)
                {
                    PixelOperations<TPixel>.Instance.ToRgba32(configuration,
                        rows.GetRowSpan(region.Y + y).Slice(region.X, region.Width),
                        before.AsSpan(y * region.Width, region.Width));
                }
            });

            // Skia draws onto premultiplied pixels; the image keeps straight alpha.
            var premultiplied = new byte[before.Length * 4];
            for (var i = 0; i < before.Length; i++) { Premultiply(before[i], premultiplied.AsSpan(i * 4, 4)); }
            var after = Draw(premultiplied, region);

            image.ProcessPixelRows(rows =>
            {
                Span<Rgba32> line = stackalloc Rgba32[1];
                for (var y = 0; y < region.Height; y++)
                {
                    var row = rows.GetRowSpan(region.Y + y);
                    for (var x = 0; x < region.Width; x++)
                    {
                        var i = (y * region.Width) + x;
                        // A pixel the drawing left alone keeps its exact colour.
                        if (after.AsSpan(i * 4, 4).SequenceEqual(premultiplied.AsSpan(i * 4, 4))) { continue; }
                        line[0] = Unpremultiply(after.AsSpan(i * 4, 4));
                        PixelOperations<TPixel>.Instance.FromRgba32(configuration, line, row.Slice(region.X + x, 1));
                    }
                }
            });
        }

        public void Dispose()
        {
        }

        private byte[] Draw(byte[] pixels, Rectangle region)
        {
            var info = new SKImageInfo(region.Width, region.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap(info);
            Copy(pixels, bitmap, toBitmap: true);
            using (var surface = new SKCanvas(bitmap))
            {
                surface.Translate(-region.X, -region.Y);
                foreach (var operation in canvas.Operations) { Draw(surface, operation); }
                surface.Flush();
            }
            var result = new byte[pixels.Length];
            Copy(result, bitmap, toBitmap: false);
            return result;
        }

        private static void Draw(SKCanvas surface, DrawingCanvas.Operation operation)
        {
            var colour = operation.Colour.ToPixel<Rgba32>();
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = operation.Width is null ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
                StrokeWidth = operation.Width ?? 0f,
                Color = new SKColor(colour.R, colour.G, colour.B, colour.A),
            };
            if (operation.Paths.Count == 1 || colour.A == 255)
            {
                foreach (var path in operation.Paths) { surface.DrawPath(path, paint); }
                return;
            }
            // Several translucent shapes: their union is covered in full colour on a layer, and the
            // layer goes down at the colour's alpha, so overlaps are not blended twice.
            paint.Color = new SKColor(colour.R, colour.G, colour.B, 255);
            using var layer = new SKPaint { Color = new SKColor(0, 0, 0, colour.A) };
            surface.SaveLayer(layer);
            foreach (var path in operation.Paths) { surface.DrawPath(path, paint); }
            surface.Restore();
        }

        private static void Copy(byte[] pixels, SKBitmap bitmap, bool toBitmap)
        {
            var stride = bitmap.Width * 4;
            for (var y = 0; y < bitmap.Height; y++)
            {
                var row = bitmap.GetPixels() + (y * bitmap.RowBytes);
                if (toBitmap) { Marshal.Copy(pixels, y * stride, row, stride); }
                else { Marshal.Copy(row, pixels, y * stride, stride); }
            }
        }

        private static void Premultiply(Rgba32 pixel, Span<byte> into)
        {
            into[0] = (byte)(((pixel.R * pixel.A) + 127) / 255);
            into[1] = (byte)(((pixel.G * pixel.A) + 127) / 255);
            into[2] = (byte)(((pixel.B * pixel.A) + 127) / 255);
            into[3] = pixel.A;
        }

        private static Rgba32 Unpremultiply(ReadOnlySpan<byte> pixel)
        {
            var a = pixel[3];
            if (a == 0) { return default; }
            byte Channel(byte c) => (byte)Math.Min(255, ((c * 255) + (a / 2)) / a);
            return new Rgba32(Channel(pixel[0]), Channel(pixel[1]), Channel(pixel[2]), a);
        }
    }
}
