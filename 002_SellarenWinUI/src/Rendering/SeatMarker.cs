using Windows.Foundation;
using WinColor = Windows.UI.Color;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Geometry of the focused seat's edge marker, in the source image's own pixels.
///
/// <para>
/// One bar, beneath the seat's box. Sizes are a fraction of the <b>box</b>, not the
/// page, clamped so a small box keeps something to show and a large one does not get
/// a bar out of proportion.
/// </para>
/// </summary>
public static class SeatMarker
{
    /// <summary>Height of the bar as a fraction of the box's height.</summary>
    public const double HeightFraction = 0.02;

    public const double MinHeight = 10;
    public const double MaxHeight = 28;

    /// <summary>
    /// Width of the bar as a fraction of the box's width — short of the box, so it
    /// reads as a tab rather than a full-width rule.
    /// </summary>
    public const double WidthFraction = 0.68;

    /// <summary>Gap between the box's floor and the bar, as a fraction of the bar's height.</summary>
    public const double GapFraction = 0.35;

    /// <summary>
    /// Where the bar is drawn: centred under the box, a small gap below its floor.
    /// </summary>
    public static SeatBounds Bar(SeatBounds box, double renderedBottom)
    {
        // Box height 800 gives 16; 300 gives 6, raised to 10; 2000 gives 40, capped at 28.
        double height = Math.Clamp(box.Height * HeightFraction, MinHeight, MaxHeight);
        double width  = box.Width  * WidthFraction;
        // A box 500 wide gives a 340-wide bar starting 80 in from its left.
        double left   = box.X + (box.Width - width) / 2;
        double top    = box.Bottom + height * GapFraction;

        // A bar that would run past the rendered image is pulled up inside it instead.
        if (top + height > renderedBottom)
            top = Math.Max(0, Math.Min(box.Bottom - height, renderedBottom - height));

        return new SeatBounds(left, top, width, height);
    }

    /// <summary>
    /// Thickness of the overall window frame, from the <b>rendered</b> layout's height.
    /// </summary>
    public static double FrameThickness(double renderedHeight) =>
        Math.Clamp(renderedHeight / 500, 1.5, 4);
}
