namespace Sellaren.Layout;

/// <summary>
/// Sizes a caption so it FITS the element that draws it: start at the point size the author
/// asked for, shrink until every word fits the inner width and the wrapped block fits the
/// inner height, never below the floor.
///
/// The rule is pure on purpose: the caller supplies the host's OWN measurement, so one rule
/// serves every renderer that measures text differently.
/// </summary>
public static class CaptionFit
{
	/// <summary>The smallest point size a caption shrinks to.</summary>
	public const double MinimumSize = 6;

	/// <summary>The shrink step, in points.</summary>
	public const double Step = 0.5;

	/// <summary>The largest point size, stepping down from <paramref name="size"/>, at which every
	/// word — split on spaces and breaks — measures within <paramref name="width"/> and the
	/// wrapped block within <paramref name="height"/>; <see cref="MinimumSize"/> when nothing
	/// fits before the floor, and <paramref name="size"/> unchanged when there are no words or
	/// the box has no area.</summary>
	public static double Size(string text, double size, double width, double height,
		Func<string, double, double> wordWidth, Func<string, double, double> wrappedHeight)
	{
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(wordWidth);
		ArgumentNullException.ThrowIfNull(wrappedHeight);
		// Removing empty entries stops runs of whitespace from yielding empty words.
		var words = text.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
		// The requested size comes back as is here, even if it is below the floor.
		if (words.Length == 0 || width <= 0 || height <= 0) return size;

		// Each word must fit on a line by itself, since wrapping only breaks between words. The
		// height check measures the whole original text.
		bool Fits(double at) => words.All(w => wordWidth(w, at) <= width)
			&& wrappedHeight(text, at) <= height;

		var shrunk = size;
		// A start at or below 6 is returned untried. Otherwise the size steps down by 0.5, clamped
		// to 6, so 6.3 goes straight to 6. The floor is returned even if it still does not fit.
		while (shrunk > MinimumSize && !Fits(shrunk))
			shrunk = Math.Max(MinimumSize, shrunk - Step);
		return shrunk;
	}
}
