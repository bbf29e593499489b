namespace Sellaren.Layout.Editing;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where a lamp's lit spots are on the lamp, and what dragging one does to the numbers under it.
/// </summary>
/// <remarks>
/// A spot is three numbers on the lamp's own box: its centre, its radius and its feather. A drag is computed
/// against the spot the press started from, and a press that never travels changes nothing.
/// </remarks>
public static class LampSpotGeometry
{
    /// <summary>The decimals the layout's own numbers are written to.</summary>
    public const int Decimals = 3;

    /// <summary>The smallest radius a drag of a spot may give it.</summary>
    public const double MinimumDragRadius = 0.01;

    /// <summary>
    /// The ellipse a spot draws on the machine view: centred where its <see cref="LampSpot.X"/> and
    /// <see cref="LampSpot.Y"/> put it, scaled by the aspect it is shown at.
    /// </summary>
    /// <param name="box">The lamp, device pixels.</param>
    /// <param name="spot">The spot, on the lamp's own box.</param>
    /// <param name="pictureAspect">
    /// The width over height of the picture the lit spot shows over, or <c>null</c> to use the lamp's own box.
    /// </param>
    public static LampSpotShape? Shape(ElementBounds box, LampSpot spot, double? pictureAspect = null)
    {
        System.ArgumentNullException.ThrowIfNull(spot);
        if (box.Width <= 0 || box.Height <= 0)
        {
            return null;
        }

        // An aspect that is missing, not finite or not positive falls back to the box's own width
        // over height.
        var aspect = pictureAspect is { } shown && double.IsFinite(shown) && shown > 0 ? shown : box.Width / box.Height;
        // Both axes scale to the shorter side. A 200×100 box gives 100 and 100, and a 100×200 box
        // also gives 100 and 100, so the spot is drawn round at the box's own aspect.
        var scale = Math.Min(aspect, 1d);

        return new LampSpotShape(
            box.X + (spot.X * box.Width),
            box.Y + (spot.Y * box.Height),
            scale * box.Width / aspect,
            scale * box.Height,
            spot.Radius,
            spot.Feather);
    }

    /// <summary>
    /// The drag handle on the spot's right rim, which changes its radius. Sits at least twice the tolerance
    /// from the centre.
    /// </summary>
    public static (double X, double Y) RadiusHandle(LampSpotShape shape, double tolerance) =>
        (shape.CentreX + Math.Max(shape.RadiusX, 2 * Math.Max(0, tolerance)), shape.CentreY);

    /// <summary>
    /// The drag handle on the inner rim's lower edge, which changes its feather (see <see cref="LampSpot.Feather"/>).
    /// </summary>
    public static (double X, double Y) FeatherHandle(LampSpotShape shape, double tolerance) =>
        (shape.CentreX, shape.CentreY + Math.Max(shape.InnerRadiusY, 2 * Math.Max(0, tolerance)));

    /// <summary>
    /// The ellipse whose inside presses a lit spot, and that <see cref="HitTest"/> recognises.
    /// </summary>
    public static (double RadiusX, double RadiusY) PressRadii(LampSpotShape shape, double tolerance)
    {
        // A negative tolerance counts as zero. The radii never drop below the tolerance, so a tiny
        // spot can still be pressed.
        var minimum = Math.Max(0, tolerance);
        return (Math.Max(shape.RadiusX, minimum), Math.Max(shape.RadiusY, minimum));
    }

    /// <summary>
    /// The spot and part under a point. The selected spot's handles are tried first; otherwise the spot whose
    /// patch holds the point and whose centre is nearest is moved, the selected one winning a tie.
    /// </summary>
    public static LampSpotHit? HitTest(IReadOnlyList<LampSpotShape?> shapes, int selected, double x, double y, double tolerance)
    {
        System.ArgumentNullException.ThrowIfNull(shapes);
        tolerance = Math.Max(0, tolerance);
        // A selected index out of range, or a selected shape that is null, skips the handles and
        // goes straight to the move test.
        if (selected >= 0 && selected < shapes.Count && shapes[selected] is { } held)
        {
            var radius = RadiusHandle(held, tolerance);
            var feather = FeatherHandle(held, tolerance);
            var radiusHit = WithinSquare(radius, x, y, tolerance);
            var featherHit = WithinSquare(feather, x, y, tolerance);
            // On a small spot both handle squares can hold the point. The nearer handle wins, and
            // the radius handle wins a tie.
            if (radiusHit && featherHit)
            {
                return new LampSpotHit(selected, Distance(radius, x, y) <= Distance(feather, x, y) ? LampSpotPart.Radius : LampSpotPart.Feather);
            }

            if (radiusHit)
            {
                return new LampSpotHit(selected, LampSpotPart.Radius);
            }

            if (featherHit)
            {
                return new LampSpotHit(selected, LampSpotPart.Feather);
            }
        }

        int? nearest = null;
        var distance = double.PositiveInfinity;
        for (var index = 0; index < shapes.Count; index++)
        {
            if (shapes[index] is not { } shape || !InsidePressPatch(shape, x, y, tolerance))
            {
                continue;
            }

            var from = Distance((shape.CentreX, shape.CentreY), x, y);
            // On an equal distance a later spot takes over, unless the one already held is the
            // selected spot. So among tied spots the selected one wins, and otherwise the last one
            // does.
            if (from < distance || (from == distance && nearest != selected))
            {
                nearest = index;
                distance = from;
            }
        }

        return nearest is { } hit ? new LampSpotHit(hit, LampSpotPart.Move) : null;
    }

