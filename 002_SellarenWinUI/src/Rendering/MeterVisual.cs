using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// A rolling-digit meter (<c>window</c> mode): its wheel digits come off the frame's meter
/// counters by the element's <c>meter</c> number, formatted by <see cref="MeterElement.Wheels"/>,
/// with the optional <see cref="MeterElement.Label"/> above at half the font size (at least 8).
/// The font is the element's own <see cref="MeterElement.FontFamily"/>; empty falls back to
/// Consolas. Colours default to light text on a dark wheel.
/// </summary>
internal sealed class MeterVisual : IBoardVisual
{
    private static readonly Windows.UI.Color DefaultText = Windows.UI.Color.FromArgb(0xff, 0xee, 0xee, 0xe6);
    private static readonly Windows.UI.Color DefaultWheel = Windows.UI.Color.FromArgb(0xff, 0x1a, 0x1a, 0x1a);

    private readonly MeterElement _element;
    private readonly TextBlock _wheels;
    private string? _last;

    public MeterVisual(MeterElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        // Starts on the zero-count wheels so the meter shows digits before the first frame
        // arrives.
        _wheels = new TextBlock
        {
            Text = element.Wheels(0L),
            FontSize = element.FontSize,
            Foreground = HexColor.Brush(element.Colour, DefaultText),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = LayoutFont.Family(
                string.IsNullOrEmpty(element.FontFamily) ? "Consolas" : element.FontFamily),
        };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrEmpty(element.Label))
            panel.Children.Add(new TextBlock
            {
                Text = element.Label,
                FontSize = Math.Max(8, element.FontSize * 0.5),
                Foreground = HexColor.Brush(element.Colour, DefaultText),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        panel.Children.Add(_wheels);

        // Without a border colour there is no brush and the thickness is 0. With one, the border
        // is 1 px.
        Visual = new Border
        {
            Background = HexColor.Brush(element.BackgroundColour, DefaultWheel),
            BorderBrush = element.BorderColour == null
                ? null
                : HexColor.Brush(element.BorderColour, Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(element.BorderColour == null ? 0 : 1),
            CornerRadius = new CornerRadius(element.CornerRadius),
            IsHitTestVisible = false,
            Child = panel,
        };
        // The accessible name sits on the Border that holds the label and the wheels.
        AutomationProperties.SetName(Visual, element.Name ?? "Cabinet meter");
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        long[] counts = frame.MeterCounts;
        // A negative or out-of-range meter number reads as a zero count instead of throwing, so a
        // layout naming a meter the frame lacks still shows a zeroed wheel.
        long value = _element.Meter >= 0 && _element.Meter < counts.Length ? counts[_element.Meter] : 0L;
        // Wheels formats the raw count for display.
        string text = _element.Wheels(value);
        // Ordinal comparison against the last text skips rewriting the TextBlock when the
        // formatted wheels have not changed. _last starts null, so the first Update always writes.
        if (string.Equals(text, _last, StringComparison.Ordinal)) return;
        _last = text;
        _wheels.Text = text;
    }
}
