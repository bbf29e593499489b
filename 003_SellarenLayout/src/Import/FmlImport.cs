using System.IO.Compression;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Import;

/// <summary>
/// One imported Ultimate Fruit Machine (<c>.fml</c>) scene — the data layer every theme file reads from:
/// the manifest bits (name/credit/canvas/colours/reel theme), the readable GUI components as editor
/// <see cref="LayoutElement"/>s, the embedded config/slot images as assets, and a per-scene
/// <see cref="FmlImportReport"/> of everything skipped.
/// </summary>
public sealed record FmlImport(
    string Name,
    string Credit,
    double CanvasWidth,
    double CanvasHeight,
    string BackgroundColour,
    IReadOnlyList<LayoutElement> Elements,
    IReadOnlyDictionary<int, string> ReelTheme,
    Dictionary<string, byte[]> Assets,
    FmlImportReport Report)
{
    /// <summary>Switch numbers this scene has closed (reel-stop, nudge, arrow, take-win/coin switches) —
    /// the keys <see cref="FmlSwitchLabels"/> maps to machine operations. Empty for an <c>fml1</c>
    /// (condition-editor) scene, which carries behaviour only.</summary>
    public IReadOnlyList<int> ClosedSwitches { get; init; } = [];

    /// <summary>Reel stop switch → internal symbol step (fire paylines at those positions on the strip
    /// derived by <see cref="FmlReelStrip"/>) — built from the reel reference blocks
    /// and the stop-switch creators.</summary>
    public IReadOnlyDictionary<int, int> ReelSteps { get; init; } = new Dictionary<int, int>();

    /// <summary>The game-button <see cref="ButtonElement.Id"/>s that are PLAYER INPUT — ones wired to the
    /// start/spin/nudge reel-stop switches (the Start button, the entry-to-a-reel-stop nudge doors). Others
    /// are the machine's own HUD buttons (gamble choice, collect) the engine drives itself. Empty when the
    /// scene has no recognizable stop wiring.</summary>
    public IReadOnlySet<string> StartButtons { get; init; } = new HashSet<string>();

    /// <summary>Coin denominations the behaviour rewires as credit-fed (Low connector coin layouts feeding
    /// their paired High ones). Unset by default; <see cref="ApplyTo"/> hands these to
    /// <see cref="StandardCoinKeys.Settle"/>.</summary>
    public IReadOnlyList<CoinDenomination> TakenCoins { get; init; }

    /// <summary>Every recognised component, with the parsed spec a later pass reconstructs its behaviour
    /// from — Conditions, (Un)Lockables, the Conditional Display Unlock, Payline trios, coin/pound/tilt/
    /// reset, the attendant call, entry fee. Empty for an <c>fml1</c> (condition-editor) scene.</summary>
    public IReadOnlyList<FmlComponent> Components { get; set; } = [];

    /// <summary>Short summary of an <c>.fms</c> sidecar found beside the import (correlated Animation rank
    /// histograms, misc params) — <c>null</c> when there was none.</summary>
    public string? SidecarSummary { get; init; }

    /// <summary>Overlays this import onto a target manifest: canvas, background, reel theme,
    /// and the decoded elements. Elements are REPLACED (the import is the scene recipe), so
    /// <paramref name="extra"/> — re-derived demo state/bonus behaviour — is appended after. The canvas
    /// height only grows to <paramref name="canvasHeight"/> when that is taller (never shrinks).</summary>
    public LayoutManifest ApplyTo(LayoutManifest manifest, IEnumerable<LayoutElement> extra,
                                  double? canvasHeight = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(extra);
        // Copy so the record's own Elements list is never mutated. Imported elements come first
        // and extra after, and they keep that order through settling.
        var elements = new List<LayoutElement>(Elements);
        elements.AddRange(extra);
        // TakenCoins has no initializer, so it is null unless set at construction, and it is
        // passed through unchanged.
        var settled = StandardCoinKeys.Settle(elements.ToArray(), TakenCoins);
        // This works on the coin-settled array. With no start buttons it passes a null selector
        // rather than one that matches nothing, and the selector also rejects buttons with a null
        // Id.
        settled = StandardStartKey.Settle(settled, StartButtons.Count == 0 ? null : b => b.Id is not null && StartButtons.Contains(b.Id));
        // The with expression builds a new manifest and leaves the argument untouched. Height
        // takes the larger value: an own height of 600 with 800 gives 800, and with null gives
        // 600.
        return manifest with
        {
            CanvasWidth = CanvasWidth,
            CanvasHeight = Math.Max(CanvasHeight, canvasHeight ?? 0),
            BackgroundColour = BackgroundColour,
            ReelTheme = ReelTheme,
            Elements = settled,
            FitsCanvas = true,
        };
    }
}
