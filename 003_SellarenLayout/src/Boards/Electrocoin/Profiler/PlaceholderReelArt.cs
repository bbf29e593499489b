using Sellaren.Core.Reels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>
/// Reel art for a game with none yet: one plain tile a symbol, each its own colour, framed, the
/// paying symbols brighter the higher they rank. Written against ImageSharp, so it sits in the
/// Layout project under the profiler's namespace.
/// </summary>
public static class PlaceholderReelArt
{
    public const int Width = 96, Height = 64;

    /// <summary>
    /// A tile for every symbol the plan names or the bands carry, and the reel theme that maps
    /// each symbol's number to its tile.
    /// </summary>
    public static (IReadOnlyDictionary<string, byte[]> Images, IReadOnlyDictionary<int, string> ImagesByPosition)
        Generate(SymbolPlan symbols, ReelBands bands)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(bands);
        var onBands = Enumerable.Range(0, bands.ReelCount)
            .SelectMany(reel => Enumerable.Range(0, bands.SymbolsPerReel).Select(stop => bands.SymbolAt(reel, stop)));
        int top = Math.Max(1, symbols.DefinedSymbols.Select(symbols.Rank).DefaultIfEmpty(0).Max());
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var theme = new Dictionary<int, string>();
        foreach (var symbol in symbols.DefinedSymbols.Concat(onBands).Distinct().OrderBy(s => (int)s))
        {
            var name = $"placeholder-symbol-{(int)symbol}.png";
            images[name] = Tile((int)symbol, symbols.Rank(symbol), top);
            theme[(int)symbol] = name;
        }
        return (images, theme);
    }

    private static byte[] Tile(int code, int rank, int topRank)
    {
        // The hue steps round the wheel by the golden angle, so neighbouring codes differ.
        double hue = code * 137.508 % 360;
        double value = 0.45 + 0.5 * Math.Clamp(rank, 0, topRank) / topRank;
        return FramedTile(FromHsv(hue, 0.65, value), FromHsv(hue, 0.8, value * 0.5));
    }

    /// <summary>A tile of <paramref name="fill"/> inside a three-pixel <paramref name="frame"/>, as PNG bytes.</summary>
    internal static byte[] FramedTile(Rgba32 fill, Rgba32 frame)
    {
        using var image = new Image<Rgba32>(Width, Height);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                image[x, y] = x < 3 || y < 3 || x >= Width - 3 || y >= Height - 3 ? frame : fill;
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        return png.ToArray();
    }

    internal static Rgba32 FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        return new Rgba32((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
