using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// A 16-character dot-matrix display: each character is five data columns followed by a point column,
// seven rows tall, with Brightness mapped to an alpha value through a fixed table.
public sealed record DotAlphaDisplayElement : LayoutElement
{
    public const int Characters = 16;

    public const int ColumnsPerCharacter = 6;

    public const int Rows = 7;

    private static readonly byte[] BrightnessAlpha =
    {
        0, 39, 70, 95, 110, 125, 135, 145, 169, 175, 181, 187, 193, 198, 203, 208,
        213, 218, 222, 226, 230, 234, 237, 240, 243, 246, 248, 250, 252, 253, 254, 255
    };

    public int DotWidth { get; init; } = 2;

    public int DotHeight { get; init; } = 2;

    public int DotGap { get; init; } = 1;

    public int CharacterGap { get; init; } = 2;

    public int Brightness { get; init; } = 31;

    public string LitColour { get; init; }

    public string UnlitColour { get; init; }

    public string GlassColour { get; init; }

    public static int Alpha(int step)
    {
        // Steps outside 0..31 are clamped rather than throwing, so -5 gives alpha 0 and 40 gives
        // 255.
        return BrightnessAlpha[Math.Clamp(step, 0, BrightnessAlpha.Length - 1)];
    }

    public (int Width, int Height) NaturalSize()
    {
        // With the defaults each character is 6*(2+1)+2 = 20 wide, giving 16*20+3 = 323 by 7*3+6 =
        // 27.
        return (Characters * (ColumnsPerCharacter * (DotWidth + DotGap) + CharacterGap) + 3,
                Rows * (DotHeight + DotGap) + 6);
    }

    public (int X, int Y) DotOrigin(int column, int row)
    {
        // Every column advances by one dot pitch; each character adds CharacterGap, and the point
        // column's single dot sits below the sixth row.
        var left = 3 + column * (DotWidth + DotGap)
            + column / ColumnsPerCharacter * CharacterGap;
        // With the defaults, column 7 starts at x = 3 + 7*3 + 7/6*2 = 26.
        if (!IsPointColumn(column))
        {
            return (left, 3 + row * (DotHeight + DotGap));
        }

        return (left, 6 * (DotHeight + DotGap) + 4);
    }

    public static bool IsPointColumn(int column)
    {
        // Column indices run across all characters, so 5, 11 and 17 are point columns.
        return column % ColumnsPerCharacter == ColumnsPerCharacter - 1;
    }

    public static bool Lit(int column, int row, int value)
    {
        // Bit 7..1 = rows 0..6 (or bit 0 alone on a point column).
        return IsPointColumn(column) ? (value & 1) != 0 : (value & (128 >> row)) != 0;
    }
}
