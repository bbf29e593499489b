namespace Sellaren.Layout.Editing;

/// <summary>
/// Decides how the canvas's drawn overlay is sized.
/// </summary>
public static class EditorChrome
{
    /// <summary>
    /// The size, in layout pixels, one overlay unit is drawn at. Falls back to the user zoom
    /// when the pixels per design unit are not a positive finite number.
    /// </summary>
    public static double Scale(double pixelsPerDesignUnit, double userZoom) =>
        pixelsPerDesignUnit > 0 && double.IsFinite(pixelsPerDesignUnit)
            ? 1d / pixelsPerDesignUnit
            : 1d / Math.Max(1d, userZoom);

    /// <summary>
    /// The grip width: at least <paramref name="drawn"/>, up to <paramref name="pad"/>, but never past a third
    /// of the shorter side.
    /// </summary>
    public static double GripPad(double drawn, double pad, double width, double height) =>
        Math.Max(drawn, Math.Min(pad, Math.Min(width, height) / 3));
}
