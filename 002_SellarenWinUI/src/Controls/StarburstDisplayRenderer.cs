/*
 * Draws a row of segmented LED digits and registers a per-frame callback that lights them from the
 * Electrocoin board's starburst segment bytes. Build lays out one cell per digit on a single
 * canvas, and each cell returns its shapes indexed by segment bit. The callback it adds to the
 * updaters list keeps the last two bytes seen for each digit and recolours only the digits whose
 * bytes changed.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI.Controls;

internal static class StarburstDisplayRenderer
{
    public static Border Build(SegmentDisplayElement element, IList<Action<CabinetFrame>> updaters)
    {
        // The digit count is held to 1–16, and the canvas is a fixed 100 units per digit that the
        // Viewbox stretches to fit.
        var digits = Math.Clamp(element.Digits, 1, 16);
        var lit = new SolidColorBrush(HexColor.Parse(element.LitColour, DefaultLit));
        var unlit = new SolidColorBrush(HexColor.Parse(element.UnlitColour, DefaultUnlit));
        var canvas = new Canvas { Width = CellW * digits, Height = CellH };
        var shapes = new Shape?[digits][];
        for (var i = 0; i < digits; i++)
        {
            // Positions 0–13 get starburst cells, and any position from 14 upward gets a plain
            // seven-segment cell.
            shapes[i] = i < 14 ? BuildStarburstCell(canvas, i) : BuildSevenSegCell(canvas, i);
            foreach (var shape in shapes[i])
                if (shape is not null) shape.Stroke = unlit;
        }
        var host = new Border
        {
            Background = HexColor.Brush(element.BackgroundColour, DefaultBackground),
            Child = new Viewbox { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, Child = canvas },
        };
        if (element.Bezel)
            host.Style = (Style)Application.Current.Resources["LedPanelStyle"];
        // Holds two bytes per digit between calls; the first flag forces every digit to be painted
        // once, even when its bytes match the zeroed cache.
        var last = new byte[digits * 2];
        var first = true;
        updaters.Add(snapshot =>
        {
            var bytes = snapshot.Electrocoin()?.StarburstSegments;
            for (var digit = 0; digit < digits; digit++)
            {
                // Digit n reads bytes 2n and 2n+1; if the array is missing or too short for both,
                // the digit is treated as all off.
                var low = bytes is not null && bytes.Length > digit * 2 + 1 ? bytes[digit * 2] : (byte)0;
                var high = bytes is not null && bytes.Length > digit * 2 + 1 ? bytes[digit * 2 + 1] : (byte)0;
                if (!first && last[digit * 2] == low && last[digit * 2 + 1] == high) continue;
                last[digit * 2] = low; last[digit * 2 + 1] = high;
                // For example, low 0x81 with high 0x00 gives word 0x0081, which lights shapes 0
                // and 7 of that cell.
                var word = low | (high << 8);
                var row = shapes[digit];
                for (var i = 0; i < 16; i++)
                {
                    // Empty slots are skipped, such as bit 9 of a starburst cell or most bits of a
                    // seven-segment cell.
                    if (row[i] is not { } shape) continue;
                    shape.Stroke = (word & (1 << i)) != 0 ? lit : unlit;
                }
            }
            first = false;
        });
        return host;
    }

    private static Shape[] BuildStarburstCell(Canvas canvas, int col)
    {
        // The array order is the bit order the updater uses: 6 is the decimal dot, 7 and 8 are the
        // top and bottom bars, and 0 and 15 are the two halves of the middle bar.
        var x = col * CellW;
        return
        [
            Bar(canvas, x+14+4,85,x+48-4,85), Bar(canvas, x+82,20,x+82,81), Bar(canvas, x+75,24,x+53,79),
            Bar(canvas, x+48,20,x+48,81), Bar(canvas, x+14+7,24,x+48-5,79), Bar(canvas, x+14,20,x+14,81),
            Dot(canvas, x+82+10,154),
            Bar(canvas, x+14+4,T,x+82-4,T), Bar(canvas, x+14+4,B,x+82-4,B), null,
            Bar(canvas, x+82,89,x+82,150), Bar(canvas, x+48+5,91,x+82-7,146), Bar(canvas, x+48,89,x+48,150),
            Bar(canvas, x+48-5,91,x+14+7,146), Bar(canvas, x+14,89,x+14,150), Bar(canvas, x+48+4,85,x+82-4,85),
        ];
    }

    private static Shape[] BuildSevenSegCell(Canvas canvas, int col)
    {
        var x = col * CellW;
        // Only bits 1–7 are drawn: 7 top, 6 and 5 right, 4 bottom, 3 and 2 left, and 1 middle.
        var s = new Shape[16];
        s[7] = Bar(canvas, x+14+4,T,x+82-4,T);
        s[6] = Bar(canvas, x+82,20,x+82,81);
        s[5] = Bar(canvas, x+82,89,x+82,150);
        s[4] = Bar(canvas, x+14+4,B,x+82-4,B);
        s[3] = Bar(canvas, x+14,89,x+14,150);
        s[2] = Bar(canvas, x+14,20,x+14,81);
        s[1] = Bar(canvas, x+14+4,85,x+82-4,85);
        return s;
    }

    private static Line Bar(Canvas canvas, double x1,double y1,double x2,double y2)
    {
        var l = new Line { X1=x1,Y1=y1,X2=x2,Y2=y2,StrokeThickness=Stroke,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round };
        canvas.Children.Add(l); return l;
    }

    private static Ellipse Dot(Canvas canvas,double cx,double cy)
    {
        var d=new Ellipse{Width=11,Height=11,StrokeThickness=Stroke};
        // The dot is 11 units wide, so offsetting it by 5.5 centres it on cx, cy.
        Canvas.SetLeft(d,cx-5.5);Canvas.SetTop(d,cy-5.5);canvas.Children.Add(d);return d;
    }

    private static readonly Windows.UI.Color DefaultLit = Windows.UI.Color.FromArgb(255,255,65,46);
    private static readonly Windows.UI.Color DefaultUnlit = Windows.UI.Color.FromArgb(255,56,14,10);
    private static readonly Windows.UI.Color DefaultBackground = Windows.UI.Color.FromArgb(255,20,5,4);
    private const double CellW=100,CellH=170,Stroke=9,L=14,R=82,T=16,B=154,MX=48,MY=85;
}
