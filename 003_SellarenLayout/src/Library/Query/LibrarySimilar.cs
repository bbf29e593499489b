/*
 * Builds a loose search string for cards like a given one: its maker and first technology label,
 * each as one quoted term if it has spaces, else its jackpot in pounds, then club.
 */
using System.Globalization;

namespace Sellaren.Layout.Library.Query;

/// <summary>
/// Store-neutral secondary search for <c>~like:</c>: group, not an exact relation.
/// </summary>
public static class LibrarySimilar
{
	public static string Query(LibraryCard card)
	{
		ArgumentNullException.ThrowIfNull(card);

		var terms = new List<string>();
		var maker = card.Fields.Maker is { Length: > 0 } direct
			? direct
			: card.Makers.FirstOrDefault(m => m.Length > 0);
		if (maker is not null)
		{
			terms.Add(Word(maker));
		}

		var machine = card.TechLabels.FirstOrDefault(t => t.Length > 0);
		if (machine is not null)
		{
			terms.Add(Word(machine));
		}

		// The jackpot is used only when no maker or label was found, so 250 pence gives £2.50 and
		// 500 gives £5.
		if (terms.Count == 0 && card.JackpotPence is { } pence && pence > 0)
		{
			var pounds = pence / 100;
			var pence2 = pence % 100;
			terms.Add(
				pence2 == 0
					? string.Create(CultureInfo.InvariantCulture, $"£{pounds}")
					: string.Create(CultureInfo.InvariantCulture, $"£{pounds}.{pence2:00}"));
		}

		// Club only narrows another term, so a card with none of these yields an empty string.
		if (terms.Count > 0 && card.IsClub)
		{
			terms.Add("club");
		}

		return string.Join(' ', terms);
	}

	/// <summary>
	/// Drops double quotes and wraps spaced text in quotes, so Big Reels becomes "Big Reels".
	/// </summary>
	private static string Word(string text)
	{
		var cleaned = text.Replace("\"", string.Empty, StringComparison.Ordinal).Trim();
		return cleaned.Any(char.IsWhiteSpace) ? "\"" + cleaned + "\"" : cleaned;
	}
}
