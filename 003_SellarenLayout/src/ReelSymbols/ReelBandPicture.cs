using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout.ReelSymbols;

/// <summary>Cutting one reel's band into its stops.</summary>
internal static class ReelBandPicture
{
    /// <summary>Stop <paramref name="stop"/> of the <paramref name="stops"/> the band is cut into: <c>top = stop * height / stops</c>,
    /// <c>bottom = (stop + 1) * height / stops</c>, the width taken whole. Consecutive stops share a boundary, so the symbols tile the band.</summary>
    internal static Image<Rgba32> Crop(Image<Rgba32> band, int stop, int stops)
    {
        var top = stop * band.Height / stops;
        // Height 100 in 3 stops gives tops 0, 33, 66 and bottoms 33, 66, 100, so the last stop is
        // 34 rows tall.
        var bottom = (stop + 1) * band.Height / stops;
        return band.Clone(context => context.Crop(new Rectangle(0, top, band.Width, bottom - top)));
    }
}
