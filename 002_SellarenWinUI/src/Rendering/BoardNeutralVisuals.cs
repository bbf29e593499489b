/*
 * Turns board layout elements into WinUI visuals and adds each visual's Update callback to the
 * caller's updaters list, so later CabinetFrame snapshots refresh it. Handles lists the element
 * kinds Build maps. Build and BuildBoardReel return null, and add nothing to updaters, when no
 * visual is made.
 */
using Microsoft.UI.Xaml;

using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
namespace Sellaren.WinUI.Rendering;

internal static class BoardNeutralVisuals
{
    public static bool Handles(LayoutElement element)
        => element is AlphaDisplayElement or LampSegmentDisplayElement or VideoScreenElement
            or MoneyReadoutElement or MeterElement or PrizeCardElement
            or DotMatrixDisplayElement or DotAlphaDisplayElement or DotGridDisplayElement;

    public static FrameworkElement? Build(
        LayoutElement element,
        EmulatorHost? host,
        List<Action<CabinetFrame>> updaters,
        Func<int, string, Microsoft.UI.Xaml.Media.Imaging.BitmapImage?>? symbolImage = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(updaters);

        // The alpha display arm with Segments set must come before the plain AlphaDisplayElement
        // arm, or it would never match. A video screen with no host, or whose host returns null,
        // gets an empty placeholder visual.
        IBoardVisual? visual = element switch
        {
            AlphaDisplayElement { Segments: not null } alpha => new SegmentAlphaDisplayVisual(alpha),
            AlphaDisplayElement alpha => new AlphaDisplayVisual(alpha),
            LampSegmentDisplayElement segments => new LampSegmentDisplayVisual(segments),
            VideoScreenElement screen => host?.CreateBoardVisual(screen) ?? new EmptyVideoScreenVisual(screen),
            MoneyReadoutElement readout => new MoneyReadoutVisual(readout),
            MeterElement meter => new MeterVisual(meter),
            PrizeCardElement prize => new PrizeCardVisual(prize, symbolImage ?? NoSymbolImage, host is null ? null : host.LivePrizeRows),
            DotMatrixDisplayElement matrix => new DotMatrixDisplayVisual(matrix),
            DotAlphaDisplayElement alpha => new DotAlphaDisplayVisual(alpha),
            DotGridDisplayElement grid => new DotGridDisplayVisual(grid),
            _ => null
        };
        // Only the discard arm gives null here, so only element kinds that Handles rejects reach
        // this return.
        if (visual is null)
            return null;
        updaters.Add(visual.Update);
        return visual.Visual;
    }

    public static FrameworkElement? BuildBoardReel(
        ReelElement reel,
        EmulatorHost? host,
        List<Action<CabinetFrame>> updaters,
        LayoutManifest? layout = null)
    {
        ArgumentNullException.ThrowIfNull(reel);
        ArgumentNullException.ThrowIfNull(updaters);
        // Reels have no fallback visual, so without a host, or when the host makes none, the reel
        // is left out.
        var visual = host?.CreateBoardVisual(reel, layout);
        if (visual is null)
            return null;
        updaters.Add(visual.Update);
        return visual.Visual;
    }

    /// <summary>
    /// Used when Build is given no symbol lookup. It finds no image for any symbol.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? NoSymbolImage(int reelIndex, string symbolName) => null;
}
