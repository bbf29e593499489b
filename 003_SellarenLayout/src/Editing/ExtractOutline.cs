using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Editing
{
    /// <summary>
    /// The pure geometry of a manual extraction: closing the ring, measuring it,
    /// and turning it into crop pixels.
    /// </summary>
    /// <remarks>
    /// Points are in the element's <b>unit</b> space, exactly as the layout
    /// stores its boxes; only the snap tolerance is in <b>screen pixels</b>.
    /// </remarks>
    public static class ExtractOutline
    {
        /// <summary>
        /// How close, in screen pixels at <b>1× zoom</b>, a cursor must come
        /// to the loop's first point to close it.
        /// </summary>
        public const double SnapRadiusPixels = 8.0;

        /// <summary>
        /// The fewest vertices a closed outline may have — what
        /// <see cref="CanClose"/> checks.
        /// </summary>
        public const int MinimumPoints = 3;

        /// <summary>
        /// The simplification tolerance, in <b>screen pixels at 1× zoom</b>,
        /// for <see cref="Simplify"/>.
        /// </summary>
        public const double SimplifyTolerancePixels = 0.75;

        /// <summary>
        /// Whether the pointer has come back within
        /// <paramref name="radiusPixels"/> (scaled by
        /// <paramref name="unitsPerScreenPixel"/>) of the loop's first
        /// point — the gesture that closes the outline.
        /// </summary>
        public static bool IsInSnapRange(
            (double X, double Y) first, (double X, double Y) pointer,
            double unitsPerScreenPixel, double radiusPixels = SnapRadiusPixels)
        {
            // The radius is converted from screen pixels to units, so the closing target stays the
            // same size on screen at any zoom. At 2× zoom (0.5 units per pixel), 8 pixels is 4
            // units. A zero, negative or non-finite scale counts as 1.
            double radius = radiusPixels * PositiveScale(unitsPerScreenPixel);
            // This is inclusive: a pointer exactly on the radius closes the loop.
            return Distance(first, pointer) <= radius;
        }

        /// <summary>
        /// Whether <paramref name="points"/> may be closed into a loop: at
        /// least three vertices enclosing a non-zero area.
        /// </summary>
        public static bool CanClose(IReadOnlyList<(double X, double Y)> points)
        {
            ArgumentNullException.ThrowIfNull(points);
            // The area test rejects degenerate loops, such as three collinear points or a repeated
            // point, which pass the count check but enclose nothing.
            return points.Count >= MinimumPoints && Area(points) > 1e-9;
        }

        /// <summary>
        /// The area of the polygon outlined by <paramref name="points"/>,
        /// either winding (the shoelace formula's absolute value).
        /// </summary>
        public static double Area(IReadOnlyList<(double X, double Y)> points)
        {
            ArgumentNullException.ThrowIfNull(points);
            if (points.Count < MinimumPoints)
                return 0.0;

            double twice = 0.0;
            // j starts at the last point, so the closing edge from last back to first is included
            // without the caller repeating the first point. Example: (0,0),(1,0),(1,1),(0,1) sums
            // to 2, giving area 1. Reversed, it sums to -2, which Abs folds to the same area.
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                twice += points[j].X * points[i].Y - points[i].X * points[j].Y;
            }
            return Math.Abs(twice) / 2.0;
        }

        /// <summary>
        /// The tightest box holding <paramref name="points"/>.
        /// </summary>
        public static ElementBounds Bounds(IReadOnlyList<(double X, double Y)> points)
        {
            ArgumentNullException.ThrowIfNull(points);
            if (points.Count == 0)
                throw new ArgumentException("An outline with no points has no bounds.", nameof(points));

            // The infinite seeds let the first point set all four edges. A single point gives a
            // zero-size box at that point.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var (x, y) in points)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
            return new ElementBounds(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// <paramref name="points"/> with every point the outline could do
        /// without removed (Ramer–Douglas–Peucker with a perpendicular
        /// tolerance).
        /// </summary>
        /// <remarks>
        /// The first and last points are always kept. Fewer than three
        /// points, or a non-positive tolerance, return a copy unchanged.
        /// </remarks>
        public static IReadOnlyList<(double X, double Y)> Simplify(
            IReadOnlyList<(double X, double Y)> points, double tolerance)
        {
            ArgumentNullException.ThrowIfNull(points);
            // The negated comparison also catches a NaN tolerance. A copy is returned, never the
            // input list itself.
            if (points.Count < MinimumPoints || !(tolerance > 0.0))
                return points.ToArray();

            var keep = new bool[points.Count];
            keep[0] = keep[^1] = true;
            // An explicit stack of index ranges keeps the split depth off the call stack for long
            // traces. Keep flags are set by index, so the order in which ranges pop does not
            // change the result.
            var ranges = new Stack<(int From, int To)>();
            ranges.Push((0, points.Count - 1));
            while (ranges.Count > 0)
            {
                var (from, to) = ranges.Pop();
                double worst = -1.0;
                int worstIndex = -1;
                // Only points strictly between the ends are tested. A range of two adjacent points
                // finds none, leaves worstIndex at -1 and stops splitting.
                for (int i = from + 1; i < to; i++)
                {
                    double distance = DistanceToSegment(points[i], points[from], points[to]);
                    if (distance > worst)
                    {
                        worst = distance;
                        worstIndex = i;
                    }
                }
                // The comparison is strictly greater, so a point exactly at the tolerance is
                // dropped.
                if (worstIndex >= 0 && worst > tolerance)
                {
                    keep[worstIndex] = true;
                    ranges.Push((from, worstIndex));
                    ranges.Push((worstIndex, to));
                }
            }

            // Walking the flags keeps the survivors in their original order.
            var kept = new List<(double X, double Y)>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keep[i])
                    kept.Add(points[i]);
            }
            return kept;
        }

        /// <summary>
        /// Converts a unit-space outline into pixel coordinates of the
        /// cropped image.
        /// </summary>
        /// <remarks>
        /// The inverse of <see cref="PhotoAnchorGeometry.DisplayedImageBounds"/>,
        /// with the crop origin subtracted.
        /// </remarks>
        public static IReadOnlyList<(double X, double Y)> ToCropPixels(
            IReadOnlyList<(double X, double Y)> points,
            double elementX, double elementY, double elementWidth, double elementHeight,
            ImageFit fit, uint pixelWidth, uint pixelHeight, int cropX, int cropY)
        {
            ArgumentNullException.ThrowIfNull(points);
            (double ix, double iy, double iw, double ih) =
                PhotoAnchorGeometry.DisplayedImageBounds(elementWidth, elementHeight, fit, pixelWidth, pixelHeight);
            // This is image pixels per displayed unit. A zero displayed size gives 0, collapsing
            // every point to (-cropX, -cropY) instead of dividing by zero. Example: 400 px shown
            // across 200 units gives 2, so a point 10 units into the image lands at 20 - cropX.
            double pixelsPerX = iw > 0.0 ? pixelWidth / iw : 0.0;
            double pixelsPerY = ih > 0.0 ? pixelHeight / ih : 0.0;
            var cropped = new (double X, double Y)[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                // DisplayedImageBounds is given only the element's size, so its offset is
                // element-relative. The element origin comes off first, then the image offset, and
                // the crop origin after scaling.
                cropped[i] = (
                    (points[i].X - elementX - ix) * pixelsPerX - cropX,
                    (points[i].Y - elementY - iy) * pixelsPerY - cropY);
            }
            return cropped;
        }

        /// <summary>Euclidean distance between two unit-space points.</summary>
        public static double Distance((double X, double Y) a, (double X, double Y) b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// How many element units one screen pixel spans, guarded: anything
        /// but a finite positive scale counts as 1.
        /// </summary>
        internal static double PositiveScale(double unitsPerScreenPixel) =>
            unitsPerScreenPixel is > 0 and not double.NaN && unitsPerScreenPixel != double.PositiveInfinity
                ? unitsPerScreenPixel
                : 1.0;

        /// <summary>
        /// Distance from <paramref name="p"/> to the segment
        /// <paramref name="a"/>–<paramref name="b"/>, clamped to its ends.
        /// </summary>
        private static double DistanceToSegment((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            // A zero-length segment, such as a range whose first and last points coincide, falls
            // back to plain point distance.
            if (lengthSquared == 0.0)
                return Distance(p, a);
            // t is the projection along the segment, clamped so that points past either end
            // measure to that end.
            double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
            return Distance(p, (a.X + t * dx, a.Y + t * dy));
        }
    }
}
