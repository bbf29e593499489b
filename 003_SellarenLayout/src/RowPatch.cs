namespace Sellaren.Layout;

/// <summary>
/// A patch of a grid: a cell's column and row within a grid of the given columns and rows.
/// </summary>
public readonly record struct RowPatch(int Column, int Columns, int Row, int Rows)
{
    /// <summary>
    /// The whole grid.
    /// </summary>
    public static RowPatch Whole { get; } = new(0, 1, 0, 1);

    /// <summary>The patch of the <paramref name="cell"/>th cell of a <paramref name="columns"/>
    /// wide grid, <paramref name="rows"/> high, in reading order.</summary>
    public static RowPatch ForCell(int cell, int columns, int rows)
    {
        // Columns and rows below one clamp to one, so the modulo and division cannot fail on zero.
        var width = Math.Max(1, columns);
        return new RowPatch(cell % width, width, cell / width, Math.Max(1, rows));
    }

    /// <summary>
    /// The <c>(offset, length)</c> pair, in canvas design units, of grid row or column
    /// <paramref name="index"/> of <paramref name="count"/> over <paramref name="length"/>.
    /// </summary>
    public static (double Offset, double Length) Span(int index, int count, double length)
    {
        if (count <= 1)
        {
            return (0, length);
        }

        // Both ends round from the same expression, so neighbouring spans share edges: 100 over 3
        // gives (0, 33), (33, 34), (67, 33).
        var start = index <= 0 ? 0 : Math.Round(index * length / count);
        var end = index >= count - 1 ? length : Math.Round((index + 1) * length / count);
        return (start, Math.Max(0, end - start));
    }
}
