namespace Sellaren.Layout;

/// <summary>The smallest rectangle (master-screen coordinates) every piece of a layout reaches —
/// the canvas and its art elements. Origin is 0,0.</summary>
public static class LayoutContentBounds
{
    /// <summary>Union over the manifest's own canvas, plus every element UNLESS the layout opted to
    /// stay inside its canvas (fitsCanvas) or declares a master node. Negative coordinates extend
    /// the box.</summary>
    public static LayoutExtent Rendered(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The origin and the canvas are always included, so left and top never exceed 0.
        double x = 0, y = 0, right = manifest.CanvasWidth, bottom = manifest.CanvasHeight;
        if (manifest.FitsCanvas is true
            || manifest.Nodes.Any(n => n.Role == NodeRole.Master))
            return new LayoutExtent(x, y, right, bottom);

        foreach (var e in manifest.Elements)
        {
            // Example: a 100x50 canvas with an element at (-10,20) sized 30x40 gives left -10, top
            // 0, right 100, bottom 60.
            x = Math.Min(x, e.X); y = Math.Min(y, e.Y);
            right = Math.Max(right, e.X + e.Width); bottom = Math.Max(bottom, e.Y + e.Height);
        }
        return new LayoutExtent(x, y, right, bottom);
    }
}
