namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// Matches imported ROMs against a DAT catalogue purely on checksums. Identity
/// is the CRC; names never enter this class, which is what lets a differently
/// named copy be recognised.
/// </summary>
public static class DatMatcher
{
    /// <summary>
    /// Scores a scrape against the catalogue from nothing but its ROMs'
    /// checksums. <paramref name="ownTitle"/> is consulted only to break a tie
    /// between sets that agree equally well, and is never required to match.
    /// </summary>
    public static DatMatch Score(
        IReadOnlyList<uint> crcs, string? ownTitle, DatCatalogue catalogue)
    {
        ArgumentNullException.ThrowIfNull(crcs);
        ArgumentNullException.ThrowIfNull(catalogue);
        // Reported apart from NoMatch, which means ROMs were read but none of them is catalogued.
        if (crcs.Count == 0) return DatMatch.NoRomFiles;

        var hits = crcs.Select(catalogue.SetsWithCrc).ToList();
        var recognised = hits.Where(h => h.Count > 0).ToList();
        if (recognised.Count == 0) return DatMatch.NoMatch;

        var ownKey = ownTitle is null ? string.Empty : Facts.NameTokens.TitleKey(ownTitle);

        // The sets that can account for every ROM that is recognised at all.
        var all = new HashSet<int>(recognised[0]);
        // Unrecognised ROMs are left out, so they never empty the intersection; they only lower
        // Exact to Majority below.
        foreach (var hit in recognised.Skip(1)) all.IntersectWith(hit);

        if (all.Count > 0)
        {
            var ranked = Rank(all, catalogue, ownKey);
            // Exact needs every ROM recognised. ranked is never empty here because all is not.
            return new DatMatch(recognised.Count == hits.Count
                    ? DatVerdict.Exact : DatVerdict.Majority,
                ranked[0], ranked.Skip(1).ToList());
        }

        var votes = new Dictionary<int, int>();
        foreach (var set in recognised.SelectMany(h => h)) votes[set] = votes.GetValueOrDefault(set) + 1;
        var best = votes.Values.Max();
        // Each set gets one vote per ROM whose CRC it carries. Candidates run by vote count,
        // highest first, then by Rank within equal counts.
        var candidates = votes.GroupBy(kv => kv.Value).OrderByDescending(g => g.Key)
            .SelectMany(g => Rank(g.Select(kv => kv.Key), catalogue, ownKey)).ToList();

        // A bare majority is not consensus: two singles against one is 67%, but
        // it is two wrong answers and one right one, and stamping the set the
        // people mislabelled would be worse than asking.
        if (best * 2 <= hits.Count)
            return new DatMatch(DatVerdict.Split, null, candidates);

        // Reached only when one set holds more than half of all ROMs, unrecognised ones included:
        // with 4 ROMs, 3 votes wins and 2 splits.
        return new DatMatch(DatVerdict.Majority, candidates[0], candidates.Skip(1).ToList());
    }

    /// <summary>
    /// Turns a verdict and the folder's recorded decisions into the set to
    /// stamp and whether a person asked for it. A confirmation wins over the
    /// verdict; of several it is the most recent, and its outcome is final.
    /// Only an explicit rejection of the candidate itself stands the system
    /// down for this scrape.
    /// </summary>
    public static (string? SetName, bool Decided) Apply(
        DatMatch match, IEnumerable<LibraryMatchDecision> decisions)
    {
        ArgumentNullException.ThrowIfNull(decisions);
        // Materialised once because the decisions are read twice.
        var all = decisions.ToList();
        var decided = all.Where(d => d.State == MatchDecisionState.Confirmed)
            .MaxBy(d => d.DecidedUtc);
        // A confirmation is returned even when the verdict never proposed it, or when the same set
        // is also rejected.
        if (decided is not null) return (decided.SetName, true);

        var chosen = match?.SetName;
        // The rejection must name the candidate exactly, compared ordinally; rejecting any other
        // set leaves the candidate standing.
        return chosen is null || all.Any(d =>
                d.State == MatchDecisionState.Rejected && d.SetName == chosen)
            ? (null, false)
            : (chosen, false);
    }

    /// <summary>
    /// One whose title is the folder's title first, then shorter name, then
    /// ordinal — so the same catalogue always yields the same candidate list.
    /// </summary>
    private static List<string> Rank(IEnumerable<int> sets, DatCatalogue catalogue, string ownKey)
        => sets.Select(i => catalogue.Sets[i])
            .OrderBy(s => ownKey.Length > 0 && Facts.NameTokens.TitleKey(s.Title) == ownKey ? 0 : 1)
            .ThenBy(s => s.Name.Length).ThenBy(s => s.Name, StringComparer.Ordinal)
            .Select(s => s.Name).ToList();
}
