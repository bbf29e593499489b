namespace Sellaren.Core.Video;

/// <summary>Turns a raster (row by row, top left first) by a screen's <see cref="VideoRotation"/>.</summary>
public static class VideoTurn
{
    /// <summary>The raster's size once turned: a quarter turn swaps width and height.</summary>
    public static (int Width, int Height) TurnedSize(int width, int height, VideoRotation rotation)
        => rotation is VideoRotation.Clockwise or VideoRotation.AntiClockwise ? (height, width) : (width, height);

    /// <summary>The raster turned; its size is <see cref="TurnedSize"/>.</summary>
    /// <exception cref="ArgumentException">The raster holds fewer than width × height pixels.</exception>
    public static T[] Turn<T>(ReadOnlySpan<T> pixels, int width, int height, VideoRotation rotation)
    {
        if (pixels.Length < width * height)
        {
            throw new ArgumentException($"A {width}×{height} raster needs {width * height} pixels.", nameof(pixels));
        }
        var turned = new T[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var at = rotation switch
                {
                    VideoRotation.Clockwise => x * height + (height - 1 - y),
                    VideoRotation.AntiClockwise => (width - 1 - x) * height + y,
                    VideoRotation.RotationUpSideDown => (height - 1 - y) * width + (width - 1 - x),
                    _ => y * width + x,
                };
                turned[at] = pixels[y * width + x];
            }
        }
        return turned;
    }
}
