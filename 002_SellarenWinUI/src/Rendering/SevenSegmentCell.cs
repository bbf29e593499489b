using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// One digit of a LED display drawn as text: the glyph the segments read as, lit, over an unlit
/// all-segments glyph standing for the glass, with a soft halo that follows the lit glyph.
/// </summary>
internal sealed class SevenSegmentCell : Grid
{
    private const double CellFontSize = 32;
    private const double HaloWeight = 0.35;

    private readonly TextBlock _halo;

    private SevenSegmentCell(TextBlock halo, TextBlock headline, TextBlock body)
    {
        _halo = halo;
        Children.Add(headline);
        Children.Add(halo);
        Children.Add(body);
        // The halo carries the body's text and colour whenever they change.
        body.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => _halo.Text = body.Text);
        body.RegisterPropertyChangedCallback(TextBlock.ForegroundProperty, (_, _) => _halo.Foreground = body.Foreground);
    }

    /// <summary>
    /// A cell in the style's colours, the element's own lit and unlit colours winning; the point
    /// is drawn after the glyph where <paramref name="showDecimal"/>.
    /// </summary>
    public static SevenSegmentCell Build(SegmentLedStyle style, string? unlitColour, string? litColour,
        out Brush onBrush, out Brush offBrush, out TextBlock body, out TextBlock headline, bool showDecimal)
    {
        var (litHex, unlitHex) = style.Colours();
        onBrush = HexColor.Brush(litColour ?? litHex, Microsoft.UI.Colors.OrangeRed);
        offBrush = HexColor.Brush(unlitColour ?? unlitHex, Microsoft.UI.Colors.DimGray);
        TextBlock Layer() => new()
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = CellFontSize,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        headline = Layer();
        body = Layer();
        var halo = Layer();
        halo.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        halo.RenderTransform = new ScaleTransform { ScaleX = 1.12, ScaleY = 1.12 };
        halo.Opacity = 0;
        var cell = new SevenSegmentCell(halo, headline, body) { Padding = new Thickness(2, 0, 2, 0) };
        if (showDecimal)
        {
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var point = Layer();
            point.Text = ".";
            point.Foreground = onBrush;
            SetColumn(point, 1);
            cell.Children.Add(point);
        }
        return cell;
    }

    /// <summary>How strongly the lit glyph glows, 0 to 1.</summary>
    public void SetGlowStrength(double strength) => _halo.Opacity = Math.Clamp(strength, 0, 1) * HaloWeight;

    /// <summary>The character a segment pattern reads as; a blank for no segments.</summary>
    public static char CharForCode(byte code) => code == 0 ? ' ' : SegmentGlyphs.Decode(code);

    /// <summary>The glyph drawn unlit behind a code: every segment, as the glass shows them.</summary>
    public static char HeadlineForCode(byte code) => '8';

    /// <summary>Colours the cell for a code: the glyph lit where any segment is, the glass unlit.</summary>
    public static void ApplyCode(byte code, TextBlock body, TextBlock headline, Brush onBrush, Brush offBrush)
    {
        body.Foreground = code == 0 ? offBrush : onBrush;
        headline.Foreground = offBrush;
    }
}
