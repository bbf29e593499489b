/*
 * Draws one lamp spot's marks on a canvas layer: a shaded and a plain outer ring, an optional
 * dashed inner ring pair, a centre dot, a floating label, and a transparent press patch whose Tag
 * holds the line number. The constructor builds every element collapsed. AddTo puts them on a
 * panel, Arrange sizes, places and shows them from a LampSpotShape, and Remove detaches them from
 * whatever panel holds them. Every drawn part has hit testing off, so the press patch is the only
 * part that takes pointer input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout.Editing;
using Windows.UI;
using Media = Microsoft.UI.Xaml.Media;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// One floating warning lamp's marks on the lamps lens (§11.8 v3 §3).
/// </summary>
internal sealed class LampSpotAdorner
{
    /// <summary>
    /// Each plain ring is placed over a shade ring of the same size but a thicker stroke, so the
    /// dark shade shows as an outline around it.
    /// </summary>
    private static readonly Color Shade = Color.FromArgb(153, 0, 0, 0);
    private static readonly Color Plain = Color.FromArgb(230, 255, 255, 255);

    private readonly Ellipse _outerShade;
    private readonly Ellipse _outer;
    private readonly Ellipse _innerShade;
    private readonly Ellipse _inner;
    private readonly Ellipse _centre;
    private readonly Border _label;
    private readonly TextBlock _labelText;

    private readonly Media.SolidColorBrush _plain = new(Plain);

    public LampSpotAdorner(int line, string label, int drawnZIndex, int pressZIndex)
    {
        Line = line;
        Label = label;

        _outerShade = Ring(Shade, dashed: false);
        _outer = Ring(Plain, dashed: false);
        _innerShade = Ring(Shade, dashed: true);
        _inner = Ring(Plain, dashed: true);
        _centre = new Ellipse { Fill = new Media.SolidColorBrush(Plain), Stroke = new Media.SolidColorBrush(Shade), IsHitTestVisible = false };

        _labelText = new TextBlock { Text = label, Foreground = new Media.SolidColorBrush(Microsoft.UI.Colors.White), IsHitTestVisible = false };
        _label = new Border
        {
            Background = new Media.SolidColorBrush(Color.FromArgb(204, 0, 0, 0)),
            Child = _labelText,
            IsHitTestVisible = false,
        };

        PressPatch = new Ellipse { Fill = new Media.SolidColorBrush(Microsoft.UI.Colors.Transparent), Tag = line };

        // Drawn parts and the press patch get separate z indexes, so a caller can stack press
        // patches apart from the drawn marks. All stay collapsed until Arrange shows them.
        foreach (FrameworkElement drawn in Drawn)
        {
            Canvas.SetZIndex(drawn, drawnZIndex);
            drawn.Visibility = Visibility.Collapsed;
        }

        Canvas.SetZIndex(PressPatch, pressZIndex);
        PressPatch.Visibility = Visibility.Collapsed;
    }

    /// <summary>The luminaire's symbol index.</summary>
    public int Line { get; }

    /// <summary>The luminaire's symbol index, as a label.</summary>
    public string Label { get; }

    /// <summary>The transparent patch that takes the press.</summary>
    public Ellipse PressPatch { get; }

    /// <summary>The adorner's whole visible set (its parts).</summary>
    public IEnumerable<UIElement> Parts
    {
        get
        {
            // A new list is built on each read. The press patch comes last, so AddTo appends it
            // after the drawn parts.
            List<UIElement> parts = [];
            parts.AddRange(Drawn);
            parts.Add(PressPatch);
            return parts;
        }
    }

    private IEnumerable<FrameworkElement> Drawn => [_outerShade, _outer, _innerShade, _inner, _centre, _label];

    /// <summary>
    /// True only when every part's parent is this layer. A single detached part, or one on another
    /// panel, makes it false.
    /// </summary>
    public bool IsOn(Panel layer) => Parts.All(part => part is FrameworkElement { Parent: var parent } && parent == layer);

    public void AddTo(Panel layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        foreach (UIElement part in Parts)
        {
            layer.Children.Add(part);
        }
    }

    public void Remove()
    {
        foreach (UIElement part in Parts)
        {
            // Parts without a panel parent are skipped, so calling Remove again after detaching
            // does nothing.
            if (part is FrameworkElement { Parent: Panel parent })
            {
                parent.Children.Remove(part);
            }
        }
    }

    /// <summary>
    /// Sizes and positions the marks in lens coordinates from the luminaire's shape, and
    /// hides them all when there is no shape or it has no extent.
    /// </summary>
    public void Arrange(LampSpotShape? shape, double scale, double tolerance, bool chosen, Media.Brush accent)
    {
        ArgumentNullException.ThrowIfNull(accent);
        // A null shape, or a UnitX or UnitY that is zero, negative or NaN, fails this pattern and
        // hides every part, the press patch included.
        if (shape is not { UnitX: > 0, UnitY: > 0 } spot)
        {
            foreach (UIElement part in Parts)
            {
                part.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // The chosen spot uses the accent brush for both ring strokes and the dot fill. Other
        // spots share the one plain brush.
        Media.Brush stroke = chosen ? accent : _plain;
        _outer.Stroke = stroke;
        _inner.Stroke = stroke;
        _centre.Fill = stroke;

        Place(_outerShade, spot.CentreX, spot.CentreY, spot.RadiusX, spot.RadiusY, 3.5 * scale);
        Place(_outer, spot.CentreX, spot.CentreY, spot.RadiusX, spot.RadiusY, (chosen ? 2.0 : 1.5) * scale);

        // The inner rings need both a positive InnerRadius and a positive Feather. Place still
        // hides them if the inner radii are not positive.
        bool drawInner = spot.InnerRadius > 0 && spot.Feather > 0;
        Place(_innerShade, spot.CentreX, spot.CentreY, spot.InnerRadiusX, spot.InnerRadiusY, 3.0 * scale, drawInner);
        Place(_inner, spot.CentreX, spot.CentreY, spot.InnerRadiusX, spot.InnerRadiusY, 1.0 * scale, drawInner);

        double dot = 3.0 * scale;
        // With scale 2 the dot radius is 6, giving a 12-wide dot whose left edge is at CentreX −
        // 6.
        Place(_centre, spot.CentreX, spot.CentreY, dot, dot, scale);

        // Floating above the lamp's right.
        _labelText.FontSize = 11 * scale;
        _labelText.FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal;
        _label.Padding = new Thickness(4 * scale, scale, 4 * scale, 2 * scale);
        _label.CornerRadius = new CornerRadius(3 * scale);
        Canvas.SetLeft(_label, spot.CentreX + 5 * scale);
        Canvas.SetTop(_label, spot.CentreY - 20 * scale);
        _label.Visibility = Visibility.Visible;

        (double patchX, double patchY) = LampSpotGeometry.PressRadii(spot, tolerance);
        // With press radii (10, 6), the patch is a 20 × 12 ellipse centred on the spot.
        PressPatch.Width = 2 * patchX;
        PressPatch.Height = 2 * patchY;
        Canvas.SetLeft(PressPatch, spot.CentreX - patchX);
        Canvas.SetTop(PressPatch, spot.CentreY - patchY);
        PressPatch.Visibility = Visibility.Visible;
    }

    private static Ellipse Ring(Color colour, bool dashed)
    {
        Ellipse ellipse = new() { Stroke = new Media.SolidColorBrush(colour), IsHitTestVisible = false };
        if (dashed)
        {
            // XAML dash lengths are in units of stroke thickness: 4 on, 3 off.
            ellipse.StrokeDashArray = [4, 3];
        }

        return ellipse;
    }

    private static void Place(Ellipse ellipse, double centreX, double centreY, double radiusX, double radiusY, double thickness, bool shown = true)
    {
        // Written as !(r > 0) so that NaN radii are hidden along with zero and negative ones.
        if (!shown || !(radiusX > 0) || !(radiusY > 0))
        {
            ellipse.Visibility = Visibility.Collapsed;
            return;
        }

        // A radius of 8 about the centre (50, 40) gives a 16-wide ellipse with its top-left corner
        // at (42, 32).
        ellipse.Width = 2 * radiusX;
        ellipse.Height = 2 * radiusY;
        ellipse.StrokeThickness = thickness;
        Canvas.SetLeft(ellipse, centreX - radiusX);
        Canvas.SetTop(ellipse, centreY - radiusY);
        ellipse.Visibility = Visibility.Visible;
    }
}
