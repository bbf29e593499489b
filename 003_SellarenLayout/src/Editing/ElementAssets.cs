namespace Sellaren.Layout.Editing;

/// <summary>The image paths an element draws from — what moving its files around rewrites.</summary>
/// <remarks>
/// Pure: given an element and a path mapping, the same element with every artwork path run
/// through the mapping. Kept apart from the editor so it is testable without standing up a form.
/// </remarks>
public static class ElementAssets
{
    /// <summary>Every image path an element references, remapped. Elements without artwork come back unchanged.</summary>
    public static LayoutElement Remap(LayoutElement element, Func<string, string> remap)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(remap);

        // Each arm must name every artwork property of its type, or that path keeps its old value
        // after a move. The mapping is called on each property whatever it holds, empty included.
        // Kinds with no artwork come back as the same instance.
        return element switch
        {
            BackgroundElement t => t with { Image = remap(t.Image), LitImage = remap(t.LitImage) },
            ButtonElement t => t with
            {
                OnImage = remap(t.OnImage),
                OffImage = remap(t.OffImage),
                PressedOnImage = remap(t.PressedOnImage),
                PressedOffImage = remap(t.PressedOffImage)
            },
            LampElement t => t with
            {
                OnImage = remap(t.OnImage),
                OffImage = remap(t.OffImage),
                SecondOnImage = remap(t.SecondOnImage),
                Lines = t.RemapLinePictures(remap),
                Overlay = t.Overlay?.Remap(remap)
            },
            StaticImageElement t => t with { Image = remap(t.Image) },
            HopperIndicatorElement t => t with
            {
                ActiveImage = remap(t.ActiveImage),
                IdleImage = remap(t.IdleImage)
            },
            GlassOverlayElement t => t with { Image = remap(t.Image) },
            ReelElement t => t with { BandImage = remap(t.BandImage), DiscImage = remap(t.DiscImage) },
            _ => element
        };
    }
}
