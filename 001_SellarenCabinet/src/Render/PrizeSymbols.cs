using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The prize card's symbol paintings, taken from the bundle's own artwork through the
/// board's reel-symbol catalogue and cached per reel and name; a symbol without a
/// catalogue stays null.
/// </summary>
internal sealed class PrizeSymbols
{
    private readonly RenderContext _context;
    /// <summary>
    /// Misses are stored as null too, so a symbol without artwork is looked up only once.
    /// </summary>
    private readonly Dictionary<(int ReelIndex, string Name), Image<Rgba32>?> _cache = new();

    public PrizeSymbols(RenderContext context) => _context = context;

    /// <summary>A named board symbol painting for a card cell.</summary>
    public Image<Rgba32>? Picture(int reelIndex, string name)
    {
        if (_cache.TryGetValue((reelIndex, name), out var cached)) return cached;

        Image<Rgba32>? result = null;
        // Without a catalogue the result stays null and is still cached.
        var catalogue = BoardSets.ReelSymbols(_context.Manifest.Board);
        if (catalogue is not null)
        {
            var symbols = new ReelSymbolState(_context.Manifest, _context.ProfileJson, BundlePath: null);
            string path = catalogue.ArtworkPath(symbols, _context.Assets.Paths, reelIndex, name);
            result = _context.Assets.Picture(path);
        }

        // Cached whether or not a picture was found.
        _cache[(reelIndex, name)] = result;
        return result;
    }
}
