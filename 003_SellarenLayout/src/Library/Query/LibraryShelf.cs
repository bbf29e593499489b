using Sellaren.Layout.Library.Query;

namespace Sellaren.Layout.Library.Query;

/// <summary>
/// A named cut through the library that narrows the grid to its query.
/// </summary>
public sealed record LibraryShelf(string Id, string Label, string Query)
{
    /// <summary>
    /// Which saved shelf this row came from, when it was not one of the
    /// built-in groupings.
    /// </summary>
    public long? UserShelfId { get; init; }

    /// <summary>
    /// How the list is maintained — or <c>null</c> for a built-in grouping,
    /// which is not a persisted list at all.
    /// </summary>
    public LibraryShelfKind? Kind { get; init; }

    /// <summary>
    /// Facets that narrow the shelf on top of its query.
    /// </summary>
    public IReadOnlyList<FacetSelection> Facets { get; init; } = Array.Empty<FacetSelection>();

    /// <summary>
    /// Does a card pass every checked facet? <see cref="FacetSelection.Matches"/>
    /// does the per-row work.
    /// </summary>
    public bool MatchesFacets(LibraryCard card)
        => Facets.All(f => f.Matches(card, null));
}
