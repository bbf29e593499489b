namespace Sellaren.Core.Boards.Adder5;

/// <summary>The Adder 5's video screens.</summary>
public static class Adder5Screens
{
    /// <summary>The screen's native size: 640 by 480 landscape.</summary>
    public const int Width = 640, Height = 480;

    /// <summary>A screen's size in orientation <paramref name="orientation"/>: odd quarter turns stand it on its side.</summary>
    public static (int Width, int Height) Size(int orientation) => (orientation & 1) == 0 ? (Width, Height) : (Height, Width);
}
