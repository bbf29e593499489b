/*
 * Repeats the picked candidates round-robin until the requested number of cells is filled.
 */
namespace Sellaren.Layout.Boards.Pluto6.Format.Modes;

public static class ArcadeSelector
{
    public static IReadOnlyList<ArcadeCandidate> Fill(
        IReadOnlyList<ArcadeCandidate> picked,
        int cells)
    {
        ArgumentNullException.ThrowIfNull(picked);
        if (cells <= 0 || picked.Count == 0)
            return [];

        var filled = new List<ArcadeCandidate>(cells);
        // Three picks over five cells give picks 0, 1, 2, 0, 1. Empty picks or zero cells give an
        // empty list.
        for (var cell = 0; cell < cells; cell++)
            filled.Add(picked[cell % picked.Count]);
        return filled;
    }
}
