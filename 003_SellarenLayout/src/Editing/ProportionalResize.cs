namespace Sellaren.Layout.Editing;

/// <summary>
/// Resizing a group the way a drawing program does: the whole stretches, and so does every member
/// inside it.
///
/// A resize has to do more than move members together, because a bounding box by itself says
/// nothing about shape: dragging one corner of a group of two would otherwise either skew one
/// member's aspect or leave the set overlapping. It needs only the plain member rectangles, which is
/// why it sits beside the rest of the editing model rather than reaching into WPF handles.
/// </summary>
public static class ProportionalResize
{
    /// <summary>
    /// The box that encloses a selection's members - what a selection's resize handles use as the
    /// reference. Throws when there are no members.
    /// </summary>
    public static ElementBounds Enclosing(IReadOnlyList<ElementBounds> members)
    {
        ArgumentNullException.ThrowIfNull(members);

        if (members.Count == 0)
        {
            throw new ArgumentException("A group needs at least one member.", nameof(members));
        }

        // An empty list was rejected above, so Min and Max always have something to work on.
        var left = members.Min(m => m.X);
        var top = members.Min(m => m.Y);
        var right = members.Max(m => m.Right);
        var bottom = members.Max(m => m.Bottom);
        return new ElementBounds(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Where a member lands when its enclosing box is stretched from one shape into another:
    /// the offset from the old box's corner carries over proportionally, and the size does too - so
    /// every member keeps its place relative to the rest.
    ///
    /// An axis along which the old box has no extent is not stretched.
    /// </summary>
    public static ElementBounds ScaleWithin(ElementBounds member, ElementBounds from, ElementBounds to)
    {
        // For example, stretching from a width of 200 to 300 gives 1.5, so a member 40 in with a
        // width of 60 lands 60 in with a width of 90. On an axis with zero width or height,
        // members keep their offset and size.
        var stretchX = from.Width > 0 ? to.Width / from.Width : 1;
        var stretchY = from.Height > 0 ? to.Height / from.Height : 1;

        return new ElementBounds(
            to.X + ((member.X - from.X) * stretchX),
            to.Y + ((member.Y - from.Y) * stretchY),
            member.Width * stretchX,
            member.Height * stretchY);
    }
}
