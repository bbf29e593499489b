/*
 * Finds the bitmap to draw for each reel symbol on Pluto 6's layout canvas and builds per-stop
 * pictures for reels drawn from one band image. PictureFor tries the theme entry for the
 * reel-and-symbol key, the theme entry for the symbol's asset, a bundle entry with a matching file
 * name, the shared reels folders and finally a placeholder tile, then caches the outcome, null
 * included, in Pluto6ReelPictureCache. CatalogueFor maps a board to its display catalogue through
 * its image digest and the shared reel-strip library, and BandFor pairs a band catalogue with the
 * cuts from Pluto6BandStops.
 */
namespace Sellaren.WinUI;

using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Layout;
using Windows.Storage.Streams;

/// <summary>The reel artwork for Pluto 6's layout canvas. A symbol's picture comes from the theme
/// (keyed by reel and symbol, then by the symbol's asset name), from the bundle's own symbol
/// artwork, from the shared Assets\Reels folder, and finally from a placeholder tile.</summary>
internal sealed class Pluto6ReelArtwork
{
    private const string ReelsFolder = "Reels";

    /// <summary>
    /// Loaded on first use from the first reel-strips.json in the shared folders; when none exists
    /// Lazy caches the FileNotFoundException and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<ReelStripLibrary> Library = new(LoadLibrary);

    private readonly Pluto6ReelPictureCache<BitmapImage> _pictures;
    private readonly LayoutBundle? _bundle;
    private readonly Func<int, string> _imageDigestFor;
    private readonly Dictionary<int, ReelStripCatalog> _catalogues = [];
    private Dictionary<string, string>? _bundleSymbols;

    public Pluto6ReelArtwork(LayoutBundle? bundle, IReadOnlyDictionary<string, string> reelTheme,
        Func<int, string> imageDigestFor)
    {
        ArgumentNullException.ThrowIfNull(imageDigestFor);
        _bundle = bundle;
        _pictures = new Pluto6ReelPictureCache<BitmapImage>(reelTheme);
        _imageDigestFor = imageDigestFor;
    }

    public IReadOnlyList<string> UseTheme(IReadOnlyDictionary<string, string> reelTheme)
        => _pictures.UseTheme(reelTheme);

    /// <summary>The display catalogue for a board, read once per board.</summary>
    public ReelStripCatalog? CatalogueFor(int board)
    {
        if (_catalogues.TryGetValue(board, out var cached)) return cached;
        var digest = _imageDigestFor(board);
        // An empty digest returns null without caching, so the board's digest is asked for again
        // on the next call.
        if (string.IsNullOrEmpty(digest)) return null;
        var catalogue = Library.Value.ForDisplay(digest);
        _catalogues[board] = catalogue;
        return catalogue;
    }

    public void ForgetCatalogues() => _catalogues.Clear();

