namespace Sellaren.Layout.Editing;

/// <summary>
/// Snaps the canvas to the union of every element's extent, including the elements
/// of styles that do not set their own canvas size. Master-backed layouts keep the
/// manifest's canvas.
/// </summary>
public static class CanvasContentFit
{
    public static LayoutManifest Apply(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // With no top-level elements, nothing is fitted, even if styles have elements.
        if (manifest.Elements.Count == 0)
            return manifest;
        if (manifest.Nodes.Any(node => node.Role == NodeRole.Master))
            return manifest;

        // A style that sets either canvas dimension keeps its own elements out of the union.
        var contentElements = manifest.Elements
            .Concat(manifest.Skins
                .Where(skin => !skin.CanvasWidth.HasValue && !skin.CanvasHeight.HasValue)
                .SelectMany(skin => skin.Elements));
        // Starting from 0 means elements lying wholly at negative positions never shrink the
        // canvas below the origin.
        double right = 0;
        double bottom = 0;
        foreach (var element in contentElements)
        {
            right = Math.Max(right, element.X + element.Width);
            bottom = Math.Max(bottom, element.Y + element.Height);
        }

        // Fractional extents round up, so 799.2 becomes 800.
        var width = Math.Ceiling(right);
        var height = Math.Ceiling(bottom);
        // An unchanged or empty size returns the same instance.
        if (width <= 0 || height <= 0 || width == manifest.CanvasWidth && height == manifest.CanvasHeight)
            return manifest;

        return manifest with { CanvasWidth = width, CanvasHeight = height };
    }
}
