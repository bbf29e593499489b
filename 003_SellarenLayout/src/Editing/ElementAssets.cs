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

    /// <summary>
    /// The line an imported face's notes are offered with: the ROM the face was made for against
    /// the one this layout runs. A declared hash that is not a SHA-256 is reported to
    /// <paramref name="unreadable"/> and left out.
    /// </summary>
    public static string ProfileCompatibilityNote(string? sourceSha, string? currentSha, Action<string> unreadable)
    {
        ArgumentNullException.ThrowIfNull(unreadable);
        string Short(string? sha)
        {
            if (sha is null) return "an undeclared ROM";
            if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit))
            {
                unreadable(sha);
                return "an undeclared ROM";
            }
            return "ROM " + sha[..12].ToLowerInvariant();
        }

        return $"The imported face was made for {Short(sourceSha)}; this layout runs {Short(currentSha)}. "
            + "Its notes may say how its bindings differ.";
    }
}
