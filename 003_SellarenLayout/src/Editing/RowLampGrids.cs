namespace Sellaren.Layout.Editing;

/// <summary>The shape offers, cell labels and bulb plumbing of a row lamp's 2D <b>grid</b>. A grid
/// element's <see cref="ReelRowLamp.Lamp"/> is its first cell and <see cref="ReelRowLamp.Grid"/> holds the
/// rest, blend ignored. Screen-free so it is testable off the Inspector.</summary>
public static class RowLampGrids
{
    /// <summary>The Inspector's offer for "no grid": back to a lamp element.</summary>
    public const string NoGrid = "One bulb (no grid)";

    /// <summary>The Inspector's choices: "no grid" first, then each grid shape in the order it is listed.</summary>
    public static IReadOnlyList<string> ShapeChoices { get; } =
        [NoGrid, .. ReelRowLampGrid.Shapes.Select(shape => ShapeLabel(shape.Columns, shape.Rows))];

    /// <summary>"6 across x 8 down (48 bulbs)".</summary>
    public static string ShapeLabel(int columns, int rows) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{columns} across x {rows} down ({columns * rows} bulbs)");

    /// <summary>The shape an element currently has; the Inspector's combo selects on this string.</summary>
    public static string ShapeOf(ReelRowLamp row)
    {
        ArgumentNullException.ThrowIfNull(row);
        ReelRowLampGrid? grid = row.Grid;
        // The label is built from DrawnRows, so the combo finds its entry only when that matches
        // the rows of a listed shape.
        return grid == null ? NoGrid : ShapeLabel(grid.Columns, grid.DrawnRows);
    }

    /// <summary>The same element re-shaped to the chosen grid, blend gone. Cells beyond the old ones are
    /// left empty; an unknown choice leaves the element as it was.</summary>
    public static ReelRowLamp WithShape(ReelRowLamp row, string choice)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Going back to one bulb drops the grid but leaves any blend as it stands. Only choosing a
        // grid shape clears the blend.
        if (choice == NoGrid) return row with { Grid = null };
        foreach ((int columns, int rows) in ReelRowLampGrid.Shapes)
        {
            // The choice is matched by its label, so ShapeLabel must keep producing exactly the
            // strings ShapeChoices was built from.
            if (ShapeLabel(columns, rows) != choice) continue;
            // The first cell is the element's own Lamp, so the grid stores one fewer. For example,
            // 6 by 8 keeps 47 other cells.
            int total = columns * rows - 1;
            IReadOnlyList<LampBinding> previous = row.Grid?.OtherCells ?? [];
            var others = new LampBinding[total];
            // Bindings are kept by index. Growing leaves the new cells null, and shrinking drops
            // the cells at the tail.
            for (int i = 0; i < total && i < previous.Count; i++) others[i] = previous[i];
            return row with
            {
                Blend = null,
                Grid = new ReelRowLampGrid { Columns = columns, Rows = rows, OtherCells = others }
            };
        }
        return row;
    }

    /// <summary>The same element with its bulb in one cell replaced. The first cell lives on the element,
    /// so writing it is writing <see cref="ReelRowLamp.Lamp"/>; any other cell is written into the grid's
    /// other cells. A cell outside the grid leaves the element as it was.</summary>
    public static ReelRowLamp WithCell(ReelRowLamp row, int cell, LampBinding lamp)
    {
        ArgumentNullException.ThrowIfNull(row);
        ReelRowLampGrid? grid = row.Grid;
        if (grid == null || cell < 0 || cell >= grid.CellCount) return row;
        // On the element, a null lamp becomes an empty-named binding, whereas the other cells
        // store a null as given.
        if (cell == 0) return row with { Lamp = lamp ?? LampBinding.Named(string.Empty) };
        // The array is rebuilt at CellCount - 1 rather than reusing OtherCells, so a short stored
        // array is padded before cell - 1 is written.
        var others = new LampBinding[grid.CellCount - 1];
        IReadOnlyList<LampBinding> previous = grid.OtherCells ?? [];
        for (int i = 0; i < others.Length && i < previous.Count; i++) others[i] = previous[i];
        others[cell - 1] = lamp;
        return row with { Grid = grid with { OtherCells = others } };
    }

    /// <summary>"Cell 3 (middle left)" or "Cell 1 (whole symbol)", by the cell's place in the grid.</summary>
    public static string CellLabel(int cell, int columns, int rows)
    {
        RowPatch patch = RowPatch.ForCell(cell, columns, rows);
        string vertical = Place(patch.Row, patch.Rows, "top", "middle", "bottom");
        string horizontal = Place(patch.Column, patch.Columns, "left", "centre", "right");
        // A 1 by 1 grid gives "whole symbol". A 3-wide single row gives just "left", "centre" or
        // "right".
        string where = (vertical, horizontal) switch
        {
            ("", "") => "whole symbol",
            ("", _) => horizontal,
            (_, "") => vertical,
            _ => vertical + " " + horizontal
        };
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Cell {cell + 1} ({where})");
    }

    /// <summary>
    /// A single row or column gives no word. Otherwise, for example, Place(1, 3) gives the middle
    /// word.
    /// </summary>
    private static string Place(int index, int count, string first, string middle, string last) =>
        count <= 1 ? "" : index == 0 ? first : index == count - 1 ? last : middle;
}
