namespace Sellaren.Layout.ReelSymbols;

/// <summary>Where a reel strip's symbol order came from.</summary>
public enum ReelStripOrigin
{
    /// <summary>
    /// Members number 0 to 2 by order; append new ones last.
    /// </summary>
    Detected,
    HandEntered,
    NotDetected,
}
