namespace Sellaren.Core.Boards;

/// <summary>
/// One picture a video board has drawn: its size and its pixels, row by row, each
/// <c>0x00RRGGBB</c>.
/// </summary>
/// <param name="Number">The frame's count since power-on.</param>
public sealed record VideoFrame(int Width, int Height, uint[] Pixels, long Number)
{
    /// <summary>A black frame of the given size.</summary>
    public static VideoFrame Black(int width, int height, long number)
        => new(width, height, new uint[Math.Max(0, width) * Math.Max(0, height)], number);
}
