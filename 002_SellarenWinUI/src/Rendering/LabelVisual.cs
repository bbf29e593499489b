/*
 * Turns a layout text label into a styled TextBlock for the cabinet view. Weight, colour,
 * alignment, font family, spacing and italics come from the label. When an updater list is
 * supplied and the label is tied to a lamp with a lit colour, an updater is registered that swaps
 * the text colour as that lamp turns on or off. Labels that LabelStyle says need a host are
 * wrapped in a Border carrying the background, border, corner and wrapping settings.
 */
using Sellaren.Cabinet;
using Sellaren.Layout;
using WinColor = Windows.UI.Color;
using Media = Microsoft.UI.Xaml.Media;
using Controls = Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI.Rendering;

internal static class LabelVisual
{
    public static Microsoft.UI.Xaml.FrameworkElement Build(
        TextLabelElement label,
        WinColor fallbackColour,
        List<Action<CabinetFrame>>? updaters = null)
    {
        var text = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = label.Text,
            FontSize = label.FontSize,
            FontWeight = LabelStyle.WeightOf(label) switch
            {
                LabelStyle.LabelWeight.Bold => Microsoft.UI.Text.FontWeights.Bold,
                LabelStyle.LabelWeight.SemiBold => Microsoft.UI.Text.FontWeights.SemiBold,
                _ => Microsoft.UI.Text.FontWeights.Normal,
            },
            Foreground = HexColor.Brush(label.Colour, fallbackColour),
            TextAlignment = label.Align switch
            {
                TextAlign.Center => Microsoft.UI.Xaml.TextAlignment.Center,
                TextAlign.Right => Microsoft.UI.Xaml.TextAlignment.Right,
                _ => Microsoft.UI.Xaml.TextAlignment.Left,
            },
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        var block = text;
        if (!string.IsNullOrEmpty(label.FontFamily))
        {
            // The bold flag is set for weights of 600 and above, which covers both SemiBold and
            // Bold.
            block.FontFamily = LayoutFont.Family(label.FontFamily, block.FontWeight.Weight >= 600);
        }
        // A zero spacing is left unset so the TextBlock keeps its default.
        if (label.CharacterSpacing != 0) block.CharacterSpacing = label.CharacterSpacing;
        if (label.Italic) block.FontStyle = Windows.UI.Text.FontStyle.Italic;

        if (updaters is not null && label.Lamp is { } lamp && !string.IsNullOrEmpty(label.LitColour))
        {
            // The resting brush is captured after font styling, so it is exactly the brush the
            // label started with.
            var rest = block.Foreground;
            var lit = HexColor.Brush(label.LitColour, fallbackColour);
            var last = -1;
            updaters.Add(snapshot =>
            {
                // Any lamp level of 1 or more counts as lit. The last value starts at -1, so the
                // first call always assigns a brush, and later calls touch Foreground only when
                // the state changes.
                var level = snapshot.LampLevel(lamp) >= 1 ? 1 : 0;
                if (level == last) return;
                last = level;
                block.Foreground = level == 1 ? lit : rest;
            });
        }

        // A bare label keeps vertical centring, whereas a hosted label defaults to top alignment
        // within its Border.
        if (!LabelStyle.NeedsHost(label)) return block;

        block.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        block.VerticalAlignment = label.VerticalAlign switch
        {
            VerticalTextAlign.Center => Microsoft.UI.Xaml.VerticalAlignment.Center,
            VerticalTextAlign.Bottom => Microsoft.UI.Xaml.VerticalAlignment.Bottom,
            _ => Microsoft.UI.Xaml.VerticalAlignment.Top,
        };
        block.TextWrapping = label.Wrap
            ? Microsoft.UI.Xaml.TextWrapping.Wrap
            : Microsoft.UI.Xaml.TextWrapping.NoWrap;
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Optional(label.BackgroundColour),
            BorderBrush = Optional(label.BorderColour),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(label.BorderThickness),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(label.CornerRadius),
            Child = block,
        };
    }

    /// <summary>
    /// A blank value yields no brush, so nothing is painted. An unparseable value becomes a
    /// transparent brush instead.
    /// </summary>
    private static Media.Brush? Optional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : HexColor.Brush(value, WinColor.FromArgb(0, 0, 0, 0));
}
