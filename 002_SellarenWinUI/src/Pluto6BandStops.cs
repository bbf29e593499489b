/*
 * Cuts a reel band image into one PNG per stop, stores each under the data folder and returns
 * bitmaps that load those files. Cut keys a task cache by a hash of the image, the stop count and
 * the orientation, so repeated calls share one cut. CutAsync reads the image size, takes each
 * stop's rectangle from ReelBandCut and crops it with BitmapCrop.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.WinUI.Rendering;
using Windows.Graphics.Imaging;

namespace Sellaren.WinUI;

/// <summary>A reel band image cut into one picture per stop. Each cut is made once per band,
/// stop count and orientation, and its pictures are written to the data folder.</summary>
internal static class Pluto6BandStops
{
    /// <summary>
    /// Caching the task rather than its result lets a caller arriving mid-cut await the same work;
    /// a null result stays cached as well.
    /// </summary>
    private static readonly Dictionary<string, Task<BitmapImage[]?>> Cuts = new(StringComparer.Ordinal);

    /// <summary>The band's stop pictures, or null when the band cannot be cut.</summary>
    public static Task<BitmapImage[]?> Cut(byte[] bytes, int stops, bool horizontal)
    {
        // Twelve hash bytes give 24 hex characters, so an eight-stop vertical band is keyed "<24
        // hex>:8:v".
        var key = $"{Convert.ToHexString(SHA256.HashData(bytes), 0, 12)}:{stops}:{(horizontal ? 'h' : 'v')}";
        if (!Cuts.TryGetValue(key, out var cut))
        {
            cut = CutAsync(bytes, stops, horizontal);
            Cuts[key] = cut;
        }
        return cut;
    }

    private static async Task<BitmapImage[]?> CutAsync(byte[] bytes, int stops, bool horizontal)
    {
        try
        {
            // Zero or negative stops, or unreadable image dimensions, give null before anything is
            // written.
            if (stops <= 0 || ImageDimensions.Read(bytes) is not { } size) return null;
            var folder = Path.Combine(SellarenStorage.DataDirectory, "band-stops");
            Directory.CreateDirectory(folder);
            var images = new BitmapImage[stops];
            for (var stop = 0; stop < stops; stop++)
            {
                var (x, y, width, height) = ReelBandCut.StopRectangle(size.Item1, size.Item2, stop, stops, horizontal);
                var png = await BitmapCrop.CropToPngAsync(bytes,
                    new BitmapBounds { X = (uint)x, Y = (uint)y, Width = (uint)width, Height = (uint)height });
                // Named by an 8-byte content hash, so identical crops share one file, which is
                // rewritten only when missing or of a different length.
                var path = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(png), 0, 8).ToLowerInvariant() + ".png");
                if (!File.Exists(path) || new FileInfo(path).Length != png.Length)
                    await File.WriteAllBytesAsync(path, png);
                images[stop] = new BitmapImage(new Uri(path));
            }
            return images;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or COMException)
        {
            return null;
        }
    }
}
