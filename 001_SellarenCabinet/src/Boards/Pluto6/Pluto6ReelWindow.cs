using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
///   Reads Pluto6 reel state off a cabinet snapshot for the REELS window, and
///   maps a continuous stop position onto the window's symbol cells.
/// </summary>
/// <remarks>
///   A cabinet snapshot describes the reels in steps. Each
///   <see cref="ReelSnapshot.Position"/> runs over the whole reel,
///   <c>SymbolCount * StepsPerSymbol</c> steps, so one step is a
///   1/<see cref="ReelSnapshot.StepsPerSymbol"/> slide of a symbol. The window
///   turns the position into painted cells and a scroll fraction.
/// </remarks>
public static class Pluto6ReelWindow
{
    /// <summary>The win line's line weight, in window pixels, when asked for none.</summary>
    public const double DefaultWinLineThickness = 3;

    /// <summary>The thinnest line weight the window draws, in window pixels.</summary>
    public const double MinimumWinLineThickness = 0.5;

    /// <summary>The heaviest line weight the window draws, in window pixels.</summary>
    public const double MaximumWinLineThickness = 60;

    /// <summary>
    ///   The reels to face for <paramref name="board"/> out of
    ///   <paramref name="snapshot"/> — that board's own reels when the snapshot
    ///   carries its card, the shared ones otherwise.
    /// </summary>
    public static IReadOnlyList<ReelSnapshot> ReelsFor(Pluto6CabinetSnapshot snapshot, int board)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The first card with a matching board wins, and any later duplicates are ignored. When no
        // card matches, including when Boards is empty, the shared reels are returned.
        foreach (BoardSnapshot card in snapshot.Boards)
        {
            if (card.Board == board)
            {
                return card.Reels;
            }
        }

