using System.Globalization;

namespace Sellaren.Layout.Library.Query;

/// <summary>The chips chosen in the facet boxes: one set of keys per
/// <see cref="LibraryFacet"/>. <see cref="Matches(LibraryCard, LibraryFacet?)"/> is the
/// acceptance test: ANDed across facets, ORed within one.</summary>
public sealed class FacetSelection
{
    /// <summary>The chip values of the Type facet, taken from the card's classifier
    /// flags.</summary>
    public const string TypeDx = "DX";
    public const string TypeClassic = "Classic";
    public const string TypeClub = "Club";
    public const string TypeTopBox = "Top box";
    public const string TypePlayer = "Player";

    /// <summary>
    /// A facet's set is created on its first Toggle and stays, possibly empty, after its last chip
    /// is removed. IsEmpty and Snapshot therefore test the counts.
    /// </summary>
    private readonly Dictionary<LibraryFacet, HashSet<string>> _selected = new();

    public bool IsEmpty => _selected.Values.All(s => s.Count == 0);

    public IReadOnlySet<string> Selected(LibraryFacet facet)
        => _selected.TryGetValue(facet, out var set) ? set : new HashSet<string>();

    public void Toggle(LibraryFacet facet, string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!_selected.TryGetValue(facet, out var set))
        {
            // Keys compare ignoring case, so "dx" and "DX" are one chip, and Matches' Contains
            // accepts card values in either case.
            set = new(StringComparer.OrdinalIgnoreCase);
            _selected[facet] = set;
        }
        // Flips membership: toggling the same key twice leaves the facet as it was.
        if (!set.Remove(key)) set.Add(key);
    }

    public void Clear() => _selected.Clear();

    /// <remarks>Snapshots, not a live reference: a copy of every non-empty facet, its
    /// values sorted so two snapshots of the same selection agree.</remarks>
    public IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>> Snapshot()
        => _selected.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key,
                kv => (IReadOnlyList<string>)kv.Value.Order(StringComparer.OrdinalIgnoreCase).ToList());

    public static FacetSelection FromSnapshot(
        IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var selection = new FacetSelection();
        foreach (var (facet, values) in snapshot)
            foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
                selection.Toggle(facet, value);
        return selection;
    }

    /// <remarks>Also how a facet's own counts are computed — every card that would show were
    /// that facet emptied — so the boxes and the results always agree.</remarks>
    public bool Matches(LibraryCard card, LibraryFacet? except = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        foreach (var (facet, chosen) in _selected)
        {
            // An empty facet filters nothing. The excepted facet is ignored so its chip counts do
            // not collapse to the one chip already chosen.
            if (chosen.Count == 0 || facet == except) continue;
            // A card with no values for a chosen facet, such as no known jackpot, never matches
            // it.
            if (!ValuesOf(card, facet).Any(chosen.Contains)) return false;
        }
        return true;
    }

    /// <remarks><see cref="LibraryFacet.Board"/>'s values are the
    /// <see cref="LibraryCard.TechLabels"/> chips, so what the boxes offer and what the
    /// column shows cannot say different things.</remarks>
    public static IEnumerable<string> ValuesOf(LibraryCard card, LibraryFacet facet)
    {
        ArgumentNullException.ThrowIfNull(card);
        switch (facet)
        {
            case LibraryFacet.Source: return card.Sources;
            case LibraryFacet.Maker: return card.Makers;
            case LibraryFacet.Board: return card.TechLabels;
            case LibraryFacet.Jackpot:
                // Every layout's top prize; without those, the card's single jackpot,
                // and nothing when that is unknown too.
                return card.Jackpots.Count > 0
                    ? card.Jackpots.Select(p => p.ToString(CultureInfo.InvariantCulture))
                    : card.JackpotPence is { } pence
                        ? [pence.ToString(CultureInfo.InvariantCulture)]
                        : [];
            case LibraryFacet.Status:
                // `LibraryPlayability.Label` is the same words the Playability column
                // shows.
                return [LibraryPlayability.Label(card.PlayStatus)];
            // Any facet not listed above falls here and is treated as Type.
            default:
                // Type — the overlapping flags the card's classifier bits roll up to,
                // plus the linked unit it belongs to.
                List<string> types = new(3);
                if (card.IsDx) types.Add(TypeDx);
                if (card.IsClassic) types.Add(TypeClassic);
                if (card.IsClub) types.Add(TypeClub);
                // A card gets at most one linked-unit chip.
                if (card.Linked == LinkedUnit.TopBox) types.Add(TypeTopBox);
                else if (card.Linked == LinkedUnit.Player) types.Add(TypePlayer);
                return types;
        }
    }
}
