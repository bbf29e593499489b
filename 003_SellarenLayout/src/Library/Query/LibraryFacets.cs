using System.Globalization;

namespace Sellaren.Layout.Library.Query;

/// <summary>A facet's <i>whole</i> value set — which can be slightly wider than what the
/// card grid shows, as the version toggle narrows only the latter. This is because a panel
/// must not restructure itself around which cards are on screen; the grid does that
/// already. The version pill carries that signal instead (prototype parked that decision).</summary>
public sealed record FacetGroup(
    LibraryFacet Facet,
    IReadOnlyList<FacetValue> Values,
    int HiddenCount);

/// <summary>
/// Builds the sidebar's value lists. Pure over an already-queried card list: the prototype
/// computes the panel from the queried set and keeps zero-count ticked values visible so
/// the user can always see what's filtering them. Zero-count *unselected* values are
/// dropped — a facet showing a count of 0 that isn't one of the user's filters is noise.
/// </summary>
public static class LibraryFacets
{
    /// <summary>Makers show the busiest 7; the selected ones are forced visible so a
    /// ticked maker can never filter itself off the panel.</summary>
    public const int MakersShown = 7;

    // House order for the bands with more than one real cluster, so the panel reads
    // consistently wherever the user has been.
    private static readonly string[] TypeOrder = ["DX", "Classic", "Club", "Top box", "Player"];

    /// <summary>
    /// Status keys are display labels, so the order is built from the same labels.
    /// </summary>
    private static readonly string[] StatusOrder =
        [.. new[]
        {
            LibraryPlayStatus.Plays, LibraryPlayStatus.BootsOnly,
            LibraryPlayStatus.NotWorking, LibraryPlayStatus.NotTested,
        }.Select(LibraryPlayability.Label)];

    public static FacetGroup Compute(
        IReadOnlyList<LibraryCard> queried,
        FacetSelection selection,
        LibraryFacet facet,
        bool showAllMakers = false)
    {
        ArgumentNullException.ThrowIfNull(queried);
        ArgumentNullException.ThrowIfNull(selection);

        IReadOnlySet<string> selected = selection.Selected(facet);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var card in queried)
        {
            // Counts are "if you picked this, N cards match" — so each value is counted
            // against the *other* dimensions, not the current ones.
            bool other = selection.Matches(card, except: facet);
            foreach (var key in FacetSelection.ValuesOf(card, facet))
            {
                // Adding 0 still records the key, so a value carried only by cards that fail the
                // other filters keeps a row.
                counts[key] = counts.GetValueOrDefault(key) + (other ? 1 : 0);
                // The first card in query order that yields a label fixes the jackpot label; a
                // null result leaves the key open for a later card.
                if (facet == LibraryFacet.Jackpot && !labels.ContainsKey(key))
                {
                    string? label = JackpotLabel(card, key);
                    if (label is not null)
                    {
                        labels[key] = label;
                    }
                }
            }
        }

        // A ticked value with zero count is shown rather than silently vanishing.
        foreach (var sel in selected)
        {
            // TryAdd keeps any counted total; a ticked value on no card enters at 0. Keys compare
            // ignoring case, so a ticked value differing only in case merges with the counted one.
            counts.TryAdd(sel, 0);
        }

        // Jackpot, type and status keep a settled order regardless of counts, while the
        // rest re-rank by popularity. Count ties fall back to name so the panel never
        // reorders as the output narrows.
        IOrderedEnumerable<KeyValuePair<string, int>> ranked = facet switch
        {
            LibraryFacet.Jackpot => counts.OrderBy(kv =>
                long.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : long.MaxValue),
            LibraryFacet.Type => counts.OrderBy(kv => Array.IndexOf(TypeOrder, kv.Key)),
            LibraryFacet.Status => counts.OrderBy(kv => Array.IndexOf(StatusOrder, kv.Key)),
            _ => counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase),
        };

        var all = ranked
            .Select(kv => new FacetValue(kv.Key, LabelFor(facet, kv.Key, labels), kv.Value, selected.Contains(kv.Key)))
            .ToList();

        // Only the maker facet is trimmed; every other facet always returns its full list with a
        // hidden count of 0.
        if (facet != LibraryFacet.Maker || showAllMakers || all.Count <= MakersShown)
        {
            return new FacetGroup(facet, all, 0);
        }

        // Ticked makers past the cut are appended after the top 7, so the list can run longer than
        // MakersShown. With 10 makers and one ticked at rank 9, 8 are shown and HiddenCount is 2.
        var shown = all.Take(MakersShown).ToList();
        shown.AddRange(all.Skip(MakersShown).Where(v => v.Selected));
        return new FacetGroup(facet, shown, all.Count - shown.Count);
    }

    /// <summary>
    /// One group per facet, in enum declaration order.
    /// </summary>
    public static IReadOnlyList<FacetGroup> ComputeAll(
        IReadOnlyList<LibraryCard> queried, FacetSelection selection, bool showAllMakers = false) =>
        [.. Enum.GetValues<LibraryFacet>().Distinct().Select(f => Compute(queried, selection, f, showAllMakers))];

    /// <summary>The reconciliation's label for a jackpot key, when one generation words its
    /// table differently from another — a filter match may land on a different layout's
    /// cards, so the label has to be that layout's. Version label first: card probes fill
    /// versions before the primary, exactly as the detail's table reads its own cell.</summary>
    private static string? JackpotLabel(LibraryCard card, string key)
    {
        foreach (var version in card.Versions)
        {
            if (version.JackpotPence?.ToString(CultureInfo.InvariantCulture) == key)
            {
                // A matching version without a label falls through to the remaining versions and
                // then the card's own jackpot.
                if (version.JackpotLabel is { } label)
                {
                    return label;
                }
            }
        }
        if (card.JackpotPence?.ToString(CultureInfo.InvariantCulture) == key)
        {
            return card.JackpotLabel;
        }
        return null;
    }

    /// <summary>The value's display form — jackpot values are pence keys, shown as pounds.</summary>
    private static string LabelFor(LibraryFacet facet, string key, Dictionary<string, string> labels)
    {
        if (facet != LibraryFacet.Jackpot)
        {
            return key;
        }
        if (labels.TryGetValue(key, out var label))
        {
            // The machine's own wording where the reconciliation kept one — that is what
            // the user ticked a row of. Not every such label is a figure: "Bonus required"
            // is a standing condition lifted off its listing, formatting offered it as £0.
            return label;
        }
        // NumberStyles.None rejects signs, spaces and separators; such keys are shown as they are.
        if (!long.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var pence))
        {
            return key;
        }
        // 2500 gives "£25", 250 gives "£2.50" and 5 gives "£0.05".
        return pence % 100 == 0
            ? string.Create(CultureInfo.InvariantCulture, $"£{pence / 100}")
            // Currency culture: a pence total must not take on the reader's decimal style.
            : string.Create(CultureInfo.InvariantCulture, $"£{pence / 100}.{pence % 100:00}");
    }
}
