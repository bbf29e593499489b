namespace Sellaren.Layout;

/// <summary>
/// The shared maths of a reel <i>window</i>: how many symbols it shows, and how long it must measure for that.
/// </summary>
/// <remarks>
/// Symbols spin <i>along</i> the window and are <i>stacked across</i> it - so a window's length follows from its
/// symbol count, its symbol's aspect ratio and its <i>cross</i> size, in whichever orientation the window is cut.
/// </remarks>
public static class ReelWindowGeometry
{
    /// <summary>
    /// The length a window of <paramref name="across"/> must measure for <paramref name="symbolsInView"/> symbols
    /// to stack across it without overhanging it - <c>0</c> when the inputs do not describe a window at all.
    /// </summary>
    public static double FitLength(
        double across, double symbolsInView, double aspect, ReelOrientation orientation)
    {
        // Zero or negative inputs would give a zero or negative length, so they are reported as no
        // window.
        if (across <= 0 || symbolsInView <= 0 || aspect <= 0) return 0;

        // With across 40, aspect 1.5 and 3 symbols, horizontal gives 3 * 40 * 1.5 = 180 and
        // vertical gives 3 * 40 / 1.5 = 80.
        return orientation == ReelOrientation.Horizontal
            ? symbolsInView * across * aspect
            : symbolsInView * across / aspect;
    }

    /// <summary>
    /// <paramref name="start"/> and <paramref name="length"/> once the window has been resized to its fitted
    /// length, held still about its own centre. When no fitted length can be worked out, the window comes back
    /// untouched.
    /// </summary>
    public static (double Start, double Length) FitBoxHoldingWinLine(
        double start, double length,
        double across, double symbolsInView, double aspect, ReelOrientation orientation)
    {
        var needed = FitLength(across, symbolsInView, aspect, orientation);

        // With start 10, length 200 and needed 180, the start moves to 20 so the centre stays at
        // 110. The length never drops below 1.
        return needed > 0
            ? (start + (length - needed) / 2, Math.Max(1, needed))
            : (start, length);
    }

    /// <summary>
    /// The window's <c>(along, across)</c> sizes for its authored <c>(width, height)</c> - only the cut differs.
    /// </summary>
    public static (double Along, double Across) Axes(
        double width, double height, ReelOrientation orientation)
        => orientation == ReelOrientation.Horizontal
            ? (width, height)
            : (height, width);
}
