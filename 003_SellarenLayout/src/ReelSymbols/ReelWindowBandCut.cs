using Sellaren.Core.Reels;

namespace Sellaren.Layout.ReelSymbols;

/// <summary>
/// Cuts a band picture into one symbol per stop and points the reel's windows at the cut
/// sprites, so the program draws the picture's own artwork instead of the screen's symbols.
/// The cut is <see cref="ReelBandStops.Cut"/>'s, so the n-th drawn stop is the picture's
/// (<see cref="ReelBandStops.ShownStopAtIndex"/>) and the window may sit on any stop under its
/// mask.
/// </summary>
public static class ReelWindowBandCut
{
    /// <summary>
    /// Cuts the band picture, names the cut sprites, and rewrites every window of the reel to
    /// draw them.
    /// </summary>
    /// <param name="windows">The reel follower's windows.</param>
    /// <param name="bands">The machine's loaded band tables.</param>
    /// <param name="reel">The reel whose band the overlay is.</param>
    /// <param name="layoutTheme">The layout's symbol mappings.</param>
    /// <param name="request">The picture's cut, and the cut-or-add-asset callback.</param>
    /// <returns>The rewritten windows, and the number of symbols given cut art.</returns>
    public static (IReadOnlyList<ReelElement> Windows, int FittedSymbols) Cut(
        IReadOnlyList<ReelElement> windows,
        ReelBands bands,
        int reel,
        IReadOnlyDictionary<int, string> layoutTheme,
        ReelBandCutRequest request)
    {
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(bands);
        ArgumentNullException.ThrowIfNull(layoutTheme);
        ArgumentNullException.ThrowIfNull(request);
        // Both checks run before the picture is cut, so a refused request adds no assets.
        if (bands.IsPlaceholder)
        {
            throw new InvalidOperationException(
                "This machine's reel band is not known, so there are no symbols to fit pictures to. The band picture draws the reel whole.");
        }

        if (request.Mode != ReelBandCutMode.FitToSymbols)
        {
            throw new InvalidOperationException(
                "This machine's band comes from its program, so its stops cannot be made symbols of their own.");
        }

        var length = bands.SymbolsPerReel;
        var stops = ReelBandStops.Cut(request.Picture, length, request.Horizontal)
            ?? throw new InvalidOperationException("The band picture could not be read, so it was not cut.");
        var assetBySymbol = new Dictionary<int, string>();
        var assetByStop = new Dictionary<int, string>();
        // A symbol shown at several stops takes its art from the first stop reached in band order;
        // its later stops are skipped.
        var seen = new HashSet<int>();
        for (var index = 0; index < length; index++)
        {
            var symbol = (int)bands.SymbolAt(reel, index);
            if (!seen.Add(symbol))
            {
                continue;
            }

            // A symbol the profile or a placement already draws needs no cut art of its own -
            // unless the screen asked to overwrite a picture it already carried.
            var drawn = layoutTheme.ContainsKey(symbol)
                || windows.Any(window => window.SymbolTheme?.ContainsKey(symbol) == true);
            if (drawn && !request.ReplaceFitted)
            {
                continue;
            }

            // The band start turns the index into the picture's own stop, so a picture that does
            // not begin at stop 0 still lines up.
            var stop = ReelBandStops.ShownStopAtIndex(index, request.BandStart, length);
            // Each stop's picture is added at most once, so symbols that resolve to the same stop
            // share one asset.
            if (!assetByStop.TryGetValue(stop, out var assetKey))
            {
                assetKey = request.AddAsset(
                    stops[stop],
                    string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"{request.NameStem}-stop{stop + 1}.png"));
                assetByStop[stop] = assetKey;
            }

            assetBySymbol[symbol] = assetKey;
        }

        // With nothing fitted, the input list itself comes back and no window loses its labels or
        // artwork mode.
        if (assetBySymbol.Count == 0)
        {
            return (windows, 0);
        }

        var rewritten = new List<ReelElement>(windows.Count);
        foreach (var window in windows)
        {
            // A window without a theme of its own starts from an empty one.
            var theme = window.SymbolTheme is null
                ? new Dictionary<int, string>()
                : new Dictionary<int, string>(window.SymbolTheme);
            // Cut art replaces any entry the window already had for that symbol; entries for other
            // symbols stay.
            foreach (var (symbol, asset) in assetBySymbol)
            {
                theme[symbol] = asset;
            }

            // Every window is switched to symbol artwork, so all of the reel's windows draw the
            // cut sprites alike.
            rewritten.Add(window with
            {
                SymbolTheme = theme,
                Artwork = ReelArtwork.Symbols,
                ShowPositionLabels = false,
            });
        }

        return (rewritten, assetBySymbol.Count);
    }
}
