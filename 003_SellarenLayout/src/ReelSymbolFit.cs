namespace Sellaren.Layout;

/// <summary>How a symbol's picture meets its cell. The renderers' names for the same rule stand beside
/// the layout's: <see cref="Natural"/>, <see cref="Shrink"/> and <see cref="Centre"/> are <see cref="None"/>,
/// <see cref="Cover"/> is <see cref="Stretch"/>.</summary>
public enum ReelSymbolFit
{
    /// <summary>Scaled whole into the cell.</summary>
    Fit,
    /// <summary>Scaled to cover the cell.</summary>
    Stretch,
    /// <summary>Stretched to the cell on both axes.</summary>
    Fill,
    /// <summary>Stretched along the reel's run.</summary>
    FitOrientation,
    /// <summary>Drawn pixel for pixel, centred.</summary>
    None,
    Natural = None,
    Shrink = None,
    Centre = None,
    Cover = Stretch,
}
