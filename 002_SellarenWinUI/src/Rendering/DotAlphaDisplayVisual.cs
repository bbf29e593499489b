/*
 * Draws a 96-column dot-matrix readout on a fixed canvas that a Viewbox stretches to fill its
 * slot. The constructor lays every dot out once as a rectangle painted with the unlit brush. Each
 * Update then repaints only the columns whose byte changed since the last frame. Every lit dot
 * shares one brush, so a change in brightness recolours them all by resetting that brush's colour
 * rather than touching any rectangle.
 */
using System;
using System.Collections.Generic;
using Sellaren.Cabinet;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Windows.UI;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// One dot-matrix alpha display: 96 columns of 7 dots, with a single dot
/// in each point column.
/// </summary>
internal sealed class DotAlphaDisplayVisual : IBoardVisual
{
    static readonly Color DefaultLit = Color.FromArgb(255, 0x00, 0xFF, 0xFF);
    static readonly Color DefaultUnlit = Color.FromArgb(255, 0x00, 0x2C, 0x2C);
    static readonly Color DefaultGlass = Color.FromArgb(255, 0x00, 0x00, 0x00);

    readonly Color _litColour;
    readonly Color _unlitColour;
    readonly Brush _unlit;
    readonly int[] _last;

    SolidColorBrush _lit;
    readonly List<Rectangle[]> _columns = [];
    int _brightness = -1;

    /// <summary>
    /// Point columns get one rectangle and the rest get seven, so each entry of _columns is as long
    /// as that column has dots and Update can index them by dot.
    /// </summary>
    public DotAlphaDisplayVisual(DotAlphaDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        _litColour = HexColor.Parse(element.LitColour, DefaultLit);
        _unlitColour = HexColor.Parse(element.UnlitColour, DefaultUnlit);
        _unlit = new SolidColorBrush(_unlitColour);
        _lit = new SolidColorBrush(Blend(element.Brightness));

        (int width, int height) = element.NaturalSize();
        Canvas canvas = new()
        {
            Width = width,
            Height = height,
            Background = HexColor.Brush(element.GlassColour, DefaultGlass)
        };

        int count = 96;
        for (int column = 0; column < count; column++)
        {
            bool point = DotAlphaDisplayElement.IsPointColumn(column);
            int dots = point ? 1 : 7;
            Rectangle[] rects = new Rectangle[dots];
            for (int dot = 0; dot < dots; dot++)
            {
                (int left, int top) origin = element.DotOrigin(column, dot);
                Rectangle rect = new()
                {
                    Width = element.DotWidth,
                    Height = element.DotHeight,
                    Fill = _unlit
                };
                Canvas.SetLeft(rect, origin.left);
                Canvas.SetTop(rect, origin.top);
                canvas.Children.Add(rect);
                rects[dot] = rect;
            }

            _columns.Add(rects);
        }

        // Starting every column at -1 means the first Update repaints them all, because a column
        // value read from a byte array is never negative.
        _last = new int[count];
        Array.Fill(_last, -1);

        Viewbox box = new() { Child = canvas, Stretch = Stretch.Fill, IsHitTestVisible = false };
        AutomationProperties.SetName(box, element.Name ?? "Dot alpha display");
        Visual = box;
    }

    public FrameworkElement Visual { get; }

    /// <summary>
    /// The first frame only records the snapshot brightness, because _lit was already built from
    /// the element's own brightness. After that, any change reblends the single shared lit brush.
    /// </summary>
    public void Update(CabinetFrame frame)
    {
        if (_brightness < 0)
        {
            _brightness = frame.Snapshot.DotAlphaBrightness;
        }
        else if (frame.Snapshot.DotAlphaBrightness != _brightness)
        {
            _brightness = frame.Snapshot.DotAlphaBrightness;
            _lit.Color = Blend(_brightness);
        }

        byte[] columns = frame.Snapshot.DotAlphaColumns;
        for (int column = 0; column < _columns.Count; column++)
        {
            // Columns past the end of the snapshot's array are treated as blank (0).
            int value = column < columns.Length ? columns[column] : 0;
            if (_last[column] == value)
                continue;

            _last[column] = value;
            Rectangle[] rects = _columns[column];
            for (int dot = 0; dot < rects.Length; dot++)
                rects[dot].Fill = DotAlphaDisplayElement.Lit(column, dot, value) ? _lit : _unlit;
        }
    }

    /// <summary>
    /// Blends lit over unlit by the step's alpha out of 255. With the default colours and an alpha
    /// of 128, green is 44 + (255 - 44) * 128 / 255 = 44 + 105 = 149. Integer division truncates
    /// toward zero, so channels where lit is below unlit also land between the two.
    /// </summary>
    Color Blend(int step)
    {
        int alpha = DotAlphaDisplayElement.Alpha(step);
        byte Mix(byte lit, byte unlit) => (byte)(unlit + (lit - unlit) * alpha / 255);
        return Color.FromArgb(255,
            Mix(_litColour.R, _unlitColour.R),
            Mix(_litColour.G, _unlitColour.G),
            Mix(_litColour.B, _unlitColour.B));
    }
}
