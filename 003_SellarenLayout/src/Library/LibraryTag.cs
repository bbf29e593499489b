using System.Text;

namespace Sellaren.Layout.Library;

/// <summary>One of a subject's tags, as the store holds it.</summary>
public sealed record LibraryTag(string Subject, string Tag, DateTime AddedUtc);

/// <summary>The tag text a user may attach, and the rules for getting there.</summary>
public static class LibraryTags
{
	/// <summary>The longest a tag may be, after the leading <c>#</c> is removed.</summary>
	public const int MaxLength = 40;

	/// <summary>Normalises text the user typed into the tag to store, or rejects it.</summary>
	/// <remarks>
	/// A leading <c>#</c> is dropped, and each run of whitespace folds to one space. Empty text, or text longer than <see cref="MaxLength"/>, is rejected.
	/// </remarks>
	public static bool TryNormalise(string? text, out string tag)
	{
		tag = string.Empty;
		var trimmed = (text ?? string.Empty).Trim();
		if (trimmed.StartsWith('#'))
		{
			// Only one leading # is removed, so "##x" keeps "#x". Trimming again turns "# foo"
			// into "foo".
			trimmed = trimmed[1..].Trim();
		}

		var folded = new StringBuilder(trimmed.Length);
		foreach (var c in trimmed)
		{
			var space = char.IsWhiteSpace(c);
			// A whitespace character is written as a single space only when the last written
			// character is not already a space. Tabs and newlines also become spaces.
			if (!space || folded.Length == 0 || folded[^1] != ' ')
			{
				folded.Append(space ? ' ' : c);
			}
		}

		var normalised = folded.ToString();
		// Length is checked after folding, so "a   b" counts as 3 characters.
		if (normalised.Length is 0 || normalised.Length > MaxLength)
		{
			return false;
		}

		tag = normalised;
		return true;
	}
}
