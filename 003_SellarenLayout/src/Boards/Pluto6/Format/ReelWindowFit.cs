using System;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The geometry of a reel window fitted into a cell.
/// </summary>
public static class ReelWindowFit
{
    /// <summary>
    /// A symbol's width over its height.
    /// </summary>
    public const double SymbolAspect = 1.0 / 0.7;

    /// <summary>
    /// The frame's share of the window along each axis, in pixels.
    /// </summary>
    public const double FrameBorder = 2;

    /// <summary>
    /// [width, height] of a reel cut to a cell. The fit box is the window's outside edge.
    /// </summary>
    public static (double Width, double Height) Frame(double boxWidth, double boxHeight, double visibleRows)
    {
        // Zero or negative rows always throw, even for an empty box.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(visibleRows);

        if (boxWidth <= 0 || boxHeight <= 0)
        {
            return (0, 0);
        }

        // Symbol height in whole pixels: the smaller of the per-row share of the height and the
        // height a full-width symbol allows. Box 100x200 with 3 rows: min(66, 68.6) gives 66. The
        // frame is then 96x200.
        double cell = Math.Floor(Math.Min((boxHeight - FrameBorder) / visibleRows,
            (boxWidth - FrameBorder) / SymbolAspect));
        // Anything under one pixel fits nothing rather than drawing a sliver.
        if (cell < 1)
        {
            return (0, 0);
        }

        return (Math.Floor(cell * SymbolAspect) + FrameBorder, (cell * visibleRows) + FrameBorder);
    }

    /// <summary>
    /// [width, height] of a reel cut to a cell, in the given orientation.
    /// </summary>
    public static (double Width, double Height) Frame(
        double boxWidth,
        double boxHeight,
        double visibleRows,
        ReelOrientation orientation)
    {
        // Vertical reels use the three-argument overload, which has its own argument checks.
        if (orientation == ReelOrientation.Vertical)
        {
            return Frame(boxWidth, boxHeight, visibleRows);
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(visibleRows);

        if (boxWidth <= 0 || boxHeight <= 0)
        {
            return (0, 0);
        }

        // Box 300x80 with 3 rows: min(78, 69.5) gives a symbol height of 69. Each symbol is
        // floored to 98 pixels wide before multiplying, so the frame is 296x71.
        double symbol = HorizontalCellHeight(boxWidth, boxHeight, visibleRows);
        if (symbol < 1)
        {
            return (0, 0);
        }

        return (Math.Floor(symbol * SymbolAspect) * visibleRows + FrameBorder, symbol + FrameBorder);
    }

    /// <summary>
    /// The height of one symbol of a horizontal reel, in whole pixels.
    /// </summary>
    public static double HorizontalCellHeight(double boxWidth, double boxHeight, double visibleRows) =>
        Math.Floor(Math.Min(boxHeight - FrameBorder, (boxWidth - FrameBorder) / visibleRows / SymbolAspect));

    /// <summary>
    /// The room the fitted frame leaves over in the box, across and down.
    /// </summary>
    public static (double Width, double Height) Slack(double boxWidth, double boxHeight, double visibleRows)
    {
        (double width, double height) = Frame(boxWidth, boxHeight, visibleRows);
        // This uses the vertical frame only. A box too small to fit anything leaves the whole box
        // as slack.
        return (boxWidth - width, boxHeight - height);
    }

    /// <summary>
    /// How many cells the reel's strip is drawn with.
    /// </summary>
    public static int CellCount(double symbolsInView) => 2 * CellsEachSide(symbolsInView) + 4;

    /// <summary>
    /// The payline cell.
    /// </summary>
    public static int PaylineCellIndex(double symbolsInView) => CellsEachSide(symbolsInView) + 2;

    /// <summary>
    /// How far along the strip the payline cell is parked, in symbols.
    /// </summary>
    public static double ParkedStripOffset(double symbolsInView) => PaylineCellIndex(symbolsInView) - (symbolsInView - 1) / 2;

    /// <summary>
    /// The width of a window of the given height that shows the given number of symbols across.
    /// </summary>
    public static double FitWidth(double boxHeight, double symbolsInView)
    {
        // FitWidth is not floored, unlike Frame. Height 72 with 3 symbols gives 70 * 1/0.7 * 3 + 2
        // = 302.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolsInView);

        if (boxHeight <= FrameBorder)
        {
            return 0;
        }

        return ((boxHeight - FrameBorder) * SymbolAspect * symbolsInView) + FrameBorder;
    }

    /// <summary>
    /// [left, width] of the window, centred across the box; the whole box when nothing fits.
    /// </summary>
    public static (double X, double Width) FitBoxHoldingWinLineAcross(
        double x,
        double width,
        double height,
        double symbolsInView)
    {
        double fitWidth = FitWidth(height, symbolsInView);
        // The fitted width can exceed the given width; the left edge then moves left of x by half
        // the difference.
        return fitWidth <= 0
            ? (x, width)
            : (x + (width - fitWidth) / 2, fitWidth);
    }

    /// <summary>
    /// The height of a window of the given width that shows the given number of symbols down.
    /// </summary>
    public static double FitHeight(double boxWidth, double symbolsInView)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolsInView);

        if (boxWidth <= FrameBorder)
        {
            return 0;
        }

        // Width 102 with 3 symbols gives 100 * 0.7 * 3 + 2 = 212.
        return (boxWidth - FrameBorder) / SymbolAspect * symbolsInView + FrameBorder;
    }

    /// <summary>
    /// [top, height] of the window, centred down the box; the whole box when nothing fits.
    /// </summary>
    public static (double Y, double Height) FitBoxHoldingWinLine(double y, double height, double width, double symbolsInView)
    {
        double fitHeight = FitHeight(width, symbolsInView);
        return fitHeight <= 0
            ? (y, height)
            : (y + (height - fitHeight) / 2, fitHeight);
    }

    /// <summary>
    /// How many whole cells lie each side of the opening's middle.
    /// </summary>
    private static int CellsEachSide(double symbolsInView)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolsInView);
        // 3 symbols gives 1 (6 cells, payline cell 3, parked offset 2). 2.5 symbols gives
        // ceil(0.75) = 1 (parked offset 2.25). 1 symbol gives 0 (4 cells, payline cell 2).
        return (int)Math.Ceiling((symbolsInView - 1) / 2);
    }
}
