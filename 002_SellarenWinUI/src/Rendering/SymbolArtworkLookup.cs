using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.UI.Xaml.Media.Imaging;

using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using ReelSymbols = Sellaren.Layout.ReelSymbols;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Finds the artwork file for a symbol on a reel through the board's reel symbol catalogue, and loads it as a bitmap.
/// </summary>
/// <remarks>The built artwork is cached, since painting a reel's cells reads these back repeatedly rather than once.</remarks>
internal sealed class SymbolArtworkLookup
{
    private readonly LayoutDocument _document;
    private readonly Func<ReelSymbols.ReelSymbolState> _state;

    /// <summary>
    /// Keyed by relative path, ignoring case, so symbols that share a file share one bitmap. Misses
    /// are stored as null.
    /// </summary>
    private readonly Dictionary<String, BitmapImage> _copies = new(StringComparer.OrdinalIgnoreCase);

    /// <remarks>Images are decoded at this width rather than at the file's full resolution.</remarks>
    private const Int32 DecodeWidth = 136;

    public SymbolArtworkLookup(LayoutDocument document, Func<ReelSymbols.ReelSymbolState> state)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    public BitmapImage? Image(Int32 reelIndex, String symbolName)
    {
        // State is read on every call, but the cache is keyed only by path, not by board.
        ReelSymbols.ReelSymbolState state = _state();
        ReelSymbols.IReelSymbolCatalogue? symbols = BoardSets.ReelSymbols(state.Manifest.Board);
        if (symbols is null)
        {
            // A board with no catalogue is not cached and is looked up again on each call.
            return null;
        }

        String? relativePath = symbols.ArtworkPath(state, _document.Assets.Keys, reelIndex, symbolName);
        if (relativePath is null)
        {
            return null;
        }

        if (!this._copies.TryGetValue(relativePath, out BitmapImage? copy))
        {
            // Catalogue paths use forward slashes.
            String path = Path.Combine(_document.WorkingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // A listed asset whose file is missing counts as no artwork; the miss is cached too
            copy = _document.Assets.ContainsKey(relativePath) && File.Exists(path)
                 ? new BitmapImage { DecodePixelWidth = DecodeWidth, UriSource = new Uri(path) }
                 : null;
            // A file that appears after its first miss stays missing for this instance's lifetime.
            this._copies[relativePath] = copy!;
        }

        return copy;
    }
}
