namespace Sellaren.Layout.Editing;

/// <summary>Edge/corner resize geometry: which edges move, minimum size, and aspect lock.
/// Screen-free so the arithmetic is testable without the WPF surface.</summary>
public static class ResizeDrag
{
    /// <summary>The dragged bounds. <paramref name="west"/>/<paramref name="east"/>/<paramref name="north"/>/<paramref name="south"/>
    /// say which edges <paramref name="dx"/>/<paramref name="dy"/> move; the opposite edge stays put. A
    /// dimension that would fall below <paramref name="minimumSize"/> pins that edge to the minimum
    /// instead of mirroring or inverting. <paramref name="keepAspect"/> applies only to a corner drag: it
    /// re-derives the height from the dragged width, against the element's <b>start</b> ratio, moving the
    /// dragged vertical edge.</summary>
    public static ElementBounds Apply(ElementBounds start, bool west, bool east, bool north, bool south,
        double dx, double dy, double minimumSize, bool keepAspect)
    {
        // Only the flagged edges take the drag. With neither west nor east set, the width stays at
        // the start width whatever dx is.
        double left = west ? start.X + dx : start.X;
        double right = east ? start.Right + dx : start.Right;
        double top = north ? start.Y + dy : start.Y;
        double bottom = south ? start.Bottom + dy : start.Bottom;
        // The dragged edge gives way to the minimum, otherwise the right edge grows. For example,
        // X 0 and width 30 dragged west by 25 with minimum 10 gives left 20 rather than 25.
        if (right - left < minimumSize)
        {
            if (west) left = right - minimumSize; else right = left + minimumSize;
        }
        if (bottom - top < minimumSize)
        {
            if (north) top = bottom - minimumSize; else bottom = top + minimumSize;
        }
        // A corner drag has exactly one horizontal and one vertical edge. A zero start height is
        // skipped so the ratio never divides by zero. For example, start 40 by 20 (ratio 2)
        // dragged to width 60 gives height 30.
        if (west != east && north != south && keepAspect && start.Height > 0)
        {
            double ratio = start.Width / start.Height;
            double newHeight = ratio > 0 ? Math.Max(minimumSize, (right - left) / ratio) : bottom - top;
            if (north) top = bottom - newHeight; else bottom = top + newHeight;
        }
        return new ElementBounds(left, top, Math.Max(minimumSize, right - left), Math.Max(minimumSize, bottom - top));
    }
}
