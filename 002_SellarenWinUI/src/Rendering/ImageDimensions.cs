using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>The width and height a picture file declares, read without decoding its pixels.</summary>
internal static class ImageDimensions
{
    /// <summary>The picture's (width, height), or null when the bytes are no picture the header reader knows.</summary>
    public static (int, int)? Read(byte[] bytes) => ImagePixelSize.TryRead(bytes);
}
