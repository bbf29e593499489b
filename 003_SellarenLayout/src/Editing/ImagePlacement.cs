namespace Sellaren.Layout.Editing;

/// <summary>Where a picture of a given size goes for a stretch rule: <see cref="ImageFit"/>.</summary>
public static class ImagePlacement
{
	/// <summary>
	/// How to draw a picture of pixel size <paramref name="imageWidth"/> x
	/// <paramref name="imageHeight"/> inside a box of <paramref name="boxWidth"/> x
	/// <paramref name="boxHeight"/> board units.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Fill stretches each axis to the box, and None draws the picture pixel for pixel; both start
	/// at the box's top-left.
	/// </para>
	/// <para>
	/// Uniform fits the whole picture inside the box and any other rule covers the box; those two
	/// keep the proportions and are CENTERED in the box.
	/// </para>
	/// <para>
	/// <c>null</c> when the box or the picture has no size.
	/// </para>
	/// </remarks>
	public static (double ScaleX, double ScaleY, double OffsetX, double OffsetY)? Of(
		ImageFit fit,
		double boxWidth,
		double boxHeight,
		int imageWidth,
		int imageHeight)
	{
		// A zero size would make a scale divide by zero, and a negative one would flip the
		// picture.
		if (boxWidth <= 0 || boxHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
		{
			return null;
		}

		double scaleX, scaleY;
		double offsetX = 0, offsetY = 0;

		switch (fit)
		{
			case ImageFit.Fill:
				scaleX = boxWidth / imageWidth;
				scaleY = boxHeight / imageHeight;
				break;

			case ImageFit.None:
				// Pixel for pixel.
				scaleX = scaleY = 1;
				break;

			default:
				// Uniform takes the smaller ratio so the whole picture fits; every other rule
				// takes the larger, so it covers the box and overflows one axis. For a 200x100 box
				// and a 100x100 picture, Uniform gives ratio 1 and offsets (50, 0), and covering
				// gives ratio 2 and offsets (0, -50).
				var ratio = fit == ImageFit.Uniform
					? Math.Min(boxWidth / imageWidth, boxHeight / imageHeight)
					: Math.Max(boxWidth / imageWidth, boxHeight / imageHeight);

				scaleX = scaleY = ratio;
				// Negative when covering, so the overflow is split evenly past both edges.
				offsetX = (boxWidth - imageWidth * ratio) / 2;
				offsetY = (boxHeight - imageHeight * ratio) / 2;
				break;
		}

		return (scaleX, scaleY, offsetX, offsetY);
	}
}
