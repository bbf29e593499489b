namespace Sellaren.Layout;

using System.Runtime.InteropServices;

/// <summary>
/// The corner points of each of a cell's 20 segments, in the order of the segment bits of
/// <see cref="AlphaSegmentFont"/>. Every point leans by the style's slant about the cell's foot.
/// </summary>
public static class AlphaSegmentGeometry
{
    public static (double X, double Y)[][] Cell(AlphaSegmentStyle style, int cell, double height)
    {
        ArgumentNullException.ThrowIfNull(style);

        var cs = new CellFrame();

        // Cell 0 starts at FirstCellX, and each further cell adds one pitch.
        var cellStart = style.FirstCellX + (cell * style.CellPitch);
        var cellEnd = cellStart + style.CellPitch;
        var left = cellStart + (style.HorizontalMargin / 2);
        var right = cellEnd - (style.HorizontalMargin / 2);
        var top = style.VerticalMargin / 2;
        // The foot sits on an odd row, then moves up by half the vertical margin. For example, a
        // height of 40.7 floors to 40, which is even, so the foot is 39 - 2 = 37.
        cs.foot = (Math.Floor(height) % 2 == 0 ? Math.Floor(height) - 1 : Math.Floor(height)) - (style.VerticalMargin / 2);
        // Thickness never drops below 0.5.
        cs.t = Math.Max(0.5, style.Thickness);

        var half = style.Gap / 2d;
        // The two margins cancel, so this is CentrePercent of the pitch. With the defaults, 14 ×
        // 48% puts it 6.72 from the cell start.
        var mid = cellStart + ((left - cellStart + right - cellStart) * style.CentrePercent / 100d);

        var midY = (top + cs.foot) / 2d;

        // a positive angle leans the points above the foot to the right
        cs.slant = Math.Tan(style.SlantDegrees * Math.PI / 180d);

        // The point sits right of the cell by the thickness or a quarter of the margin, whichever
        // is larger. With the defaults that is max(2, 1.25) = 2.
        var cornerDotX = right + Math.Max(cs.t, style.HorizontalMargin / 4);

        // Entry i is the outline for bit i of the font masks, so this order must not change.
        return
        [
            Corners(left + half, top, right - half, top + cs.t, ref cs), // top bar
            Corners(right - cs.t, top + half, right, midY - half, ref cs), // upper right
            Corners(right - cs.t, midY + half, right, cs.foot - half, ref cs), // lower right
            Corners(left + half, cs.foot - cs.t, right - half, cs.foot, ref cs), // bottom bar
            Corners(left, midY + half, left + cs.t, cs.foot - half, ref cs), // lower left
            Corners(left, top + half, left + cs.t, midY - half, ref cs), // upper left
            Corners(left + half, midY - (cs.t / 2), mid - half, midY + (cs.t / 2), ref cs), // middle left
            Corners(mid + half, midY - (cs.t / 2), right - half, midY + (cs.t / 2), ref cs), // middle right
            Diagonal(left + cs.t + half, top + cs.t + half, mid - (cs.t / 2) - half, midY - (cs.t / 2) - half, ref cs), // upper left diagonal
            Corners(mid - (cs.t / 2), top + cs.t + half, mid + (cs.t / 2), midY - (cs.t / 2) - half, ref cs), // upper vertical
            Diagonal(right - cs.t - half, top + cs.t + half, mid + (cs.t / 2) + half, midY - (cs.t / 2) - half, ref cs), // upper right diagonal
            Diagonal(mid + (cs.t / 2) + half, midY + (cs.t / 2) + half, right - cs.t - half, cs.foot - cs.t - half, ref cs), // lower right diagonal
            Corners(mid - (cs.t / 2), midY + (cs.t / 2) + half, mid + (cs.t / 2), cs.foot - cs.t - half, ref cs), // lower vertical
            Diagonal(mid - (cs.t / 2) - half, midY + (cs.t / 2) + half, left + cs.t + half, cs.foot - cs.t - half, ref cs), // lower left diagonal
            Corners(cornerDotX - (cs.t / 2), cs.foot - cs.t, cornerDotX + (cs.t / 2), cs.foot, ref cs), // point
            Corners(left + half, top, mid - half, top + cs.t, ref cs), // top left half
            Corners(mid + half, top, right - half, top + cs.t, ref cs), // top right half
            Corners(mid + half, cs.foot - cs.t, right - half, cs.foot, ref cs), // bottom right half
            Corners(left + half, cs.foot - cs.t, mid - half, cs.foot, ref cs), // bottom left half
            Diagonal(cornerDotX, cs.foot, cornerDotX - cs.t, cs.foot + (style.VerticalMargin / 2), ref cs), // comma tail
        ];
    }

    /// <summary>Shifts a point sideways by the slant times its height above the cell's foot.</summary>
    private static (double X, double Y) Corner(double x, double y, ref CellFrame cs)
        => (x + (cs.slant * (cs.foot - y)), y);

    /// <summary>
    /// Corners follow x1,y1 → x2,y1 → x2,y2 → x1,y2, so the four points trace the rectangle's
    /// outline in order.
    /// </summary>
    private static (double X, double Y)[] Corners(double x1, double y1, double x2, double y2, ref CellFrame cs)
        => [Corner(x1, y1, ref cs), Corner(x2, y1, ref cs), Corner(x2, y2, ref cs), Corner(x1, y2, ref cs)];

    /// <summary>A bar of the segment thickness along the line from (x1,y1) to (x2,y2).</summary>
    private static (double X, double Y)[] Diagonal(double x1, double y1, double x2, double y2, ref CellFrame cs)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        // The floor avoids dividing by zero when both ends coincide.
        var length = Math.Max(1e-6, Math.Sqrt((dx * dx) + (dy * dy)));
        // The normal is scaled to half the thickness, so the bar spans t in total across the line.
        var nx = -dy / length * cs.t / 2d;
        var ny = dx / length * cs.t / 2d;

        return
        [
            Corner(x1 + nx, y1 + ny, ref cs),
            Corner(x2 + nx, y2 + ny, ref cs),
            Corner(x2 - nx, y2 - ny, ref cs),
            Corner(x1 - nx, y1 - ny, ref cs)
        ];
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CellFrame
    {
        public double slant, foot, t;
    }
}
