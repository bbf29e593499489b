namespace Sellaren.Cabinet;

/// <summary>
/// One section of a <see cref="LampGrid"/>: labelled rows and columns
/// with one cell for each pair.
///
/// <para>
/// Cells are stored row by row: <b>index = row * Columns + column</b>,
/// so the section must hold exactly rows × columns cells.
/// </para>
/// </summary>
public sealed class LampGridSection
{
    // One cell per slot, rows in order and columns along them.
    readonly LampGridCell[] _cells;

    public LampGridSection(
        string? title,
        IReadOnlyList<string> rowLabels,
        IReadOnlyList<string> columnLabels,
        IReadOnlyList<LampGridCell> cells)
    {
        ArgumentNullException.ThrowIfNull(rowLabels);
        ArgumentNullException.ThrowIfNull(columnLabels);
        ArgumentNullException.ThrowIfNull(cells);

        // For example, 8 rows and 4 columns need 32 cells. No rows or no columns means no cells.
        if (cells.Count != rowLabels.Count * columnLabels.Count)
        {
            throw new ArgumentException(
                $"A section of {rowLabels.Count} rows and {columnLabels.Count} columns "
                + $"needs {rowLabels.Count * columnLabels.Count} cells, not {cells.Count}.",
                nameof(cells));
        }

        Title = title;
        RowLabels = rowLabels;
        ColumnLabels = columnLabels;
        // Copies the cells, so the caller's later edits do not reach the section.
        _cells = [.. cells];
    }

    /// <summary>The heading drawn above the grid — <c>null</c> when the section needs none.</summary>
    public string? Title { get; }

    /// <summary>One heading per row.</summary>
    public IReadOnlyList<string> RowLabels { get; }

    /// <summary>One heading per column.</summary>
    public IReadOnlyList<string> ColumnLabels { get; }

    public int Rows => RowLabels.Count;

    public int Columns => ColumnLabels.Count;

    public IReadOnlyList<LampGridCell> Cells => _cells;

    /// <summary>The cell at a row and column.</summary>
    public LampGridCell CellAt(int row, int column)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, Rows);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, Columns);

        // In a section with 8 columns, row 2, column 3 is index 19.
        return _cells[row * Columns + column];
    }

    /// <summary>Whether <paramref name="other"/> has this section's shape: its title, rows, columns and cells.</summary>
    public bool SameShape(LampGridSection other)
    {
        // A null argument throws here, while LampGrid.SameShape returns false for null.
        ArgumentNullException.ThrowIfNull(other);

        return string.Equals(Title, other.Title, StringComparison.Ordinal)
            && RowLabels.SequenceEqual(other.RowLabels, StringComparer.Ordinal)
            && ColumnLabels.SequenceEqual(other.ColumnLabels, StringComparer.Ordinal)
            && _cells.SequenceEqual(other._cells);
    }
}
