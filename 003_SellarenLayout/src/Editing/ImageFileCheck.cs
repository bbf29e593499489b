using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace Sellaren.Layout.Editing;

/// <summary>
/// Whether a picture the designer chose is one the panel can show.
/// </summary>
/// <remarks>
/// The check reads what the bytes actually are, not what the file name says about them.
/// </remarks>
public static class ImageFileCheck
{
	/// <summary>
	/// What is wrong with this image as a board picture, or <c>null</c> when it will do.
	/// </summary>
	/// <remarks>
	/// PNG, JPEG and BMP are what the panel understands; a GIF or WebP is a picture, and answering
	/// that the panel would refuse is still an answer.
	/// </remarks>
	public static string? Problem(byte[] bytes, string fileName)
	{
		ArgumentNullException.ThrowIfNull(bytes);

		try
		{
			// Image.Load picks the decoder from the bytes themselves, so a PNG saved under a .jpg
			// name is judged as a PNG.
			using var image = Image.Load(bytes, out var format);

			if (format is PngFormat or JpegFormat or BmpFormat)
			{
				return null;
			}

			// The format can be null, and the message then says "picture" instead of a
			// format name.
			return $"{fileName} is a {format?.Name ?? "picture"} file. Use a PNG, JPEG or BMP image.";
		}
		catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
		{
			// Only these three decode failures become a message; any other exception still reaches
			// the caller.
			return $"{fileName} is not a readable PNG, JPEG or BMP image.";
		}
	}
}
