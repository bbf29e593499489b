namespace Sellaren.Layout;

/// <summary>How a picture meets the box it is drawn in. The layout's own names and the renderers' names
/// for the same rule both stand: <see cref="Contain"/> and <see cref="Fit"/> are <see cref="Uniform"/>,
/// <see cref="Cover"/> is <see cref="UniformToFill"/>.</summary>
public enum ImageFit
{
    /// <summary>Stretched to the box; a new picture of another shape is fitted inside it instead.</summary>
    Stretch,
    /// <summary>Stretched to the box on both axes.</summary>
    Fill,
    /// <summary>Scaled whole into the box, keeping its shape.</summary>
    Uniform,
    /// <summary>Scaled to cover the box, keeping its shape; the overflow is cut.</summary>
    UniformToFill,
    /// <summary>Drawn pixel for pixel.</summary>
    None,
    Contain = Uniform,
    Fit = Uniform,
    Cover = UniformToFill,
}
