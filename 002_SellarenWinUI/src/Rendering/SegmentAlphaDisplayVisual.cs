/*
 * Builds the alphanumeric display out of XAML polygons. The constructor asks AlphaSegmentGeometry
 * for each cell's segment outlines and keeps one Polygon for each segment the style paints, on a
 * canvas that a Viewbox scales. Update then only switches fills and opacity. It slices the frame's
 * text down to this element's cells and repaints just the cells whose font code changed.
 * _lastText, _shown and _lastDuty carry state between calls, so a frame that repeats the last one
 * touches nothing.
 */
using Microsoft.UI.Xaml;
using Sellaren.Cabinet;
using Sellaren.Layout;
using WinColor = Windows.UI.Color;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The alphanumeric display, drawn as one polygon per SEGMENT of every character, on a
/// cell canvas that a Viewbox fits to the element.
/// </summary>
internal sealed class SegmentAlphaDisplayVisual : IBoardVisual
{
    private readonly AlphaDisplayElement _element;
    private readonly AlphaSegmentStyle _style;
    private readonly Microsoft.UI.Xaml.Media.Brush _lit;
    private readonly Microsoft.UI.Xaml.Media.Brush? _unlit;
    /// <summary>
    /// Indexed as [cell][segment]. A null entry is a segment the style never paints, so it has no
    /// polygon to fill.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Shapes.Polygon?[][] _cells;
    /// <summary>
    /// The font code each cell currently shows. Update compares the new codes against it to skip
    /// cells that have not changed.
    /// </summary>
    private readonly int[] _shown;
    private string? _lastText;
    private int? _lastDuty;

    public SegmentAlphaDisplayVisual(AlphaDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        _style   = element.Segments
            ?? throw new ArgumentException("The element has no segment style.", nameof(element));
        _lit     = HexColor.Brush(element.GlowColour, DefaultLit);
        // With no unlit colour in the style, _unlit stays null. Dark segments then get no fill,
        // and the glass background shows through them.
        _unlit   = _style.UnlitColour is null ? null : HexColor.Brush(_style.UnlitColour, DefaultGlass);
        // Clamped to at least 1 so the canvas always has a positive size.
        double width  = Math.Max(1, element.Width);
        double height = Math.Max(1, element.Height);

        Microsoft.UI.Xaml.Controls.Canvas canvas = new()
        {
            Width      = width,
            Height     = height,
            Background = HexColor.Brush(element.GlassColour, DefaultGlass)
        };

        // A negative cell count yields an empty display with no cells.
        int cellCount = Math.Max(0, element.Cells);
        _cells = new Microsoft.UI.Xaml.Shapes.Polygon?[cellCount][];
        _shown = new int[cellCount];
        Array.Fill(_shown, -1);            // first arrival repaints unconditionally

        for (int c = 0; c < cellCount; c++)
        {
            (double X, double Y)[][] polygons = AlphaSegmentGeometry.Cell(_style, c, height);
            var glyph = new Microsoft.UI.Xaml.Shapes.Polygon?[polygons.Length];

            for (int s = 0; s < polygons.Length; s++)
            {
                if (!AlphaSegmentFont.IsPainted(s, _style.SixteenSegment)) continue;   // no polygon, no brush, no fill pass
                Microsoft.UI.Xaml.Media.PointCollection points = new();
                foreach ((double px, double py) in polygons[s]) points.Add(new Windows.Foundation.Point(px, py));
                var polygon = new Microsoft.UI.Xaml.Shapes.Polygon
                {
                    Points           = points,
                    Fill             = _unlit,
                    IsHitTestVisible = false
                };
                canvas.Children.Add(polygon);
                glyph[s] = polygon;
            }
            _cells[c] = glyph;
        }

        // Stretch.Fill scales the canvas separately along each axis to the space it is given, so
        // the polygons can be laid out in the element's own units.
        var viewbox = new Microsoft.UI.Xaml.Controls.Viewbox
        {
            Child            = canvas,
            Stretch          = Microsoft.UI.Xaml.Media.Stretch.Fill,
            IsHitTestVisible = false
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(viewbox, element.Name ?? "Cabinet readout");
        Visual = viewbox;
    }

    public Microsoft.UI.Xaml.FrameworkElement Visual { get; }

    /// <summary>
    /// Repaints only the cells whose shown character changed, and dims the whole display
    /// by the frame's duty level when it changes.
    /// </summary>
    public void Update(CabinetFrame frame)
    {
        string text = AlphaCells.Slice(frame.AlphaText, _element.CellOffset, _element.Cells);
        if (!string.Equals(text, _lastText, StringComparison.Ordinal))
        {
            _lastText = text;
            int[] cells = AlphaSegmentFont.Cells(text, _cells.Length, _style);
            for (int c = 0; c < _cells.Length; c++)
            {
                if (cells[c] == _shown[c]) continue;
                _shown[c] = cells[c];
                // A bit mask in which bit s set means segment s is lit. For example, 0b101 lights
                // segments 0 and 2, and every other polygon in the cell gets _unlit.
                int painted = AlphaSegmentFont.Painted(cells[c], _style.SixteenSegment);
                Microsoft.UI.Xaml.Shapes.Polygon?[] glyph = _cells[c];
                for (int s = 0; s < glyph.Length; s++)
                {
                    Microsoft.UI.Xaml.Shapes.Polygon? polygon = glyph[s];
                    if (polygon is not null)
                        polygon.Fill = (painted & (1 << s)) != 0 ? _lit : _unlit;
                }
            }
        }

        int? duty = frame.AlphaDuty;
        // The comparison is on nullable values, so null against null counts as unchanged. A first
        // frame with no duty therefore leaves the opacity at its default.
        if (duty != _lastDuty)
        {
            _lastDuty = duty;
            // No duty gives full opacity. Otherwise grey is clamped to 0..31 and mapped to
            // 0.25..1, so grey 15 gives 0.25 + 0.75 × 15 / 31 ≈ 0.613.
            Visual.Opacity = duty is not { } grey ? 1 : 0.25 + 0.75 * Math.Clamp(grey, 0, 31) / 31;
        }
    }

    private static readonly WinColor DefaultGlass = WinColor.FromArgb(255, 0, 0, 0);
    private static readonly WinColor DefaultLit   = WinColor.FromArgb(255, 0, 255, 0);
}
