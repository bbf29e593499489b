namespace Sellaren.Layout.Editing;

/// <summary>Where an element sits and how big it is — the geometry an editing step reads and moves.</summary>
/// <remarks>
/// A tiles vocabulary: Layout works in tiles and the editor scales positions for display.
/// The editors' own steps — arrow-key nudge, align — can measure and move an element
/// without each inventing its own four-field shape.
/// </remarks>
public readonly record struct ElementBounds(double X, double Y, double Width, double Height)
{
    /// <summary>An element's bounding box, in tiles.</summary>
    public static ElementBounds Of(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return new ElementBounds(element.X, element.Y, element.Width, element.Height);
    }

    /// <summary>
    /// With X 3 and Width 2, Right is 5.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// <paramref name="element"/> moved and resized to this box — every other property
    /// untouched. The change lands through the model's <c>with</c>-copy rather than a mutable field.
    /// </summary>
    public LayoutElement ApplyTo(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A with-copy keeps the element's runtime type, so a button stays a button and only the
        // four geometry fields change.
        return element with { X = X, Y = Y, Width = Width, Height = Height };
    }

    /// <summary>True when the two boxes overlap.</summary>
    public bool Intersects(ElementBounds other) =>
        X < other.Right && Right > other.X
        && Y < other.Bottom && Bottom > other.Y;
}
