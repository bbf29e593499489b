using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout.ReelSymbols;

/// <summary>Cutting one reel's band into its stops.</summary>
public static class ReelBandStops
{
    /// <summary>The rectangle (x, y, width, height) of stop <paramref name="stop"/>: <c>start = stop * total / stops</c>,
    /// <c>end = (stop+1) * total / stops</c> along the long axis of the band, the other axis taken whole. Consecutive stops share a boundary — the symbols tile the band.
    /// The extent is at least 1: a band shorter than the stop count would otherwise give zero width cuts.</summary>
    public static (int X, int Y, int Width, int Height) StopRectangle(int width, int height, int stop, int stops, bool horizontal)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stops);
        ArgumentOutOfRangeException.ThrowIfNegative(stop);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(stop, stops);

        var length = horizontal ? width : height;    // the long axis of the band — across for a horizontal one, along for a vertical
        // Widened to long because stop * length can exceed int.MaxValue for a long band with many
        // stops; the quotient stays below length, so narrowing back fits.
        var start = (int)((long)stop * length / stops);
        var end = (int)((long)(stop + 1) * length / stops);
        // A 2-pixel band in 5 stops gives starts 0,0,0,1,1 and ends 0,0,1,1,2; the empty cuts grow
        // to 1 pixel, so neighbours then overlap.
        var extent = Math.Max(1, end - start);       // a band shorter than the stop count still yields a crop
        start = Math.Min(start, length - extent);    // the last stops keep their width rather than being clipped at the edge

        return horizontal ? (start, 0, extent, height) : (0, start, width, extent);
    }

    /// <summary>The stop shown at a reel's <b>index</b>: <c>(-index - bandStart) mod stops</c>, never negative.</summary>
    public static int ShownStopAtIndex(int index, int bandStart, int stops)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stops);
        // C# % keeps the dividend's sign, so stops is added and the mod taken again: index 2,
        // start 3, 8 stops gives -5, then 3.
        return (int)((((-(long)index - bandStart) % stops) + stops) % stops);
    }

    /// <summary>A band picture cut into each of a reel's <paramref name="stops"/>. Each comes back as PNG bytes.
    /// <c>null</c> if the picture is not a raster image ImageSharp can load.</summary>
    public static byte[][]? Cut(byte[] picture, int stops, bool horizontal)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stops);

        try
        {
            using var image = Image.Load<Rgba32>(picture);
            var cuts = new byte[stops][];
            for (var stop = 0; stop < stops; stop++)
            {
                var (x, y, width, height) = StopRectangle(image.Width, image.Height, stop, stops, horizontal);
                // Clone leaves the loaded image whole for the later stops.
                using var cut = image.Clone(context => context.Crop(new Rectangle(x, y, width, height)));
                using var bytes = new MemoryStream();
                cut.SaveAsPng(bytes);
                cuts[stop] = bytes.ToArray();
            }
            return cuts;
        }
        catch (Exception exception) when (exception is UnknownImageFormatException or InvalidImageContentException or NotSupportedException or ArgumentException)
        {
            return null;                             // not a picture ImageSharp can load and cut
        }
    }
}
