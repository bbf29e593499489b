using SixLabors.ImageSharp;

namespace Sellaren.WinUI.Rendering;

/// <summary>The width and height a picture file declares, read without decoding its pixels.</summary>
internal static class ImageDimensions
{
    /// <summary>The picture's (width, height), or null when the bytes are no picture ImageSharp knows.</summary>
    public static (int, int)? Read(byte[] bytes)
    {
        try
        {
            return Image.Identify(bytes) is { } info ? (info.Width, info.Height) : null;
        }
        catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException)
        {
            return null;
        }
    }
}
