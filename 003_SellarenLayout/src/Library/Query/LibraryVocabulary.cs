namespace Sellaren.Layout.Library.Query;

/// <summary>
/// Classifies derived strings for <c>maker:</c> / <c>tech:</c>.
///
/// Built from a manufacturer catalogue plus the makers, filed-under names and technology
/// labels present on the current cards.
/// </summary>
public sealed class LibraryVocabulary
{
	/// <summary>
	/// Holds nothing, so IsMaker and IsTechLabel always return false.
	/// </summary>
	public static LibraryVocabulary Empty { get; } = new(new HashSet<string>(), new HashSet<string>());

	private readonly HashSet<string> _makers;
	private readonly HashSet<string> _techLabels;

	private LibraryVocabulary(HashSet<string> makers, HashSet<string> techLabels)
	{
		_makers = makers;
		_techLabels = techLabels;
	}

	public IReadOnlyCollection<string> Makers => _makers;
	public IReadOnlyCollection<string> TechLabels => _techLabels;

	/// <param name="cards">Derived card inputs; indexes their makers, filed-under names and technology labels.</param>
	/// <param name="catalogueMakers">
	/// Raw manufacturer labels: the operator may name machines outside any layout these cards
	/// came from.
	/// </param>
	public static LibraryVocabulary From(
		IEnumerable<LibraryCard> cards,
		IEnumerable<string>? catalogueMakers = null)
	{
		ArgumentNullException.ThrowIfNull(cards);
		// Both sets ignore case, so "abc" and "ABC" are one maker. Catalogue names count even if
		// no card carries them.
		var makers = new HashSet<string>(catalogueMakers ?? [], StringComparer.OrdinalIgnoreCase);
		var techLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var card in cards)
		{
			makers.UnionWith(card.Makers);
			// Filed-under names are treated as makers, so they are recognised after maker: too.
			makers.UnionWith(card.FiledUnder);
			techLabels.UnionWith(card.TechLabels);
		}

		return new LibraryVocabulary(makers, techLabels);
	}

	public bool IsMaker(string text) => _makers.Contains(text);
	public bool IsTechLabel(string text) => _techLabels.Contains(text);
}
