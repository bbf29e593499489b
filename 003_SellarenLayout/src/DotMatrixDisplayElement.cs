using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// A dot-matrix display simulation: Characters characters of five dot columns by seven rows, with a point
// dot after each character but the last, and CharacterGap between characters (see NaturalSize, DotOrigin).
public sealed record DotMatrixDisplayElement : LayoutElement
{
    public const int ColumnsPerCharacter = 5;

    public const int Rows = 7;

    public int Characters { get; init; } = 4;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FirstColumn { get; init; } = 0;

    public double DotPitchX { get; init; } = 9.0;

    public double DotPitchY { get; init; } = 9.0;

    public double CharacterGap { get; init; } = 6.0;

    public string LitColour { get; init; }

    public string UnlitColour { get; init; }

    public string GlassColour { get; init; }

    public (double Width, double Height) NaturalSize()
    {
        // Defaults give (9*5+6)*4+21 = 225 by 9*8+14 = 86; the eighth pitch covers the point row.
        return ((DotPitchX * ColumnsPerCharacter + CharacterGap) * Characters + 21.0,
                DotPitchY * 8.0 + 14.0);
    }

    public (double X, double Y) DotOrigin(int column, int row)
    {
        // The point row (row 7 and beyond) sits one pitch to the right of its column.
        var left = 3.0 + column / ColumnsPerCharacter * CharacterGap + column * (DotPitchX + 1.0);
        // Column 4's point at row 7 lands at x = 3 + 4*10 + 9 = 52.
        return (row >= Rows ? left + DotPitchX : left, 4.0 + row * (DotPitchY + 1.0));
    }

    public bool HasPoint(int column)
    {
        // The last character has no point: with 4 characters, columns 4, 9 and 14 qualify but 19
        // does not.
        return column % ColumnsPerCharacter == ColumnsPerCharacter - 1
            && column < Characters * ColumnsPerCharacter - 1;
    }
}
