namespace Sellaren.Layout.Arcade;

/// <summary>Chooses the machines an arcade grid opens.</summary>
public static class ArcadeSelector
{
    /// <summary>
    /// Machines from <paramref name="pool"/> to add to <paramref name="selected"/> until it holds
    /// <paramref name="target"/>, drawn at random from those not yet selected.
    /// </summary>
    public static IReadOnlyList<ArcadeCandidate> Fill(
        IReadOnlyList<ArcadeCandidate> selected, IReadOnlyList<ArcadeCandidate> pool, int target, Random random)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(random);
        var free = pool.Where(candidate => !selected.Contains(candidate)).ToList();
        var added = new List<ArcadeCandidate>();
        while (selected.Count + added.Count < target && free.Count > 0)
        {
            int at = random.Next(free.Count);
            added.Add(free[at]);
            free.RemoveAt(at);
        }

        return added;
    }

    /// <summary>
    /// One machine for each of <paramref name="cells"/> cells: the selection in order, and where it is
    /// shorter than the grid, further cells from it drawn at random. Nothing when nothing is selected.
    /// </summary>
    public static IReadOnlyList<ArcadeCandidate> Expand(IReadOnlyList<ArcadeCandidate> selected, int cells, Random random)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(random);
        if (selected.Count == 0 || cells <= 0)
        {
            return [];
        }

        var expanded = selected.Take(cells).ToList();
        while (expanded.Count < cells)
        {
            expanded.Add(selected[random.Next(selected.Count)]);
        }

        return expanded;
    }
}
