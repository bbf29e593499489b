/*
 * Builds a glass panel of seven-segment digits that ignores pointer input, and lights or dims each
 * bound segment per frame. The constructor gives each digit an equal-width Viewbox column. Each
 * column scales a fixed 124 by 180 canvas holding seven bar rectangles and a round point. It also
 * records every shape that has a lamp binding. Update reads each binding's level from the frame
 * and changes a shape's opacity only when that level differs from the last one applied.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

internal sealed class LampSegmentDisplayVisual : IBoardVisual
{
    private static readonly Windows.UI.Color DefaultGlass = Windows.UI.Color.FromArgb(0xFF, 0x0B, 0x10, 0x0C);
    private static readonly Windows.UI.Color DefaultBorder = Windows.UI.Color.FromArgb(0xFF, 0x2A, 0x33, 0x2C);
    private static readonly Windows.UI.Color DefaultGlow = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x4A, 0x2A);

    /// <summary>
    /// Unbound and unlit segments keep this faint opacity, so the outline of the unlit digit stays
    /// visible behind the glass.
    /// </summary>
    private const double GhostOpacity = 0.08;
    private const double DimOpacity = 0.45;

    /// <summary>
    /// Boxes are in canvas units, indexed by segment position 0 to 6 in the same order as a digit's
    /// Segments list; position 7 is the round point, which is drawn separately.
    /// </summary>
    private static readonly (double X, double Y, double W, double H)[] SegmentBoxes =
    {
        (14, 4, 72, 16),
        (82, 12, 16, 74),
        (82, 94, 16, 74),
        (14, 160, 72, 16),
        (2, 94, 16, 74),
        (2, 12, 16, 74),
        (14, 82, 72, 16),
    };

    /// <summary>
    /// Each entry keeps its last applied level in a one-element array because foreach yields copies
    /// of the tuples, and writing through the shared array makes the cached level persist; the -1
    /// start lets the first Update apply any real level.
    /// </summary>
    private readonly List<(LampBinding Binding, Shape Shape, int[] Last)> _segments = new();

    public LampSegmentDisplayVisual(LampSegmentDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        var glow = HexColor.Brush(element.GlowColour, DefaultGlow);
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 8, 10, 8) };

        for (var i = 0; i < element.Digits.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var digit = element.Digits[i];
            var canvas = new Canvas { Width = 124, Height = 180 };
            // All eight shapes are drawn for every digit whether bound or not, so every digit
            // keeps the same outline; only positions with a non-null binding are tracked for
            // Update.
            for (var s = 0; s < 8; s++)
            {
                Shape shape;
                if (s < SegmentBoxes.Length)
                {
                    var (x, y, w, h) = SegmentBoxes[s];
                    shape = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, RadiusX = 3, RadiusY = 3 };
                    Canvas.SetLeft(shape, x);
                    Canvas.SetTop(shape, y);
                }
                else
                {
                    shape = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 16, Height = 16 };
                    Canvas.SetLeft(shape, 104);
                    Canvas.SetTop(shape, 160);
                }
                shape.Fill = glow;
                shape.Opacity = GhostOpacity;
                canvas.Children.Add(shape);
                // A Segments list shorter than eight, or a null entry, leaves those shapes at
                // ghost opacity for good.
                if (s < digit.Segments.Count)
                {
                    var binding = digit.Segments[s];
                    if (binding != null) _segments.Add((binding, shape, new[] { -1 }));
                }
            }

            var viewbox = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
            Grid.SetColumn(viewbox, i);
            grid.Children.Add(viewbox);
        }

        // Hit testing is off so pointer input passes through the display to whatever lies beneath
        // it.
        var border = new Border
        {
            CornerRadius = new CornerRadius(element.CornerRadius),
            Background = HexColor.Brush(element.GlassColour, DefaultGlass),
            BorderBrush = HexColor.Brush(element.BorderColour, DefaultBorder),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = grid,
        };
        AutomationProperties.SetName(border, element.Name ?? "Cabinet lamp display");
        Visual = border;
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        foreach (var entry in _segments)
        {
            var level = CabinetRenderHelpers.LampLevel(frame, entry.Binding);
            if (entry.Last[0] == level) continue;
            entry.Last[0] = level;
            // A level of 2 or more is fully lit, 1 is dim at 0.45, and 0 or anything lower falls
            // back to ghost opacity.
            entry.Shape.Opacity = level >= 2 ? 1.0 : level == 1 ? DimOpacity : GhostOpacity;
        }
    }
}
