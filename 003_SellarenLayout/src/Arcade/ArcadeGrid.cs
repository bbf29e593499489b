namespace Sellaren.Layout.Arcade;

/// <summary>Works out how a sheet of machines tiles the work area.</summary>
public static class ArcadeGrid
{
    /// <summary>The width at which <c>Suggest</c> works out a column's width.</summary>
    public const int ReferenceCellWidthDips = 760;

    /// <summary>The height at which <c>Suggest</c> works out a row's height.</summary>
    public const int ReferenceCellHeightDips = 800;

    /// <summary>The gap left around each machine's window, so neighbours do not butt together.</summary>
    public const int GutterDips = 8;

    /// <summary>The chrome added to a machine's art when its window is fitted.</summary>
    public const int ChromeHeightDips = 150;

    /// <summary>Works out how many columns and rows <paramref name="workWidthPx"/> by <paramref name="workHeightPx"/> holds at <paramref name="scale"/>.</summary>
    public static (int Columns, int Rows) Suggest(int workWidthPx, int workHeightPx, double scale)
    {
        // A scale of 0 or less counts as 1, which keeps the division below from being by zero.
        if (scale <= 0)
        {
            scale = 1;
        }
        // At least one column and one row. For example, 1920×1040 at scale 1 gives 2 columns and 1
        // row; at 1.5 the row count 0 is raised to 1.
        var columns = Math.Max(1, (int)(workWidthPx / (ReferenceCellWidthDips * scale)));
        var rows = Math.Max(1, (int)(workHeightPx / (ReferenceCellHeightDips * scale)));
        return (columns, rows);
    }

    /// <summary>Carves <paramref name="columns"/> by <paramref name="rows"/> cells out of a work area and seats them within it.</summary>
    /// <remarks>
    /// Cells are equal, with a gutter each way. The sheet is seated within the work area rather than stretched to
    /// fill it.
    /// </remarks>
    public static IReadOnlyList<ArcadeCell> PlanCells(int workX, int workY, int workWidthPx, int workHeightPx,
        int columns, int rows, ArcadeAnchor anchor, double scale)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (scale <= 0)
        {
            scale = 1;
        }

        // Suggest returns column and row counts, not pixel sizes. Each stride is the smaller of
        // the reference-sized cell and an even share, so asking for fewer columns than fit does
        // not widen cells. For example, 1920 wide with 2 suggested and 1 asked for gives a stride
        // of 960.
        var (cellW, cellH) = Suggest(workWidthPx, workHeightPx, scale);
        var stride = Math.Min(workWidthPx / cellW, workWidthPx / columns);
        var lineStride = Math.Min(workHeightPx / cellH, workHeightPx / rows);
        var sheetW = stride * columns;
        var sheetH = lineStride * rows;
        var originX = anchor switch
        {
            ArcadeAnchor.Left => workX,
            ArcadeAnchor.Right => workX + workWidthPx - sheetW,
            _ => workX + (workWidthPx - sheetW) / 2,
        };
        // The anchor only moves the sheet sideways; vertically it is always centred.
        var originY = workY + (workHeightPx - sheetH) / 2;

        // The gutter scales with the machine it separates, so a smaller machine's windows do not sit on each
        // other's frame.
        var gutter = (int)Math.Round(GutterDips * scale);
        var cells = new List<ArcadeCell>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                cells.Add(new ArcadeCell(
                    originX + column * stride + gutter / 2,
                    originY + row * lineStride + gutter / 2,
                    stride - gutter,
                    lineStride - gutter));
            }
        }

        return cells;
    }

    /// <summary>Seats one machine's window to the proportions of its photo skin, at the size its cell allows.</summary>
    public static ArcadeCell FitWindow(ArcadeCell cell, double canvasAspect, double scale)
    {
        if (canvasAspect <= 0)
        {
            return cell;
        }
        if (scale <= 0)
        {
            scale = 1;
        }
        var chrome = (int)Math.Round(ChromeHeightDips * scale);

        var width = cell.Width;
        // For example, a 752×792 cell at aspect 1 and chrome 150 gives 902 high. That overflows,
        // so the height becomes 792 and the width (792 − 150) × 1 = 642.
        var height = (int)Math.Round(width / canvasAspect) + chrome;
        if (height > cell.Height)
        {
            height = cell.Height;
            width = (int)Math.Round((Math.Max(0, height - chrome) * canvasAspect));
            width = Math.Min(width, cell.Width);
        }
        // A floor of 200, or the cell's width when narrower, so a window can end up wider than its
        // aspect allows.
        width = Math.Max(width, Math.Min(cell.Width, 200));

        return new ArcadeCell(
            cell.X + (cell.Width - width) / 2,
            cell.Y + (cell.Height - height) / 2,
            width,
            height);
    }

    /// <summary>Fills every window to the largest rectangle that holds the whole of each, and lays them out at that size.</summary>
    /// <param name="scale">The scale the chrome is sized at; 0 or less counts as 1.</param>
    public static IReadOnlyList<ArcadeCell> FitUniformWindows(IReadOnlyList<ArcadeCell> cells, IReadOnlyList<double> aspects, double scale)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(aspects);

        // Only as many cells as there are aspects are kept; the extras are dropped.
        var n = Math.Min(cells.Count, aspects.Count);
        var width = 0;
        var height = 0;
        var any = false;
        for (var i = 0; i < n; i++)
        {
            // A non-positive aspect plays no part in sizing, but its cell is still reset to the
            // common size.
            if (aspects[i] <= 0)
            {
                continue;
            }
            var fit = FitWindow(cells[i], aspects[i], scale);
            // Width and height are maxed separately, so the common size need not match any single
            // fit.
            width = Math.Max(width, fit.Width);
            height = Math.Max(height, fit.Height);
            any = true;
        }
        var result = new List<ArcadeCell>(n);
        for (var i = 0; i < n; i++)
        {
            var c = cells[i];
            // When no aspect was usable, the cells come back unchanged.
            result.Add(any
                ? new ArcadeCell(c.X + (c.Width - width) / 2, c.Y + (c.Height - height) / 2, width, height)
                : c);
        }
        return result;
    }
}
