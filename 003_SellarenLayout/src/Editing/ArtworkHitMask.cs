using System.Collections;

namespace Sellaren.Layout.Editing;

/// <summary>
/// Which pixels of a picture are painted, so a click on its see-through parts passes to whatever
/// lies beneath (see <see cref="EditorHitTest"/>).
/// </summary>
public sealed class ArtworkHitMask
{
    /// <summary>The alpha from which a pixel counts as painted: at least half opaque.</summary>
    private const byte PaintedAlpha = 128;

    private readonly BitArray _painted;

    private ArtworkHitMask(BitArray painted, int width, int height)
    {
        _painted = painted;
        Width = width;
        Height = height;
    }

    /// <summary>The picture's width in pixels.</summary>
    public int Width { get; }

    /// <summary>The picture's height in pixels.</summary>
    public int Height { get; }

    /// <summary>The mask of a BGRA8 picture, row-major, four bytes a pixel.</summary>
    public static ArtworkHitMask FromBgra(byte[] bgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        if (bgra.Length < (long)width * height * 4)
        {
            throw new ArgumentException("The pixels are fewer than the picture's size needs.", nameof(bgra));
        }

        var painted = new BitArray(width * height);
        for (int i = 0; i < painted.Length; i++)
        {
            painted[i] = bgra[i * 4 + 3] >= PaintedAlpha;
        }

        return new ArtworkHitMask(painted, width, height);
    }

    /// <summary>Whether the pixel is painted; a pixel outside the picture is not.</summary>
    public bool IsOpaqueAt(int x, int y) =>
        x >= 0 && y >= 0 && x < Width && y < Height && _painted[y * Width + x];
}
