using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Rounds a control off on its composition visual: an elliptical clip whose width and
/// height are exactly the control's, and nothing else.
/// </summary>
internal static class RoundClip
{
    public static void Apply(UIElement element, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A zero or negative size would make an empty or inverted ellipse, so the visual's clip is
        // left untouched.
        if (width <= 0 || height <= 0) return;

        var visual     = ElementCompositionPreview.GetElementVisual(element);
        var compositor = visual.Compositor;

        var disc = compositor.CreateEllipseGeometry();
        // Centre and radii are both half the size, so the ellipse touches all four edges: 200×100
        // gives centre (100, 50) and radii (100, 50).
        disc.Center = new System.Numerics.Vector2((float)(width / 2), (float)(height / 2));
        disc.Radius = new System.Numerics.Vector2((float)(width / 2), (float)(height / 2));
        visual.Clip = compositor.CreateGeometricClip(disc);
    }
}
