namespace Sellaren.Layout;

/// <summary>
/// The outline of each lamp shape inside a (width, height) area.
///
/// Round shapes (Ellipse, Circle) carry no polygon; a shape with no outline holds no polygon at
/// all.
/// </summary>
public static class LampShapeOutline
{
    /// <summary>
    /// Half-extents of the hexagon, as fractions of the area's width and height.
    /// </summary>
    private const double HexHalfWidth = 0.433;
    private const double HexHalfHeight = 0.39;

    /// <summary>
    /// The shapes other than a rectangle, a bulb or a flat lamp.
    /// </summary>
    public static bool IsFigure(LampShape shape) =>
        shape != LampShape.Rectangle && shape != LampShape.Bulb && shape != LampShape.Flat;

    /// <summary>
    /// Whether the shape is drawn as an ellipse.
    /// </summary>
    public static bool IsRound(LampShape shape) =>
        shape == LampShape.Ellipse || shape == LampShape.Circle;

    /// <summary>
    /// The tight box of a round lamp fitted into a (width,height) area: the whole area for an
    /// Ellipse, a centred square on its shorter edge for a Circle. Anything else yields the area
    /// as given.
    /// </summary>
    public static (double X, double Y, double Width, double Height) Ellipse(
        LampShape shape, double width, double height)
    {
        // Ellipse and every non-round shape get the whole area.
        if (shape != LampShape.Circle)
        {
            return (0d, 0d, width, height);
        }

        // For example, a 100×60 area gives a 60-wide box at (20, 0).
        var diameter = Math.Min(width, height);
        return ((width - diameter) / 2d, (height - diameter) / 2d, diameter, diameter);
    }

    /// <summary>
    /// The shapes' outlines inside a (width,height) area. Empty for shapes with no outline.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Polygon(LampShape shape, double width, double height)
    {
        var right = width;
        var bottom = height;
        var cx = width / 2d;
        var cy = height / 2d;

        switch (shape)
        {
            case LampShape.Diamond:
                return new[] { (cx, 0d), (right, cy), (cx, bottom), (0d, cy) };
            case LampShape.Hexagon:
                // In a 100×100 area the hexagon spans x 6.7 to 93.3 and y 11 to 89, which leaves a
                // margin on every side.
                var halfWidth = HexHalfWidth * right;
                var halfHeight = HexHalfHeight * bottom;
                return new[] { (cx - halfWidth, cy), (cx - halfWidth / 2, cy - halfHeight),
                    (cx + halfWidth / 2, cy - halfHeight), (cx + halfWidth, cy),
                    (cx + halfWidth / 2, cy + halfHeight), (cx - halfWidth / 2, cy + halfHeight) };
            case LampShape.TriangleLeft:
                return new[] { (0d, cy), (right, 0d), (right, bottom) };
            case LampShape.TriangleRight:
                return new[] { (0d, 0d), (right, cy), (0d, bottom) };
            case LampShape.TriangleUp:
                return new[] { (cx, 0d), (right, bottom), (0d, bottom) };
            case LampShape.TriangleDown:
                return new[] { (0d, 0d), (right, 0d), (cx, bottom) };
            default:
                return Array.Empty<(double X, double Y)>();
        }
    }

    /// <summary>
    /// Whether a point falls inside a lamp shape — round shapes by their ellipse, figures by the
    /// even-odd rule over Polygon, and anything with no outline by the whole area.
    /// </summary>
    public static bool Contains(LampShape shape, double width, double height, double x, double y)
    {
        if (IsRound(shape))
        {
            var (left, top, w, h) = Ellipse(shape, width, height);

            // An empty or negative box holds no point, and returning here keeps the next lines
            // from dividing by zero.
            if (w <= 0d || h <= 0d)
            {
                return false;
            }

            // The scaling turns the ellipse into the unit circle, and a point on its edge counts
            // as inside.
            var rx = (x - left - w / 2d) / (w / 2d);
            var ry = (y - top - h / 2d) / (h / 2d);

            return rx * rx + ry * ry <= 1d;
        }

        var points = Polygon(shape, width, height);

        if (points.Count == 0)
        {
            // The left and top edges are inside and the right and bottom edges are not, so a
            // zero-size area holds nothing.
            return x >= 0d && y >= 0d && x < width && y < height;
        }

        var inside = false;

        // j trails i, so the first pass tests the closing edge from the last vertex back to the
        // first.
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            var (xi, yi) = points[i];
            var (xj, yj) = points[j];

            // The straddle test skips horizontal edges, so yj - yi is never zero in the division.
            // Each crossing to the right of the point flips the result.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