        return snapshot.Reels;
    }

    /// <returns>
    ///   The named lamps for <paramref name="board"/> out of
    ///   <paramref name="snapshot"/> — that card's own lamps when the snapshot
    ///   carries its card, the shared ones otherwise.
    /// </returns>
    public static IReadOnlyDictionary<string, double> NamedLampsFor(
        Pluto6CabinetSnapshot snapshot,
        int board)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The card is matched the same way as in ReelsFor, so a board's lamps and reels always
        // come from the same source.
        foreach (BoardSnapshot card in snapshot.Boards)
        {
            if (card.Board == board)
            {
                return card.NamedLamps;
            }
        }

        return snapshot.NamedLamps;
    }

    /// <returns>
    ///   The reel numbered <paramref name="reelIndex"/> out of
    ///   <paramref name="reels"/>, or <c>null</c> when there is no such reel.
    /// </returns>
    public static ReelSnapshot? Find(IReadOnlyList<ReelSnapshot> reels, int reelIndex)
    {
        ArgumentNullException.ThrowIfNull(reels);

        // The first reel with the index wins. An empty list yields null.
        foreach (ReelSnapshot reel in reels)
        {
            if (reel.Index == reelIndex)
            {
                return reel;
            }
        }

        return null;
    }

    /// <returns>
    ///   <c>true</c> when <paramref name="catalog"/> holds a strip for the reel
    ///   whose symbol count matches the reel's own, or whose strip was entered
    ///   by hand.
    /// </returns>
    public static bool BandFits(ReelStripCatalog catalog, ReelSnapshot reel)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(reel);

        // A hand-entered strip passes whatever its count. WindowAt then maps it onto the cabinet's
        // count.
        return catalog.TryGetReel(reel.Index, out ReelStripDefinition? strip)
            && strip is not null
            && (strip.SymbolCount == reel.SymbolCount || strip.HandEntered);
    }

    /// <summary>
    ///   Where <paramref name="reel"/>'s fractional <paramref name="position"/>
    ///   falls in the strip of <paramref name="catalog"/>'s own reel, and how far
    ///   along it.
    /// </summary>
    /// <returns>
    ///   The paint window and its fractional scroll in one read.
    /// </returns>
    private static (ReelSymbolWindow Window, double Scroll) WindowAt(
        ReelStripCatalog catalog,
        ReelSnapshot reel,
        double position)
    {
        // A strip whose count differs from the cabinet's is mapped onto the
        // cabinet's own count.
        if (catalog.GetReel(reel.Index).SymbolCount != reel.SymbolCount)
        {
            // In this branch the unwrapped fractional position goes to the catalog as it is. The
            // scroll is taken from the window alone, with no step fraction added here.
            ReelSymbolWindow skashed = catalog.MapPositionOnto(
                reel.Index,
                position,
                reel.SymbolCount,
                reel.StepsPerSymbol,
                drawnPosition: 0);
            return (skashed, skashed.ScrollFraction);
        }

        // Both counts must be positive. A zero totalSteps makes the integer % below throw
        // DivideByZeroException. Example: 20 symbols of 4 steps gives 80 steps a turn.
        int totalSteps = reel.SymbolCount * reel.StepsPerSymbol;
        // Math.Floor rounds a negative position down, so -0.25 gives wholeSteps -1 and
        // stepFraction 0.75. A cast would truncate it to 0 with a negative fraction.
        int wholeSteps = (int)Math.Floor(position);
        double stepFraction = position - wholeSteps;

        // `position` is a continuous, unbounded step count, so the whole steps
        // are wrapped into one revolution of the reel.
        int wrappedSteps = ((wholeSteps % totalSteps) + totalSteps) % totalSteps;
        // C# % keeps the sign of the dividend, which is why totalSteps is added before the second
        // %. Example with 80 steps: -3 % 80 is -3, and (-3 + 80) % 80 is 77.
        ReelSymbolWindow window = catalog.MapPosition(
            reel.Index,
            wrappedSteps,
            reel.SymbolCount,
            reel.StepsPerSymbol,
            drawnPosition: 0);

        // The step fraction becomes a fraction of a symbol. Example: with 4 steps per symbol, half
        // a step adds 0.125 to the scroll.
        return (window, window.ScrollFraction + (stepFraction / reel.StepsPerSymbol));
    }

    /// <summary>
    ///   The cell texts and scroll fraction that paint
    ///   <paramref name="reel"/>'s current stop on the reel window.
    /// </summary>
    /// <param name="catalog">The strips every reel can face.</param>
    /// <param name="reel">The reel to position, read off a snapshot.</param>
    /// <param name="position">Where the reel's stop falls, in steps.</param>
    /// <param name="symbolsInView">
    ///   The readable-cell count, passed to <see cref="ReelWindowFit.CellCount"/>.
    /// </param>
    /// <returns>
    ///   The cells along the spin axis and the fractional scroll, in that order.
    /// </returns>
    public static Pluto6ReelWindowPaint Paint(
        ReelStripCatalog catalog,
        ReelSnapshot reel,
        double position,
        double symbolsInView)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(reel);

        (ReelSymbolWindow window, double scroll) = WindowAt(catalog, reel, position);
        int paintIndex = window.PaintIndex;

        // The cells are laid out around the payline cell.
        int viewCells = ReelWindowFit.CellCount(symbolsInView);
        // drawnCell is taken from the same symbolsInView as viewCells, so the payline cell always
        // lies among the painted cells as ReelWindowFit places it.
        int drawnCell = ReelWindowFit.PaylineCellIndex(symbolsInView);

        var cells = new string[viewCells];

        for (int cell = 0; cell < cells.Length; cell++)
        {
            // Each cell's offset is counted from the payline cell. With 3 cells and the payline at
            // 1, the offsets are -1, 0 and +1. The index passed on can fall below zero or past the
            // strip's end, and mapping it back onto the strip is left to SymbolNameAt.
            cells[cell] = catalog.SymbolNameAt(
                reel.Index,
                paintIndex + (cell - drawnCell));
        }

        return new Pluto6ReelWindowPaint(cells, scroll);
    }

    /// <summary>
    ///   Where <paramref name="reel"/>'s fractional <paramref name="position"/>
    ///   falls, read in the direction it is drawn.
    /// </summary>
    /// <param name="catalog">The strips every reel can face.</param>
    /// <param name="reel">The reel to position, read off a snapshot.</param>
    /// <param name="position">Where the reel's stop falls, in steps.</param>
    /// <param name="reversed">
    ///   <c>true</c> when the window paints this reel's symbols in mirrored
    ///   order; the position is then mirrored by the catalog.
    /// </param>
    public static double DrawnPosition(
        ReelStripCatalog catalog,
        ReelSnapshot reel,
        double position,
        bool reversed)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(reel);

        if (!reversed)
        {
            // An unreversed position is returned unwrapped, exactly as given.
            return position;
        }

        return catalog.ReversedPosition(
            reel.Index,
            position,
            reel.SymbolCount,
            reel.StepsPerSymbol);
    }

    /// <summary>
    ///   The symbol coordinate the payline shows, read off the same window
    ///   <see cref="WindowAt"/> gives <see cref="Paint"/>: its paint index less
    ///   its scroll.
    /// </summary>
    public static double DiscSymbol(
        ReelStripCatalog catalog,
        ReelSnapshot reel,
        double position)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(reel);

        (ReelSymbolWindow window, double scroll) = WindowAt(catalog, reel, position);
        // This is the same window and scroll that Paint uses, so the readout agrees with the drawn
        // reel. Example: paint index 5 with scroll 0.25 reads 4.75.
        return window.PaintIndex - scroll;
    }

    /// <summary>
    ///   The stationary window for a reel the snapshot does not report, faced
    ///   from the catalog with the reel parked on its definition's symbol 0.
    /// </summary>
    /// <param name="catalog">The catalog to read the strip from.</param>
    /// <param name="reelIndex">The reel to paint.</param>
    /// <param name="symbolsInView">The readable-cell count, as for <see cref="Paint"/>.</param>
    /// <returns>
    ///   That reel's definition's own cells at scroll zero, or <c>null</c> when
    ///   the catalog holds no symbols for it.
    /// </returns>
    public static Pluto6ReelWindowPaint? ParkedPaint(
        ReelStripCatalog catalog,
        int reelIndex,
        double symbolsInView)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // A reel the catalog lacks, or one with an empty strip, yields null, so the caller never
        // gets an empty paint.
        if (!catalog.TryGetReel(reelIndex, out ReelStripDefinition? definition)
            || definition is null
            || definition.Symbols.Count is 0)
        {
            return null;
        }

        var cells = new string[ReelWindowFit.CellCount(symbolsInView)];

        for (int cell = 0; cell < cells.Length; cell++)
        {
            // The strip repeats when the view holds more cells than the strip has symbols.
            // Example: 3 symbols over 5 cells gives symbols 0, 1, 2, 0, 1. Symbol 0 lands in cell
            // 0, not in the payline cell.
            cells[cell] = definition.Symbols[cell % definition.Symbols.Count];
        }

        return new Pluto6ReelWindowPaint(cells, 0d);
    }

    /// <summary>
    ///   The REELS window's readout of where a reel's stop falls — its step
    ///   position and its symbol count and steps per symbol.
    /// </summary>
    public static string StepReadout(ReelSnapshot reel)
    {
        ArgumentNullException.ThrowIfNull(reel);

        return $"step {reel.Position:D2} | {reel.SymbolCount} x {reel.StepsPerSymbol}";
    }

    /// <summary>
    ///   The REELS window's readout of the reel's homed flag.
    /// </summary>
    public static string HomedReadout(ReelSnapshot? reel) => reel is { Homed: true }
        ? "homed"
        : "not homed";

    /// <summary>
    ///   The win line's thickness, given a reading in window pixels or nothing.
    /// </summary>
    /// <param name="requested">
    ///   The requested weight; <c>null</c> or a value that is not finite reads
    ///   as <see cref="DefaultWinLineThickness"/>.
    /// </param>
    /// <returns>
    ///   <paramref name="requested"/> clamped to
    ///   [<see cref="MinimumWinLineThickness"/>,
    ///   <see cref="MaximumWinLineThickness"/>], or the default when there is
    ///   none.
    /// </returns>
    public static double WinLineThickness(double? requested)
    {
        // NaN and the infinities fall back to the default before clamping. Examples: 100 gives 60,
        // 0.1 gives 0.5, and null gives 3.
        double value = requested is { } reading && double.IsFinite(reading)
            ? reading
            : DefaultWinLineThickness;

        return Math.Clamp(value, MinimumWinLineThickness, MaximumWinLineThickness);
    }

    /// <summary>
    ///   The cell offset that draws a reel's strip: the scroll fraction less
    ///   the parked strip offset, plus the nudge.
    /// </summary>
    /// <param name="scrollFraction">
    ///   The scroll read off the position by <see cref="Paint"/>.
    /// </param>
    /// <param name="symbolsInView">
    ///   The readable-cell count, for the parked strip offset.
    /// </param>
    /// <param name="symbolOffset">The nudge, in cells.</param>
    public static double StripOffsetCells(
        double scrollFraction,
        double symbolsInView,
        double symbolOffset)
    {
        // The nudge is clamped to half a cell each way, so 0.8 counts as 0.5 and -2 counts as
        // -0.5.
        double strip = scrollFraction - ReelWindowFit.ParkedStripOffset(symbolsInView);

        // The nudge stays inside one cell of the slide it rides on.
        return strip + Math.Clamp(symbolOffset, -0.5, 0.5);
    }

    /// <summary>
    ///   The sign a settle's nudge takes toward the stop.
    /// </summary>
    /// <param name="reversed">
    ///   <c>true</c> when the window paints this reel's symbols in mirrored
    ///   order — see <see cref="DrawnPosition"/>.
    /// </param>
    public static double SettleSign(bool reversed) => reversed ? -1 : +1;

    /// <summary>
    ///   The height one cell of a window inside <paramref name="width"/> by
    ///   <paramref name="height"/> is drawn at when
    ///   <paramref name="symbolsInView"/> cells tile it.
    /// </summary>
    /// <remarks>
    ///   Two pixels of inset are taken off the fitted frame's height before it
    ///   is divided among the cells.
    /// </remarks>
    public static double CellHeight(double width, double height, double symbolsInView)
    {
        double cellHeight = ReelWindowFit.Frame(width, height, symbolsInView).Height;

        // A frame with no height gives 0 rather than a negative cell. Example: a 302-pixel frame
        // holding 3 cells gives 100 per cell.
        return cellHeight <= 0 ? 0 : (cellHeight - 2) / symbolsInView;
    }

    /// <summary>
    ///   <see cref="CellHeight(double,double,double)"/>, or for a horizontal
    ///   window the height of a frame fitted for the right-hand orientation,
    ///   less two pixels of inset.
    /// </summary>
    public static double CellHeight(
        double width,
        double height,
        double symbolsInView,
        bool horizontal)
    {
        if (!horizontal)
        {
            return CellHeight(width, height, symbolsInView);
        }

        double cellHeight = ReelWindowFit
            .Frame(width, height, symbolsInView, ReelOrientation.Right)
            .Height;

        // In a horizontal window the cells lie across the frame, so the whole height less the
        // inset is one cell. It is not divided by symbolsInView. Example: 42 gives 40.
        return cellHeight <= 0 ? 0 : cellHeight - 2;
    }
}
