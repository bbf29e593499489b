using System.Globalization;

namespace Sellaren.Layout.Library.Query;

/// <summary>
/// The shelves that ship with the app.
///
/// Every one of them is just a saved search with an id, a name and a query, so there is no
/// second kind of shelf to get wrong.
/// </summary>
public static class LibraryShelves
{
	// Marks a user's own shelf, so its id never collides with a built-in one.
	public const string UserIdPrefix = "user:";

	/// <summary>
	/// A list or a filter the user wrote, as a shelf.
	///
	/// A list becomes the query `shelf:&lt;id&gt;` and nothing else; a filter keeps its own query
	/// and the facets it was saved with.
	/// </summary>
	public static LibraryShelf ForUser(LibraryUserShelf shelf)
	{
		ArgumentNullException.ThrowIfNull(shelf);
		bool list = shelf.Kind == LibraryShelfKind.List;

		// Ids are formatted with the invariant culture, so shelf 12 is always "user:12", with the
		// list query "shelf:12", whatever the locale.
		return new LibraryShelf(
			Id: UserIdPrefix + shelf.Id.ToString(CultureInfo.InvariantCulture),
			Label: shelf.Name,
			// A list is found by its id; a filter runs its own query.
			Query: list ? "shelf:" + shelf.Id.ToString(CultureInfo.InvariantCulture) : shelf.Query)
		{
			UserShelfId = shelf.Id,
			Kind = shelf.Kind,

			// A list is one fixed thing by definition, so there is nothing for a facet to
			// narrow.
			Facets = list
				? new List<FacetSelection>()
				: shelf.Facets.Select(FacetSelection.FromSnapshot).ToList()
		};
	}

	/// <summary>
	/// The query a shelf actually runs for what the reader typed into its scoped box.
	///
	/// The typed words are appended to the shelf's own query, so they narrow it. Nothing
	/// typed means the shelf's query as it stands.
	/// </summary>
	public static string Combine(LibraryShelf shelf, string typed)
	{
		ArgumentNullException.ThrowIfNull(shelf);

		// Whitespace-only text counts as nothing typed. The shelf's query comes back exactly as
		// stored.
		if (string.IsNullOrWhiteSpace(typed))
		{
			return shelf.Query;
		}

		// Trim drops the leading space when the shelf's query is empty, so All with "red" typed
		// gives "red".
		return (shelf.Query + " " + typed).Trim();
	}

	/// <summary>
	/// How a shelf decides which of its matches to show first.
	///
	/// Presentation only - `recent` and `added` differ by which date they sort by, not
	/// by what matches. Every other shelf keeps the order it was given.
	/// </summary>
	public static IReadOnlyList<LibraryCard> Order(LibraryShelf shelf, IReadOnlyList<LibraryCard> cards)
	{
		ArgumentNullException.ThrowIfNull(shelf);
		ArgumentNullException.ThrowIfNull(cards);

		// Compared by id rather than by instance, so an equal shelf built elsewhere sorts the
		// same. Newest dates come first.
		if (shelf.Id == Recent.Id)
		{
			return cards.OrderByDescending(c => c.LastOpenedUtc).ToList();
		}

		if (shelf.Id == Added.Id)
		{
			return cards.OrderByDescending(c => c.AddedUtc).ToList();
		}

		// Any other shelf gets back the very list it passed in, not a copy.
		return cards;
	}

	/// <summary>
	/// With an empty query, anything typed into All becomes the whole query.
	/// </summary>
	public static LibraryShelf All { get; } = new("all", "All machines", string.Empty);

	public static LibraryShelf Plays { get; } = new("plays", "Plays in SELLAREN", "plays");
	public static LibraryShelf Recent { get; } = new("recent", "Recently played", "recent");
	public static LibraryShelf Favourites { get; } = new("fav", "Favourites", "fav");
	public static LibraryShelf Dx { get; } = new("dx", "DX", "dx");
	public static LibraryShelf Club { get; } = new("club", "Club", "club");
	public static LibraryShelf Unplayed { get; } = new("unplayed", "Unplayed", "unplayed");
	public static LibraryShelf Cloud { get; } = new("cloud", "In the cloud", "cloud");
	public static LibraryShelf Duplicates { get; } = new("dupes", "Duplicates", "dupes");
	public static LibraryShelf Added { get; } = new("added", "Recently added", "added");

	/// <summary>
	/// The archived machines, listed last in <see cref="BuiltIn"/>.
	/// </summary>
	public static LibraryShelf Archive { get; } = new("archived", "Archive", "archived");

	/// <summary>
	/// The ones the shelves page shows as its Built-ins section.
	/// </summary>
	public static IReadOnlyList<LibraryShelf> BuiltIn { get; } =
	[
		All,
		Plays,
		Recent,
		Added,
		Favourites,
		Dx,
		Club,
		Unplayed,
		Cloud,
		Duplicates,
		Archive
	];
}
