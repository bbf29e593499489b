namespace Sellaren.Layout.Editing;

/// <summary>
/// The pictures an element draws, and copies of it that draw keyed versions of them instead.
/// </summary>
public static class KeyedPictures
{
	/// <summary>
	/// The ids of every picture file this element draws.
	/// </summary>
	/// <remarks>
	/// Blank names are left out and each name is listed once. A type that gains a picture has one
	/// list to extend.
	/// </remarks>
	public static IReadOnlyList<string> Of(LayoutElement element)
	{
		ArgumentNullException.ThrowIfNull(element);

		// Element types not listed draw no pictures and give an empty list.
		string[] paths = element switch
		{
			LampElement lamp => [lamp.OffImage, lamp.OnImage],
			ButtonElement button => [button.OffImage, button.OnImage, button.PressedOffImage, button.PressedOnImage],
			StaticImageElement staticImage => [staticImage.Image],
			GlassOverlayElement overlay => [overlay.Image],
			_ => [],
		};

		// Null, empty and whitespace names are dropped. Distinct is ordinal, so names differing
		// only in case are both listed.
		return paths
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Select(path => path!)
			.Distinct(StringComparer.Ordinal)
			.ToArray();
	}

	/// <summary>
	/// A copy of <paramref name="element"/> whose pictures point at the keyed copies named in
	/// <paramref name="keyed"/>; a picture it does not name is left as it is.
	/// </summary>
	/// <remarks>
	/// The element passed in is not changed; an element with no pictures is returned as it is.
	/// </remarks>
	public static LayoutElement Repoint(LayoutElement element, IReadOnlyDictionary<string, string> keyed)
	{
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(keyed);

		// Each `with` builds a copy and leaves the argument untouched. An unlisted type returns
		// the same instance.
		return element switch
		{
			LampElement lamp => lamp with { OffImage = Point(lamp.OffImage), OnImage = Point(lamp.OnImage) },
			ButtonElement button => button with
			{
				OffImage = Point(button.OffImage),
				OnImage = Point(button.OnImage),
				PressedOffImage = Point(button.PressedOffImage),
				PressedOnImage = Point(button.PressedOnImage),
			},
			StaticImageElement staticImage => staticImage with { Image = Point(staticImage.Image) },
			GlassOverlayElement overlay => overlay with { Image = Point(overlay.Image) },
			_ => element,
		};

		// Lookup uses the dictionary's own comparer. A null picture stays null.
		string? Point(string? path) => path is not null && keyed.TryGetValue(path, out var replacement)
			? replacement
			: path;
	}

	/// <summary>
	/// The name a keyed copy of <paramref name="path"/> is written under next to it.
	/// </summary>
	/// <remarks>
	/// Always PNG whatever the source was, and a name that is already keyed is not keyed twice.
	/// </remarks>
	public static string KeyedFileName(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		var stem = Path.GetFileNameWithoutExtension(path);
		// The suffix is stripped case-insensitively, so "lamp-Keyed.jpg" becomes "lamp-keyed.png",
		// not "lamp-Keyed-keyed.png".
		if (stem.EndsWith(KeyedSuffix, StringComparison.OrdinalIgnoreCase))
		{
			stem = stem[..^KeyedSuffix.Length];
		}

		// Only the file name is returned, without the folder. A name with no stem, such as ".png",
		// becomes "picture-keyed.png".
		return $"{(stem.Length == 0 ? "picture" : stem)}{KeyedSuffix}.png";
	}

	private const string KeyedSuffix = "-keyed";
}
