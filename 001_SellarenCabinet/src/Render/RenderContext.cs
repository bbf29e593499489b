using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The shared state one cabinet render threads through its painters.
/// </summary>
internal sealed class RenderContext
{
    /// <summary>
    /// Creates the render context.
    /// </summary>
    /// <param name="manifest">The layout being drawn.</param>
    /// <param name="assets">The resource bytes.</param>
    /// <param name="fonts">The font cache.</param>
    /// <param name="options">The render options.</param>
    /// <param name="platform">The host's OS-level hooks.</param>
    /// <param name="wiring">The wheel model, or <see langword="null"/>.</param>
    public RenderContext(
        LayoutManifest manifest,
        RenderAssets assets,
        RenderFonts fonts,
        RenderOptions options,
        ICabinetPlatform platform,
        CabinetWiring? wiring)
    {
        Manifest = manifest;
        Assets = assets;
        Fonts = fonts;
        Options = options;
        Platform = platform;
        Wiring = wiring;
        // A zero or negative scale falls back to 1, so boxes are never collapsed or mirrored.
        Scale = options.Scale > 0 ? (float)options.Scale : 1f;
    }

    /// <summary>
    /// Gets the layout being drawn.
    /// </summary>
    public LayoutManifest Manifest { get; }

    /// <summary>
    /// Gets the resource bytes.
    /// </summary>
    public RenderAssets Assets { get; }

    /// <summary>
    /// Gets the font cache.
    /// </summary>
    public RenderFonts Fonts { get; }

    /// <summary>
    /// Gets the render options.
    /// </summary>
    public RenderOptions Options { get; }

    /// <summary>
    /// Gets the host's OS-level hooks.
    /// </summary>
    public ICabinetPlatform Platform { get; }

    /// <summary>
    /// The profile's resolved data as JSON; <see langword="null"/> when the render has no
    /// profile to carry.
    /// </summary>
    public string? ProfileJson { get; init; }

    /// <summary>
    /// Gets the wheel model, or <see langword="null"/> when the host sets none.
    /// </summary>
    public CabinetWiring? Wiring { get; }

    /// <summary>
    /// Gets the cell-aware reel window source, or <see langword="null"/> when the host has none.
    /// </summary>
    public IReelWindowSource? ReelWindows { get; init; }

    /// <summary>
    /// Gets the render scale applied to layout units.
    /// </summary>
    public float Scale { get; }

    /// <summary>
    /// Cross-frame derived-render memo, keyed per derivation kind. A derivation is a deterministic
    /// function of its inputs, so keying it by resource path and parameters is exact: a static
    /// window pays its raster work once for the whole run.
    /// </summary>
    public Dictionary<string, Image<Rgba32>?> Derived { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Converts a layout box to render pixels.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <returns>The pixel rectangle.</returns>
    public RectangleF Box(LayoutElement element)
    {
        // Every edge is scaled by the same factor. A box at X 10 and width 40 at scale 2 becomes X
        // 20 and width 80.
        return new RectangleF(
            (float)element.X * Scale,
            (float)element.Y * Scale,
            (float)element.Width * Scale,
            (float)element.Height * Scale);
    }

    /// <summary>
    /// Converts a manifest length to render pixels.
    /// </summary>
    /// <param name="units">The layout units.</param>
    /// <returns>The pixel length.</returns>
    public float Px(double units)
    {
        // Example: the 2-unit frame thickness becomes 3 px at scale 1.5.
        return (float)units * Scale;
    }
}
