namespace Sellaren.Layout.Bundles;

/// <summary>A standard paint area.</summary>
/// <param name="Label">The preset's display label.</param>
/// <param name="Width">The area's width.</param>
/// <param name="Height">The area's height.</param>
public sealed record CanvasPreset(string Label, double Width, double Height);
