using Sellaren.Layout.Editing;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The alignment guides of a drag: an edge or centre of the dragged box that comes within the
/// threshold of another element's edge or centre, or of the canvas's, is caught on it.
/// </summary>
internal static class AlignmentGuides
{
    /// <summary>
    /// Where the dragged box lands and which guide lines show. On each axis the nearest catch
    /// within <paramref name="threshold"/> wins; an axis with none keeps the proposed place and
    /// shows no line.
    /// </summary>
    public static GuideSnap Snap(ElementBounds proposed, IEnumerable<ElementBounds> others,
        double canvasWidth, double canvasHeight, double threshold)
    {
        var targets = others.ToList();
        var (x, vertical) = Catch(proposed.X, proposed.Width,
            targets.SelectMany(o => Lines(o.X, o.Width)).Concat(Lines(0, canvasWidth)), threshold);
        var (y, horizontal) = Catch(proposed.Y, proposed.Height,
            targets.SelectMany(o => Lines(o.Y, o.Height)).Concat(Lines(0, canvasHeight)), threshold);
        return new GuideSnap(x, y, vertical, horizontal);
    }

    /// <summary>The start, centre and end of a span.</summary>
    private static IEnumerable<double> Lines(double start, double size) => [start, start + size / 2, start + size];

    /// <summary>The start that puts the nearest of the span's lines on a guide, and that guide.</summary>
    private static (double Start, double? Guide) Catch(double start, double size, IEnumerable<double> guides, double threshold)
    {
        (double Start, double? Guide, double Distance) best = (start, null, double.MaxValue);
        foreach (var guide in guides)
        {
            foreach (var offset in new[] { 0, size / 2, size })
            {
                var distance = Math.Abs(start + offset - guide);
                if (distance <= threshold && distance < best.Distance) best = (guide - offset, guide, distance);
            }
        }
        return (best.Start, best.Guide);
    }
}