    /// <summary>The symbol's artwork on one reel, cached per reel and symbol.</summary>
    public BitmapImage? PictureFor(ReelStripCatalog catalogue, int reelIndex, string symbolName)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        var key = catalogue.SymbolKey(reelIndex, symbolName);
        // A cached null is still a hit, so a symbol with no picture is not searched again until
        // UseTheme discards its entry.
        if (_pictures.TryGet(key, out var existing)) return existing;
        var symbol = catalogue.GetSymbol(reelIndex, symbolName);
        var picture = FromBundlePath(_pictures.Theme.GetValueOrDefault(key))
            ?? FromBundlePath(_pictures.Theme.GetValueOrDefault(symbol.Asset))
            ?? FromBundleSymbol(symbol.Asset)
            ?? FromSharedFolder(symbol.Asset)
            ?? PlaceholderTiles.For(symbolName);
        // Stored with the symbol's asset name so a theme change to either the key or the asset
        // evicts this entry.
        _pictures.Put(key, symbol.Asset, picture);
        return picture;
    }

    /// <summary>The reel's band image cut into one picture per stop, with a band catalogue for
    /// the reel. Null when the reel has no band artwork or the band cannot be cut.</summary>
    public async Task<(ReelStripCatalog Catalogue, BitmapImage?[] Stops)?> BandFor(ReelElement element, ReelStripCatalog display)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(display);
        if (element.Artwork != ReelArtwork.Band) return null;
        var artwork = element.BandImage;
        if (artwork == null || artwork.Length == 0
            || _bundle == null || !_bundle.Assets.TryGetValue(artwork, out var bytes))
            return null;
        var digest = _imageDigestFor(element.BoardIndex) ?? string.Empty;
        var sizes = CabinetReelCatalog.ForImage(digest);
        // Window size per reel from the cabinet catalogue; reels beyond its list default to 16.
        var windowSize = element.ReelIndex < sizes.Count ? sizes[element.ReelIndex] : 16;
        display.TryGetReel(element.ReelIndex, out var reel);
        // The display reel's symbol count sets the stop count, otherwise the window size does:
        // with sizes [20, 20, 16] and no display reel 2, reel 2 gets 16 stops.
        var stops = reel?.SymbolCount ?? windowSize;
        // A negative band start is clamped to 0.
        var catalogue = ReelStripCatalog.ForBand(display.Program, digest, element.ReelIndex,
            stops, reel?.RestingStep, reel?.IndexOffset ?? 0, windowSize, Math.Max(0, element.BandStart));
        var cut = await Pluto6BandStops.Cut(bytes, stops, element.Orientation == ReelOrientation.Horizontal);
        return cut is null ? null : (catalogue, cut);
    }

    /// <summary>A bundle asset's picture. Null when the asset is absent.</summary>
    public BitmapImage? AssetPicture(string? path)
        => FromBundlePath(path);

    private BitmapImage? FromBundlePath(string? path)
    {
        if (path != null && _bundle != null && _bundle.Assets.TryGetValue(path, out var bytes)) return Decode(bytes);
        return null;
    }

    private BitmapImage? FromBundleSymbol(string asset)
    {
        if (_bundle == null) return null;
        // Built once from the bundle's symbol-artwork entries, keyed by file name ignoring case;
        // when two entries share a file name the first one enumerated wins.
        _bundleSymbols ??= _bundle.Assets.Keys
            .Where(Sellaren.Layout.Boards.Pluto6.Format.BundleEntries.IsSymbolArtworkName)
            .GroupBy(entry => Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return _bundleSymbols.TryGetValue(asset, out var match) ? FromBundlePath(match) : null;
    }

    private BitmapImage? FromSharedFolder(string asset)
    {
        // The first existing file wins, so the app's Assets\Reels folder takes precedence over the
        // repository's reels folder.
        var path = SharedFolders().Select(folder => Path.Combine(folder, asset)).FirstOrDefault(File.Exists);
        return path is null ? null : new BitmapImage(new Uri(path));
    }

    private static IEnumerable<string> SharedFolders()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", ReelsFolder);
        var repo = Pluto6Repository.Root();
        // The repository folder is offered only when Pluto6Repository.Root finds one.
        if (repo != null) yield return Path.Combine(Pluto6Repository.Assets(repo), "reels");
    }

    private static ReelStripLibrary LoadLibrary()
    {
        var json = SharedFolders().Select(folder => Path.Combine(folder, "reel-strips.json")).FirstOrDefault(File.Exists);
        return json is not null
            ? ReelStripLibrary.Load(json)
            : throw new FileNotFoundException("The Pluto 6 reel-strip catalogue (reel-strips.json) is not beside the app or in the repository.");
    }

    private static BitmapImage? Decode(byte[] bytes)
    {
        if (bytes.Length == 0) return null;
        try
        {
            // Copies the bytes into an in-memory WinRT stream and rewinds it so SetSource reads
            // from the first byte.
            var stream = new InMemoryRandomAccessStream();
            var writer = stream.AsStreamForWrite();
            writer.Write(bytes, 0, bytes.Length);
            writer.Flush();
            stream.Seek(0);
            var image = new BitmapImage();
            image.SetSource(stream);
            return image;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
