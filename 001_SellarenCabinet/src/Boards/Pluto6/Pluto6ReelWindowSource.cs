/*
 * Supplies the cabinet's reel elements. Spinning reels get a window of symbol keys from View, and
 * static reels get a disc position from Disc. Picture later turns those keys into image bytes, but
 * it can resolve only keys that an earlier View call recorded in _keys or _stops. Each board's
 * catalogue is found by its fitted image hash in a reel-strip library loaded once from the first
 * shared folder holding the catalogue file. Custom bands get their own strip, and each band stop's
 * image is cut from the band artwork as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Format;
using LayoutBundle = Sellaren.Layout.LayoutBundle;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Cabinet.Boards.Pluto6
{
    /// <summary>
    /// Feeds the Pluto6 cabinet's reel elements from the reel strip catalogues of each board's fitted image.
    /// </summary>
    internal sealed class Pluto6ReelWindowSource : IReelWindowSource
    {
        /// <summary>
        /// File name looked for in each folder from SharedFolders.
        /// </summary>
        private const string CatalogueFile = "reel-strips.json";

        private readonly Pluto6CabinetEngine _engine;
        private readonly LayoutBundle _bundle;
        private readonly IReadOnlyDictionary<string, string> _theme;
        /// <summary>
        /// Only non-null catalogues are stored, so a board with no image or no library is looked up
        /// again on every call.
        /// </summary>
        private readonly Dictionary<int, ReelStripCatalog> _catalogues = [];
        /// <summary>
        /// Maps each symbol key View hands out to its strip, reel and symbol, so Picture can find
        /// the asset name.
        /// </summary>
        private readonly Dictionary<string, (ReelStripCatalog Catalogue, int Reel, string Symbol)> _keys =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Holds Picture results including null, so a missing image is not searched for a second
        /// time.
        /// </summary>
        private readonly Dictionary<string, byte[]?> _pictures = new(StringComparer.Ordinal);
        /// <summary>
        /// One entry per distinct board, reel, band start and image name, built on first use by
        /// BandCatalogue.
        /// </summary>
        private readonly Dictionary<(int Board, int Reel, int Band, string? Image), (ReelStripCatalog? Strip, byte[] Artwork, int Length, bool Reversed)?> _bands = [];
        /// <summary>
        /// Maps each band stop key made by View to its band and stop index, which Cut needs.
        /// </summary>
        private readonly Dictionary<string, ((ReelStripCatalog? Strip, byte[] Artwork, int Length, bool Reversed) Band, int Stop)> _stops =
            new(StringComparer.Ordinal);
        private ReelStripLibrary? _library;
        /// <summary>
        /// Needed because a null _library cannot tell "not searched" from "searched and not found".
        /// </summary>
        private bool _librarySearched;
        /// <summary>
        /// Built lazily on the first FromBundleSymbol call.
        /// </summary>
        private Dictionary<string, string>? _bundleSymbols;

        public Pluto6ReelWindowSource(Pluto6CabinetEngine engine, LayoutBundle bundle)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
            // Empty when the manifest has no Pluto6 section or that section has no reel theme.
            _theme = Pluto6BundleSection.Read(bundle.Manifest)?.ReelTheme ?? new Dictionary<string, string>();
            // Registers the bundle's carried program records with the shared default store, which
            // reaches beyond this instance.
            ProgramRecordStore.Default.UseLayoutRecords(Pluto6BoardSet.CarriedRecords(bundle));
        }

        /// <summary>Each symbol's image, keyed the way <see cref="View"/> names it.</summary>
        public byte[]? Picture(string key)
        {
            ArgumentNullException.ThrowIfNull(key);
            if (_pictures.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // Stays null for a key that View never produced.
            byte[]? picture = null;
            if (_stops.TryGetValue(key, out var stop))
            {
                picture = Cut(stop.Band, stop.Stop);
            }
            else if (_keys.TryGetValue(key, out var located))
            {
                var asset = located.Catalogue.GetSymbol(located.Reel, located.Symbol).Asset;
                // Tried in order: the theme entry for the key, then the theme entry for the asset
                // name, then bundle artwork with that file name, then a file in a shared folder.
                picture = FromBundlePath(_theme.GetValueOrDefault(key))
                          ?? FromBundlePath(_theme.GetValueOrDefault(asset))
                          ?? FromBundleSymbol(asset)
                          ?? FromSharedFolder(asset);
            }

            _pictures[key] = picture;
            return picture;
        }

        public ReelWindowView? View(ReelElement reel, CabinetFrame frame)
        {
            ArgumentNullException.ThrowIfNull(reel);
            ArgumentNullException.ThrowIfNull(frame);
            // Static reels are served by Disc instead.
            if (reel.Style == ReelStyle.Static)
            {
                return null;
            }

            var catalogue = CatalogueFor(reel.BoardIndex);
            if (catalogue is null)
            {
                return null;
            }

            // Keeps at least one cell when SymbolsInView is zero or negative.
            var size = Math.Max(1, reel.SymbolsInView);
            var band = BandCatalogue(reel, catalogue);
            // Uses the band strip when a custom band supplied one, and otherwise the board's
            // display catalogue.
            var strip = band?.Strip ?? catalogue;
            Pluto6ReelWindowPaint? drawn = null;
            // A live position is used only when the snapshot has state for this reel that fits the
            // catalogue; otherwise the parked paint below is used.
            if (frame.BoardState is Pluto6CabinetSnapshot board
                && Pluto6ReelWindow.Find(Pluto6ReelWindow.ReelsFor(board, reel.BoardIndex), reel.ReelIndex) is { } svcState
                && Pluto6ReelWindow.BandFits(catalogue, svcState))
            {
                var position = Pluto6ReelWindow.DrawnPosition(strip, svcState, svcState.Position, reel.Reversed);
                drawn = Pluto6ReelWindow.Paint(strip, svcState, position, size);
            }

            var painted = drawn ?? Pluto6ReelWindow.ParkedPaint(strip, reel.ReelIndex, size);
            if (painted is not { } paint)
            {
                return null;
            }

            var keys = new string[paint.Cells.Length];
            for (var i = 0; i < keys.Length; i++)
            {
                var symbol = paint.Cells[i];
                // Band cells are stop indexes. NumberStyles.None accepts only plain digits, so
                // signs and spaces fall through to the symbol-key path.
                if (!ReferenceEquals(strip, catalogue)
                    && int.TryParse(symbol, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                {
                    // For example, board 0, reel 2, band start 3, image "a.png" and stop 5 give "band|0|2|3|a.png|5".
                    var cell = FormattableString.Invariant($"band|{reel.BoardIndex}|{reel.ReelIndex}|{reel.BandStart}|{reel.BandImage}|{index}");
                    // band is non-null here because strip differs from catalogue only when band
                    // supplied a strip.
                    _stops[cell] = (band!.Value, index);
                    keys[i] = cell;
                    continue;
                }

                var key = strip.SymbolKey(reel.ReelIndex, symbol);
                _keys[key] = (strip, reel.ReelIndex, symbol);
                keys[i] = key;
            }

            // CellsFill marks the cells as cut band artwork rather than symbol images.
            return new ReelWindowView(keys, paint.Cells,
                Pluto6ReelWindow.StripOffsetCells(paint.ScrollFraction, size, reel.SymbolOffset))
            {
                CellsFill = !ReferenceEquals(strip, catalogue),
            };
        }

        public ReelDiscView? Disc(ReelElement reel, CabinetFrame frame)
        {
            ArgumentNullException.ThrowIfNull(reel);
            ArgumentNullException.ThrowIfNull(frame);
            // Only static reels are drawn as discs.
            if (reel.Style != ReelStyle.Static)
            {
                return null;
            }

            var catalogue = CatalogueFor(reel.BoardIndex);
            // Requires the reel to exist in the catalogue with at least one symbol.
            if (catalogue is null
                || !catalogue.TryGetReel(reel.ReelIndex, out var strip) || strip?.Symbols is not { Count: > 0 })
            {
                return null;
            }

            // Stays at slot 0 when there is no fitting live state.
            var slot = 0.0;
            if (frame.BoardState is Pluto6CabinetSnapshot board
                && Pluto6ReelWindow.Find(Pluto6ReelWindow.ReelsFor(board, reel.BoardIndex), reel.ReelIndex) is { } state
                && Pluto6ReelWindow.BandFits(catalogue, state))
            {
                var position = Pluto6ReelWindow.DrawnPosition(catalogue, state, state.Position, reel.Reversed);
                slot = Pluto6ReelWindow.DiscSymbol(catalogue, state, position);
            }

            return new ReelDiscView(slot, catalogue.GetReel(reel.ReelIndex).SymbolCount);
        }

        /// <summary>The strip one custom band of <paramref name="reel"/> draws from, with its artwork.</summary>
        private (ReelStripCatalog? Strip, byte[] Artwork, int Length, bool Reversed)? BandCatalogue(
            ReelElement reel,
            ReelStripCatalog display)
        {
            // Only custom artwork with a non-empty band image that exists among the bundle assets
            // gets a band.
            if (reel.Artwork != ReelArtwork.Custom || reel.BandImage is not { Length: > 0 } image
                || !_bundle.Assets.TryGetValue(image, out var artwork))
            {
                return null;
            }

            var identity = (reel.BoardIndex, reel.ReelIndex, reel.BandStart, BandImage: image);
            if (_bands.TryGetValue(identity, out var built))
            {
                return built;
            }

            var deck = _engine.BoardFitments.FirstOrDefault(fitment => fitment.Board == reel.BoardIndex);
            // An unfitted board gives an empty name.
            var name = deck?.ImageSha256 ?? string.Empty;
            var catalog = CabinetReelCatalog.ForImage(name);
            // With a catalog of 5 entries, reel 2 takes catalog[2], while reel 6 falls back to 16.
            var full = reel.ReelIndex < catalog.Count ? catalog[reel.ReelIndex] : 16;
            var declared = display.TryGetReel(reel.ReelIndex, out var strip) ? strip : null;

            // The declared reel's symbol count wins over the full count.
            var length = declared?.SymbolCount ?? full;
            var bandStrip = ReelStripCatalog.ForBand(display.Program, name, reel.ReelIndex, length,
                declared?.RestingStep, declared?.IndexOffset ?? 0, full, Math.Max(0, reel.BandStart));
            (ReelStripCatalog? Strip, byte[] Artwork, int Length, bool Reversed) result =
                (bandStrip, artwork, length, reel.Orientation == ReelOrientation.Horizontal);
            _bands[identity] = result;
            return result;
        }

        /// <summary>The image shown for a band stop, cut from the band's artwork.</summary>
        private static byte[]? Cut((ReelStripCatalog? Strip, byte[] Artwork, int Length, bool Reversed) band, int stop)
        {
            try
            {
                // The artwork is decoded on each call; Picture's cache keeps this to once per key.
                using var image = Image.Load<Rgba32>(band.Artwork);
                var (x, y, width, height) = ReelBandCut.StopRectangle(image.Width, image.Height, stop, band.Length, band.Reversed);
                using var cropped = image.Clone(context => context.Crop(new Rectangle(x, y, width, height)));
                using var png = new MemoryStream();
                cropped.SaveAsPng(png);
                return png.ToArray();
            }
            catch (Exception ex) when (ex is UnknownImageFormatException
                                       or InvalidImageContentException or ArgumentException or NotSupportedException)
            {
                return null;
            }
        }

        internal ReelStripCatalog? CatalogueFor(int board)
        {
            if (_catalogues.TryGetValue(board, out var cached))
            {
                return cached;
            }

            var image = _engine.BoardFitments.FirstOrDefault(fitment => fitment.Board == board)?.ImageSha256;
            // Returns null without caching when the board has no image hash or no library was
            // found.
            if (image is not { Length: > 0 } || Library() is not { } library)
            {
                return null;
            }

            var catalogue = library.ForDisplay(image);
            _catalogues[board] = catalogue;
            return catalogue;
        }

        private ReelStripLibrary? Library()
        {
            if (!_librarySearched)
            {
                _librarySearched = true;
                // The first folder containing the catalogue file wins, so the build output folder
                // is checked before the repository checkout.
                var folder = SharedFolders().FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, CatalogueFile)));
                // Any failure inside Load is not caught here, and because the search flag is
                // already set, the search is not retried.
                _library = folder is null ? null : ReelStripLibrary.Load(Path.Combine(folder, CatalogueFile));
            }

            return _library;
        }

        private static IEnumerable<string> SharedFolders()
        {
            yield return Path.Combine(AppContext.BaseDirectory, "Assets", "Reels");
            // When no repository root is found, only the build output folder is searched.
            var checkout = Pluto6Repository.Root();
            if (checkout is not null)
            {
                yield return Path.Combine(Pluto6Repository.Assets(checkout), "reels");
            }
        }

        /// <summary>
        /// An empty byte array counts as missing, so the next source in Picture's chain is tried.
        /// </summary>
        private byte[]? FromBundlePath(string? path) =>
            path is not null && _bundle.Assets.TryGetValue(path, out var bytes) && bytes.Length > 0 ? bytes : null;

        private byte[]? FromBundleSymbol(string asset)
        {
            // Symbol artwork entries are grouped by file name ignoring case, and the first entry
            // wins. For example, "a/cherry.png" and "b/Cherry.png" both map to "a/cherry.png".
            _bundleSymbols ??= _bundle.Assets.Keys
                .Where(Sellaren.Layout.Boards.Pluto6.Format.BundleEntries.IsSymbolArtworkName)
                .GroupBy(entry => Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            return _bundleSymbols.TryGetValue(asset, out var entry) ? FromBundlePath(entry) : null;
        }

        private byte[]? FromSharedFolder(string asset)
        {
            // The asset name is combined with each folder in order, and the first existing file is
            // read.
            var found = SharedFolders()
                .Select(folder => Path.Combine(folder, asset))
                .FirstOrDefault(File.Exists);
            return found is null ? null : File.ReadAllBytes(found);
        }
    }
}
