using System;

namespace Sellaren.Layout.Editing
{
    /// <summary>
    /// The layout editor's 8-unit snap and grid, as pure geometry.
    /// </summary>
    /// <remarks>
    /// The snap rounds to the <b>nearest</b> multiple, the default pitch is
    /// 8 units, and a non-positive pitch is an identity, not a division by
    /// zero.
    /// </remarks>
    public static class GridSnap
    {
        /// <summary>
        /// The default snap pitch.
        /// </summary>
        public const double DefaultStep = 8.0;

        /// <summary>
        /// <paramref name="value"/> rounded to the nearest multiple of
        /// <paramref name="step"/>; a non-positive (or non-finite) step
        /// leaves it unchanged.
        /// </summary>
        /// <remarks>
        /// A value exactly between two multiples is rounded away from zero.
        /// </remarks>
        public static double Snap(double value, double step = DefaultStep)
        {
            // A non-finite value passes through unchanged, and a zero or NaN step is caught here
            // instead of being divided by.
            if (step <= 0.0 || !double.IsFinite(value) || !double.IsFinite(step))
                return value;
            // Example with step 8: 11 gives 8, 12 gives 16, and -12 gives -16.
            return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>
        /// <paramref name="bounds"/> with its <b>position</b> snapped and its
        /// size left alone.
        /// </summary>
        public static ElementBounds SnapPosition(ElementBounds bounds, double step = DefaultStep) =>
            bounds with { X = Snap(bounds.X, step), Y = Snap(bounds.Y, step) };

        /// <summary>
        /// <paramref name="bounds"/> with both corners snapped and the size
        /// re-derived from them, for callers that resize <b>and</b> snap in
        /// one step.
        /// </summary>
        /// <remarks>
        /// Width and height are floored at one pitch, so the box never
        /// inverts. A non-positive or non-finite pitch leaves the box
        /// unchanged.
        /// </remarks>
        public static ElementBounds SnapBox(ElementBounds bounds, double step = DefaultStep)
        {
            if (step <= 0.0 || !double.IsFinite(step))
                return bounds;
            double left = Snap(bounds.X, step);
            double top = Snap(bounds.Y, step);
            // The right and bottom edges are snapped on their own, not the size, so both edges
            // land on the grid. Example: X 5 with width 10 gives left 8, right 16, width 8.
            double right = Snap(bounds.Right, step);
            double bottom = Snap(bounds.Bottom, step);
            // A box whose edges snap together gets one pitch instead. Example: X 1 with width 2
            // sends both edges to 0, so the width becomes 8 and the right edge sits at left plus
            // step.
            return new ElementBounds(left, top, Math.Max(step, right - left), Math.Max(step, bottom - top));
        }
    }
}
