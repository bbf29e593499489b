namespace Sellaren.Layout.Editing;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Joins the cells of one multi-lamp into a single plain lamp over the same spot, and splits one back apart.
/// </summary>
public static class LampMerge
{
    /// <summary>
    /// Fewer is not a merge: a "merged" lamp of one is just that lamp.
    /// </summary>
    public const int MinimumMembers = 2;

    /// <summary>
    /// Why these lamps cannot be merged, or <c>null</c> when they can.
    /// </summary>
    public static string WhyNot(IReadOnlyList<LampElement> members)
    {
        System.ArgumentNullException.ThrowIfNull(members);
        if (members.Count < MinimumMembers)
        {
            return "Select at least two lamps to merge them.";
        }

        // Every member must sit on one board; the merged element keeps the first member's board
        // index.
        if (members.Select(member => member.BoardIndex).Distinct().Count() > 1)
        {
            return "Merged lamps must all belong to the same board.";
        }

        // Unbound members are left out, so bound and unbound lamps can merge as long as no two
        // different bindings remain.
        List<LampBinding> lamps = members.Select(member => member.Lamp).Where(IsBound).Distinct().ToList();
        if (lamps.Count > 1)
        {
            return "Merged lamps must light from the same lamp: these light from " + string.Join(", ", lamps.Select(Describe)) + ".";
        }

        // A member with no width or height would have no share of the union to become a cell.
        if (members.Any(member => member.Width <= 0 || member.Height <= 0))
        {
            return "One of the lamps has no size to merge.";
        }

        // A null or empty line list passes; only a lamp that actually carries lines is refused.
        if (members.Any(member => member.Lines is { Count: > 0 }))
        {
            return "A lamp lit by several lines cannot be merged.";
        }

        return null;
    }

    /// <summary>
    /// One element over all of them: the first member marked as merged, the first bound lamp, the union of
    /// their boxes, and a cell of its own for each member.
    /// </summary>
    /// <exception cref="System.ArgumentException"><c>members</c> cannot be merged; check <see cref="WhyNot"/> first.</exception>
    public static MergeResult Merge(IReadOnlyList<LampElement> members)
    {
        // This also throws on null members, through the check at the top of WhyNot.
        string refused = WhyNot(members);
        if (refused != null)
        {
            throw new System.ArgumentException(refused, nameof(members));
        }

        ElementBounds box = Union(members.Select(ElementBounds.Of));
        var cells = new List<LampCell>();
        foreach (LampElement member in members)
        {
            ElementBounds bounds = ElementBounds.Of(member);
            // A member that is already a merge keeps its cells. Each one is placed in that
            // member's own box first, then rescaled to the new union.
            IReadOnlyList<LampCell> own = member.Cells;
            if (own is { Count: > 0 })
            {
                // A member that is itself a merged lamp contributes its own cells.
                foreach (LampCell cell in own)
                {
                    cells.Add(ToCell(CellBounds(bounds, cell), box));
                }

                continue;
            }

            // Members at (0, 0, 10, 10) and (10, 0, 10, 10) make a union of (0, 0, 20, 10), so the
            // second becomes the cell (0.5, 0, 0.5, 1). A union with no width or height gives zero
            // shares instead of dividing by zero.
            cells.Add(ToCell(bounds, box));
        }

        LampElement first = members[0];
        // Everything not listed here comes from the first member. The name gets the "Merged "
        // prefix once, so re-merging does not stack it, and an empty or null name stays as it is.
        LampElement element = first with
        {
            Id = ElementId.New(),
            Name = first.Name is { Length: > 0 } name && !name.StartsWith("Merged", System.StringComparison.Ordinal) ? "Merged " + name : first.Name,
            Lamp = members.Select(member => member.Lamp).FirstOrDefault(IsBound) ?? first.Lamp,
            X = box.X,
            Y = box.Y,
            Width = box.Width,
            Height = box.Height,
            Cells = cells,

            // The merged lamp carries no artwork or anchor of its own.
            OnImage = null,
            OffImage = null,
            PhotoAnchor = null,
        };

        // The flags report the artwork and anchors that were dropped, so the caller can say so.
        return new MergeResult(
            element,
            members.Any(member => !string.IsNullOrEmpty(member.OnImage) || !string.IsNullOrEmpty(member.OffImage)),
            members.Any(member => member.PhotoAnchor is not null));
    }

