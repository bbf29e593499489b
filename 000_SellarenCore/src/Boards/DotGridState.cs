namespace Sellaren.Core.Boards;

/// <summary>
/// One dot grid as the board drives it: a level (0 dark to 255 full) and a palette colour for
/// each dot, row by row.
/// </summary>
public sealed class DotGridState
{
    private readonly byte[] _levels;
    private readonly byte[] _colours;

    /// <summary>A dark grid of the given size.</summary>
    public DotGridState(int columns, int rows)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(columns);
        ArgumentOutOfRangeException.ThrowIfNegative(rows);
        Columns = columns;
        Rows = rows;
        _levels = new byte[columns * rows];
        _colours = new byte[columns * rows];
    }

    public int Columns { get; }
    public int Rows { get; }

    /// <summary>The dot's level; a dot outside the grid is dark.</summary>
    public int Level(int column, int row) => Inside(column, row) ? _levels[row * Columns + column] : 0;

    /// <summary>The dot's palette colour; a dot outside the grid has colour 0.</summary>
    public int Colour(int column, int row) => Inside(column, row) ? _colours[row * Columns + column] : 0;

    /// <summary>Lights one dot; a dot outside the grid is ignored.</summary>
    public void Set(int column, int row, int level, int colour = 0)
    {
        if (!Inside(column, row)) return;
        _levels[row * Columns + column] = (byte)Math.Clamp(level, 0, 255);
        _colours[row * Columns + column] = (byte)Math.Clamp(colour, 0, 255);
    }

    private bool Inside(int column, int row) => column >= 0 && row >= 0 && column < Columns && row < Rows;
}