    /// <summary>
    /// The spot a drag from <paramref name="press"/> to <paramref name="now"/> leaves behind, from the spot the
    /// press started on.
    /// </summary>
    /// <remarks>
    /// <paramref name="box"/> is the lamp's box in device pixels. A move writes only the coordinates that
    /// changed; a radius drag never goes below <see cref="MinimumDragRadius"/>.
    /// </remarks>
    public static LampSpot Drag(LampSpot start, LampSpotPart part, ElementBounds box, LampSpotShape shape, (double X, double Y) press, (double X, double Y) now)
    {
        // The shape must be the one drawn from start in the same box, because every result is
        // measured against it.
        System.ArgumentNullException.ThrowIfNull(start);
        // A press that never moves returns start as it was, so nothing gets rounded.
        if (press == now)
        {
            return start;
        }

        switch (part)
        {
            case LampSpotPart.Move:
                // A box with no size cannot convert pixels back to shares.
                if (box.Width <= 0 || box.Height <= 0)
                {
                    return start;
                }

                // An axis that did not move keeps start's exact value. With box X of 100, width
                // 200 and centre 200, a drag of +20 gives (220 − 100) / 200 = 0.6.
                return start with
                {
                    X = now.X == press.X ? start.X : Round((shape.CentreX + (now.X - press.X) - box.X) / box.Width),
                    Y = now.Y == press.Y ? start.Y : Round((shape.CentreY + (now.Y - press.Y) - box.Y) / box.Height),
                };
            case LampSpotPart.Radius:
                // The radius changes by the difference in reach between now and the press, so it
                // is relative to where the drag started.
                var radius = start.Radius + (shape.Reach(now.X, now.Y) - shape.Reach(press.X, press.Y));
                return start with { Radius = Round(Math.Max(MinimumDragRadius, radius)) };
            case LampSpotPart.Feather:
                // With no radius, the feather cannot be worked out from an inner radius.
                if (start.Radius <= 0)
                {
                    return start;
                }

                var inner = shape.InnerRadius + (shape.Reach(now.X, now.Y) - shape.Reach(press.X, press.Y));
                // Clamping keeps the feather between 0 and 1. A radius of 0.2 with an inner radius
                // of 0.05 gives a feather of 0.75.
                inner = Math.Clamp(inner, 0d, start.Radius);
                return start with { Feather = Round(1 - (inner / start.Radius)) };
            default:
                return start;
        }
    }

    /// <summary>
    /// Whether a point is inside a lit spot's patch, the ellipse of <see cref="PressRadii"/>.
    /// </summary>
    private static bool InsidePressPatch(LampSpotShape shape, double x, double y, double tolerance)
    {
        var (radiusX, radiusY) = PressRadii(shape, tolerance);
        // A NaN radius also fails this test, so no division by it happens.
        if (!(radiusX > 0) || !(radiusY > 0))
        {
            return false;
        }

        var dx = (x - shape.CentreX) / radiusX;
        var dy = (y - shape.CentreY) / radiusY;
        return (dx * dx) + (dy * dy) <= 1;
    }

    /// <summary>
    /// Whether a point is within the square of half-side <paramref name="half"/> around a handle.
    /// </summary>
    private static bool WithinSquare((double X, double Y) centre, double x, double y, double half) =>
        Math.Abs(x - centre.X) <= half && Math.Abs(y - centre.Y) <= half;

    private static double Distance((double X, double Y) from, double x, double y)
    {
        var dx = x - from.X;
        var dy = y - from.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Three decimals, midpoints away from zero; values that are not finite stay as they are.
    /// </summary>
    private static double Round(double value) =>
        double.IsFinite(value) ? Math.Round(value, Decimals, MidpointRounding.AwayFromZero) : value;
}
