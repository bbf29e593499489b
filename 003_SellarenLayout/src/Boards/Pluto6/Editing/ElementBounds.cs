namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// An element's axis-aligned bounds, immutable: the placement reasoner asks "where will this be if I accept?" and "does anything already sit there?", and
/// answering it by mutating the element would mean every candidate placement had to be undone afterwards. This is the value those questions are asked of.
/// </summary>
public readonly record struct ElementBounds(double X, double Y, double Width, double Height)
{
    /// <summary>Read off a layout element, which is how rules see the piece they are about to place.</summary>
    public static ElementBounds Of(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Copies the four values, so later edits to the element do not change these bounds.
        return new ElementBounds(element.X, element.Y, element.Width, element.Height);
    }

    public double Right => X + Width;

    public double Bottom => Y + Height;

    /// <summary>Applies these bounds to a <em>new</em> element, for previewing a placement without disturbing the one in place.</summary>
    public LayoutElement ApplyTo(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Copies the element through a with-expression, leaving the argument's own bounds as they
        // were.
        return element with { X = X, Y = Y, Width = Width, Height = Height };
    }

    /// <summary>
    /// Open overlap: edges that merely touch do not intersect, because abutting two elements is an ordinary layout rather than a collision.
    /// </summary>
    public bool Intersects(ElementBounds other)
        => X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
}
