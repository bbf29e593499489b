namespace Sellaren.Layout.Boards.Pluto6.Format.Modes;

public enum ArcadeAnchor
{
    Centre,
    Left,
    Right,
}

public static class ArcadeGrid
{
    public const int ReferenceCellWidthDips = 560;

    public const int ReferenceCellHeightDips = 800;

    public const int GutterDips = 8;

    private const int MinimumWindowWidthPx = 200;

    /// <summary>
    /// Counts how many reference cells fit, never fewer than one each way, and treats a
    /// non-positive scale as 1.0. For example, a 1920x1040 work area at scale 1.0 gives 1920/560 =
    /// 3 columns and 1040/800 = 1 row.
    /// </summary>
    public static (int Columns, int Rows) Suggest(int workWidthPx, int workHeightPx, double scale)
    {
        if (scale <= 0)
            scale = 1.0;

        return (
            Columns: Math.Max(1, (int)(workWidthPx / (ReferenceCellWidthDips * scale))),
            Rows: Math.Max(1, (int)(workHeightPx / (ReferenceCellHeightDips * scale))));
    }

    public static (int Columns, int Rows) SuggestFor(
        int machineCount,
        int workWidthPx,
        int workHeightPx,
        double scale)
    {
        machineCount = Math.Max(1, machineCount);
        var (maximumColumns, maximumRows) = Suggest(workWidthPx, workHeightPx, scale);

        var columns = Math.Min(machineCount, maximumColumns);
        // Ceiling division. For example, 5 machines over 3 columns need 2 rows.
        var rows = (machineCount + columns - 1) / columns;
        if (rows <= maximumRows)
            return (columns, rows);

        // When the machines overflow the rows, the row count is held and columns grow past the
        // suggested maximum. For example, 7 machines with a 3x1 maximum become 7 columns by 1 row.
        rows = maximumRows; columns = (machineCount + rows - 1) / rows;
        return (columns, rows);
    }

    public static IReadOnlyList<TileRect> PlanCells(
        int workX,
        int workY,
        int workWidthPx,
        int workHeightPx,
        int columns,
        int rows,
        ArcadeAnchor anchor,
        double scale)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (scale <= 0)
            scale = 1.0;

        var (rightHandMaximum, maximumRows) = Suggest(workWidthPx, workHeightPx, scale);
        // Caps each cell at the reference-cell width, so a few machines don't stretch across the
        // whole screen. Suggest never returns zero, so this cannot divide by zero. For example,
        // 1920 wide with 1 column and a maximum of 3 gives min(640, 1920) = 640.
        var cellWidth = Math.Min(workWidthPx / rightHandMaximum, workWidthPx / columns);
        var cellHeight = Math.Min(workHeightPx / maximumRows, workHeightPx / rows);
        var gridWidth = cellWidth * columns;
        var gridHeight = cellHeight * rows;

        var originX = anchor switch
        {
            ArcadeAnchor.Left => workX,
            ArcadeAnchor.Right => workX + workWidthPx - gridWidth,
            _ => workX + (workWidthPx - gridWidth) / 2,
        };

        var originY = workY + (workHeightPx - gridHeight) / 2;
        // The gutter is split half on each side, so each cell shrinks by the full gutter. At scale
        // 1.5 the gutter is 12, giving a 6 px inset.
        var gutter = (int)Math.Round(GutterDips * scale);
        var cells = new List<TileRect>(columns * rows);
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                cells.Add(new TileRect(
                    originX + column * cellWidth + gutter / 2,
                    originY + row * cellHeight + gutter / 2,
                    cellWidth - gutter,
                    cellHeight - gutter));
            }

        return cells;
    }

    public static TileRect FitWindow(TileRect cell, double canvasAspect)
    {
        if (canvasAspect <= 0)
            return cell;

        var width = cell.Width;
        // For example, a 640x1040 cell with aspect 0.5 wants height 1280. That exceeds the cell,
        // so height becomes 1040 and width becomes 520.
        var height = (int)Math.Round(width / canvasAspect);
        if (height > cell.Height)
        {
            height = cell.Height;
            width = Math.Min((int)Math.Round(height * canvasAspect), cell.Width);
        }

        // The aspect keeps a wide canvas filling its cell horizontally, so the height is what binds and a tall canvas lands in a
        // window too narrow to use. This is a floor: anything wider is preserved and only the sliver is raised.
        width = Math.Max(width, Math.Min(cell.Width, MinimumWindowWidthPx));
        return new TileRect(cell.X + (cell.Width - width) / 2, cell.Y + (cell.Height - height) / 2, width, height);
    }

    /// <summary>
    /// One shared window size for every cell. The grid exists to compare machines side by side, so they must all be the same size. The size is the
    /// largest fit in each dimension over every canvas with a usable aspect, centred in each cell; when no canvas has one, every window is its cell.
    /// </summary>
    public static IReadOnlyList<TileRect> FitUniformWindows(
        IReadOnlyList<TileRect> cells,
        IReadOnlyList<double> aspects)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(aspects);

        // Cells or aspects beyond the shorter list get no window.
        var count = Math.Min(cells.Count, aspects.Count);

        // Largest fitted width and height across every canvas with a usable aspect.
        var width = 0;
        var height = 0;
        var anyFit = false;
        for (var index = 0; index < count; index++)
        {
            if (aspects[index] <= 0)
                continue;

            var fitted = FitWindow(cells[index], aspects[index]);
            width = Math.Max(width, fitted.Width);
            height = Math.Max(height, fitted.Height);
            anyFit = true;
        }

        var windows = new List<TileRect>(count);
        for (var index = 0; index < count; index++)
        {
            var cell = cells[index];
            // Width and height can come from different canvases, so the shared size bounds all of
            // them rather than matching any one aspect.
            windows.Add(anyFit
                ? new TileRect(cell.X + (cell.Width - width) / 2, cell.Y + (cell.Height - height) / 2, width, height)
                : cell);
        }

        return windows;
    }

    public static ArcadeAnchor ParseAnchor(string value)
    {
        // Case and surrounding whitespace are ignored. Null or unrecognised text gives Centre.
        return value?.Trim().ToLowerInvariant() switch
        {
            "left" => ArcadeAnchor.Left,
            "right" => ArcadeAnchor.Right,
            _ => ArcadeAnchor.Centre,
        };
    }
}

/// <param name="X">Left edge in output pixels.</param>
/// <param name="Y">Top edge in output pixels.</param>
public readonly record struct TileRect(int X, int Y, int Width, int Height);
