using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.UI.Xaml.Media.Imaging;
using System;

namespace Sellaren.WinUI;

/// <summary>Text tiles standing in for a symbol image that is not on hand. Written once per
/// symbol; WinUI then reads a real BMP rather than rendering text on every paint.</summary>
internal static class PlaceholderTiles
{
    /// <summary>
    /// Failures are cached as null too, so a name whose tile could not be written is not tried
    /// again while the process runs.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Cache = new(StringComparer.Ordinal);

    /// <summary>The tile for a symbol, or null when it cannot be written.</summary>
    public static BitmapImage? For(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        BitmapImage? tile = null;
        try
        {
            var bytes = Sellaren.Layout.Boards.Pluto6.Format.PlaceholderSymbolTile.Render(name);
            var folder = Path.Combine(SellarenStorage.DataDirectory, "symbol-tiles");
            Directory.CreateDirectory(folder);
            // Files are named by the first 8 bytes of the tile's SHA-256 (16 hex characters).
            // Names that render identical tiles share one file.
            var digest = Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
            var path = Path.Combine(folder, digest + ".bmp");
            // A missing file is written, and so is one whose length differs from the rendered
            // bytes, such as a partly written tile.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                File.WriteAllBytes(path, bytes);
            tile = new BitmapImage(new Uri(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            tile = null;
        }
        Cache[name] = tile;
        return tile;
    }
}
