/*
 * Maps a logical dot position to the top-left point where that dot is drawn. DotOrigin adds the
 * margin, one pitch per dot, and one cell gap for each whole cell before the dot.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// A dot-matrix display simulation laid out as a grid of Columns x Rows dots at DotPitch spacing, offset
// by MarginX/MarginY, optionally split into cells of CellColumns x CellRows separated by CellGapX/CellGapY.
// MirrorX mirrors the grid horizontally.
public sealed record DotGridDisplayElement : LayoutElement
{
    /// <summary>
    /// Properties marked WhenWritingDefault are left out of serialized JSON while they hold their
    /// type's default, 0 or false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Grid { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FirstColumn { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FirstRow { get; init; } = 0;

    public int Columns { get; init; } = 60;

    public int Rows { get; init; } = 21;

    public double DotPitch { get; init; } = 7.0;

    public double DotSize { get; init; } = 5.0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CellColumns { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CellRows { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CellGapX { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CellGapY { get; init; } = 0;

    public double MarginX { get; init; } = 2.0;

    public double MarginY { get; init; } = 2.0;

    public double NaturalWidth { get; init; } = 422.0;

    public double NaturalHeight { get; init; } = 149.0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MirrorX { get; init; } = false;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RoundDots { get; init; } = false;

    /// <summary>
    /// Palette is written only when it is not null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Palette { get; init; } = null;

    public string LitColour { get; init; }

    public string UnlitColour { get; init; }

    public string GlassColour { get; init; }

    public (double X, double Y) DotOrigin(int column, int row)
    {
        // Mirroring swaps column 0 with Columns - 1: with 60 columns, column 2 becomes 57. Cell
        // gaps then follow the physical column.
        var physicalColumn = MirrorX ? Columns - 1 - column : column;
        // Integer division counts the whole cells to the left. With CellColumns 5, CellGapX 3 and
        // physical column 12, X is 2 + 84 + 6 = 92. A CellColumns of 0 adds no gap and avoids
        // dividing by zero.
        var originX = MarginX + physicalColumn * DotPitch
            + (CellColumns > 0 ? physicalColumn / CellColumns * CellGapX : 0);
        // Rows are never mirrored.
        var originY = MarginY + row * DotPitch
            + (CellRows > 0 ? row / CellRows * CellGapY : 0);
        return (originX, originY);
    }
}
