namespace Sellaren.Layout.ReelSymbols;

/// <summary>How a reel band image is cut into symbols.</summary>
public enum ReelBandCutMode
{
    /// <summary>
    /// Members number 0 and 1 by order; reordering renumbers them.
    /// </summary>
    FitToSymbols,
    EveryStop,
}