    /// <summary>
    /// The merged lamp's non-empty cells back as that many lamps; a lamp without cells has nothing to split and
    /// comes back unchanged, since it was never a merge.
    /// </summary>
    public static IReadOnlyList<LampElement> Split(LampElement merged)
    {
        System.ArgumentNullException.ThrowIfNull(merged);
        IReadOnlyList<LampCell> cells = merged.Cells;
        // Null and empty cell lists both mean there is nothing to split.
        if (cells is not { Count: > 0 })
        {
            return [merged];
        }

        ElementBounds box = ElementBounds.Of(merged);
        var lamps = new List<LampElement>(cells.Count);
        var ordinal = 0;
        foreach (LampCell cell in cells)
        {
            if (!cell.IsEmpty)
            {
                // Only non-empty cells are counted, so the split lamps are numbered 1 to n with no
                // gaps.
                ordinal++;

                ElementBounds bounds = CellBounds(box, cell);
                // "Merged Start" splits into "Start 1", "Start 2" and so on.
                lamps.Add(merged with
                {
                    Id = ElementId.New(),
                    Name = merged.Name is { Length: > 0 } name ? name.Replace("Merged ", string.Empty, System.StringComparison.Ordinal) + " " + ordinal.ToString(CultureInfo.InvariantCulture) : merged.Name,
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Cells = null,
                    OnImage = null,
                    OffImage = null,
                    PhotoAnchor = null,
                });
            }
        }

        // A merge whose cells are all empty comes back as one lamp with its cells cleared.
        return lamps.Count > 0 ? lamps : [merged with { Cells = null }];
    }

    /// <summary>Where a cell's share of its group's box falls.</summary>
    public static ElementBounds CellBounds(ElementBounds box, LampCell cell)
    {
        System.ArgumentNullException.ThrowIfNull(cell);
        // The box (100, 50, 200, 40) with the cell (0.5, 0, 0.5, 1) gives (200, 50, 100, 40).
        return new ElementBounds(
            box.X + (cell.X * box.Width),
            box.Y + (cell.Y * box.Height),
            cell.Width * box.Width,
            cell.Height * box.Height);
    }

    /// <summary>The box containing all of the boxes; empty when there are none.</summary>
    public static ElementBounds Union(IEnumerable<ElementBounds> boxes)
    {
        System.ArgumentNullException.ThrowIfNull(boxes);
        // The edges start at the extremes, so the first box sets all four.
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;
        var any = false;
        foreach (ElementBounds bounds in boxes)
        {
            any = true;
            left = System.Math.Min(left, bounds.X);
            top = System.Math.Min(top, bounds.Y);
            right = System.Math.Max(right, bounds.X + bounds.Width);
            bottom = System.Math.Max(bottom, bounds.Y + bounds.Height);
        }

        // With no boxes the result is the default, all zeros, not the extreme values.
        return any ? new ElementBounds(left, top, right - left, bottom - top) : default;
    }

    /// <summary>Whether a binding names one: only an empty name leaves it unbound.</summary>
    public static bool IsBound(LampBinding binding) => !string.Equals(binding.Name, string.Empty, System.StringComparison.Ordinal);

    /// <summary>
    /// The LED number comes first, then the name, then the port as two hex digits and the bit, for
    /// example "port 0x10 bit 6".
    /// </summary>
    private static string Describe(LampBinding binding) => binding.Led is { } led ? "LED " + led.ToString(CultureInfo.InvariantCulture) : binding.Name ?? ("port 0x" + binding.Port.ToString("X2", CultureInfo.InvariantCulture) + " bit " + binding.Bit.ToString(CultureInfo.InvariantCulture));

    /// <summary>A member's box as a share of the union it becomes.</summary>
    private static LampCell ToCell(ElementBounds box, ElementBounds union) => new()
    {
        X = union.Width > 0 ? (box.X - union.X) / union.Width : 0,
        Y = union.Height > 0 ? (box.Y - union.Y) / union.Height : 0,
        Width = union.Width > 0 ? box.Width / union.Width : 0,
        Height = union.Height > 0 ? box.Height / union.Height : 0,
    };
}
