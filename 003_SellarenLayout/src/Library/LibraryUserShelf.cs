using Sellaren.Layout.Library.Query;

namespace Sellaren.Layout.Library;

/// <summary>One user-made shelf in the library sidebar.</summary>
public sealed record LibraryUserShelf
{
	/// <summary>
	/// Id, Name and Kind must be set when the shelf is created. Query and Facets start empty rather
	/// than null when left unset.
	/// </summary>
	public required long Id { get; init; }

	public required string Name { get; init; }

	public required LibraryShelfKind Kind { get; init; }

	/// <summary>The searchable shelf's free text.</summary>
	public string Query { get; init; } = string.Empty;

	/// <summary>The searchable shelf's facet groups.</summary>
	public IReadOnlyList<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>> Facets { get; init; } =
		Array.Empty<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>>();

	public LibraryShelfLaunch Launch { get; init; }

	/// <summary>The sort key the sidebar orders shelves by.</summary>
	public int Position { get; init; }

	public DateTime CreatedUtc { get; init; }
}
