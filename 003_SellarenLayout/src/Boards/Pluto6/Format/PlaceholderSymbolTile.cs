using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The picture a reel symbol with no artwork of its own is drawn with: a plain framed tile whose
/// colour comes from the symbol's name, so each named symbol keeps one colour everywhere.
/// </summary>
public static class PlaceholderSymbolTile
{
    public const int Width = 96, Height = 64;

    /// <summary>The tile for the symbol <paramref name="name"/>, as PNG bytes.</summary>
    public static byte[] Render(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The hue is read from the name's hash, case aside, so "Bell" and "BELL" share a tile.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim().ToUpperInvariant()));
        double hue = (hash[0] | hash[1] << 8) % 360;
        var fill = FromHsv(hue, 0.6, 0.8);
        var frame = FromHsv(hue, 0.8, 0.4);
        using var image = new Image<Rgba32>(Width, Height);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                image[x, y] = x < 3 || y < 3 || x >= Width - 3 || y >= Height - 3 ? frame : fill;
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        return png.ToArray();
    }

    private static Rgba32 FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        return new Rgba32((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
