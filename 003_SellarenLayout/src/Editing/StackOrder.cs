namespace Sellaren.Layout.Editing;

/// <summary>Rearrangements of a stacking order a selection of elements can be sent through, screen-free
/// so the reordering logic is testable without the WPF surface. The orders are plain sequences with the
/// back first and the front last.</summary>
public static class StackOrder
{
    /// <summary>The order with the selected items brought to the end that <paramref name="toFront"/> names,
    /// the selected items keeping their order between themselves and so do the rest.</summary>
    public static List<T> ToEnd<T>(IReadOnlyList<T> order, ICollection<T> selected, bool toFront)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(selected);
        // Items in the selection that are not in the order are ignored, and the chosen items keep
        // their stacking order rather than the selection's order.
        List<T> chosen = order.Where(selected.Contains).ToList();
        List<T> rest = order.Where(item => !selected.Contains(item)).ToList();
        // The back comes first, so the front is the end. For example, [a, b, c, d] with {b, d}
        // sent to the front gives [a, c, b, d].
        return toFront ? [.. rest, .. chosen] : [.. chosen, .. rest];
    }

    /// <summary>Puts the items back at their original indices among <paramref name="rest"/>, lowest first
    /// so each insertion lands where it stood. This is what <i>undo</i> of a whole-selection reorder does.</summary>
    public static List<T> Reinsert<T>(IReadOnlyList<T> rest, IReadOnlyList<(T Item, int Index)> items)
    {
        ArgumentNullException.ThrowIfNull(rest);
        ArgumentNullException.ThrowIfNull(items);
        var result = rest.ToList();
        // Ascending order matters, because each later index counts the items already put back. For
        // example, rest [a, c] with (b, 1) and (d, 3) gives [a, b, c, d]. An index out of range
        // lands at the nearer end.
        foreach ((T item, int index) in items.OrderBy(entry => entry.Index))
        {
            result.Insert(Math.Clamp(index, 0, result.Count), item);
        }
        return result;
    }

    /// <summary>The order with each selected item moved one place towards the front (<paramref name="forward"/>)
    /// or the back, swapping with an unselected neighbour; a selected item against another selected one or
    /// against the end stays put.</summary>
    public static List<T> ByOne<T>(IReadOnlyList<T> order, ICollection<T> selected, bool forward)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(selected);
        var result = order.ToList();
        if (forward)
        {
            // Scanning from the front end lets a run of selected items move as a block. For
            // example, [s1, s2, x] becomes [x, s1, s2], whereas scanning the other way would move
            // only s2.
            for (int i = result.Count - 2; i >= 0; i--)
            {
                if (selected.Contains(result[i]) && !selected.Contains(result[i + 1]))
                    (result[i], result[i + 1]) = (result[i + 1], result[i]);
            }
        }
        else
        {
            // This mirrors the forward scan from the back end, so a selected run steps back
            // together.
            for (int i = 1; i < result.Count; i++)
            {
                if (selected.Contains(result[i]) && !selected.Contains(result[i - 1]))
                    (result[i], result[i - 1]) = (result[i - 1], result[i]);
            }
        }
        return result;
    }
}
