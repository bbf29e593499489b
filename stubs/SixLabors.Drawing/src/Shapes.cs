// Replaces SixLabors.ImageSharp.Drawing (not served): the shapes the 001 painters build. Each one
// is traced as a SkiaSharp path when it is filled or stroked.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing;

/// <summary>A shape that can be filled or stroked onto an image.</summary>
public interface IPath
{
    /// <summary>The shape as a Skia path in image pixels.</summary>
    internal SKPath ToSkia();
}

/// <summary>A closed shape through the given corners, in order.</summary>
public sealed class Polygon(params PointF[] points) : IPath
{
    SKPath IPath.ToSkia()
    {
        var path = new SKPath();
        path.AddPoly(points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: true);
        return path;
    }
}

/// <summary>An ellipse given by its centre and its full width and height.</summary>
public sealed class EllipsePolygon(float x, float y, float width, float height) : IPath
{
    SKPath IPath.ToSkia()
    {
        var path = new SKPath();
        path.AddOval(SKRect.Create(x - (width / 2f), y - (height / 2f), width, height));
        return path;
    }
}

/// <summary>A rectangle whose corners are rounded to <paramref name="radius"/>.</summary>
public sealed class RoundedRectanglePolygon(RectangleF rectangle, float radius) : IPath
{
    SKPath IPath.ToSkia()
    {
        var path = new SKPath();
        path.AddRoundRect(SKRect.Create(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height), radius, radius);
        return path;
    }
}

/// <summary>Straight lines joining the given points, in order.</summary>
public sealed class LinearLineSegment(params PointF[] points)
{
    internal IReadOnlyList<PointF> Points { get; } = points;
}

/// <summary>An open run of line segments: it can be stroked, and filling it closes it.</summary>
public sealed class Path(params LinearLineSegment[] segments) : IPath
{
    SKPath IPath.ToSkia()
    {
        var path = new SKPath();
        var first = true;
        foreach (var point in segments.SelectMany(s => s.Points))
        {
            if (first) { path.MoveTo(point.X, point.Y); first = false; }
            else { path.LineTo(point.X, point.Y); }
        }
        return path;
    }
}
