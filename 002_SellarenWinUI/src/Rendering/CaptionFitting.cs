using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Shrinks a caption's <c>FontSize</c> until its text measures inside the bounds allotted for it,
/// using <see cref="Sellaren.Layout.CaptionFit"/> to pick the size.
/// </summary>
/// <remarks>
/// Measures are taken against an off-screen clone rather than against the caption itself. The
/// clone keeps the caption's font family, weight and alignment, wraps at word boundaries, and is
/// measured once; its desired size is read from it directly.
/// </remarks>
internal static class CaptionFitting
{
    /// <summary>
    /// Fits <paramref name="text"/> into <paramref name="width"/> by <paramref name="height"/>.
    /// </summary>
    public static void Fit(TextBlock text, double size, double width, double height)
    {
        // Empty or whitespace text, or bounds with no area, skips fitting and sets the requested
        // size unchanged.
        if (string.IsNullOrWhiteSpace(text.Text) || width <= 0 || height <= 0)
        {
            text.FontSize = size;
            return;
        }

        // Single words are measured at an unbounded width; the whole text is measured at the
        // final width, where its height is what counts.
        text.FontSize = Sellaren.Layout.CaptionFit.Size(
            text.Text,
            size,
            width,
            height,
            (word, at) => Measure(text, word, at, double.PositiveInfinity).Width,
            (all, at) => Measure(text, all, at, width).Height);
    }

    /// <summary>Fits a button, which wraps around the caption its chrome leaves inside it.</summary>
    public static void FitButton(Button button, double width, double height)
    {
        // Padding and BorderThickness are both inside the Button's own size, so the caption is
        // fitted into the rectangle that remains inside them.
        var padding = button.Padding;
        var border = button.BorderThickness;
        // For a button smaller than its chrome these reach zero or below, and Fit then only keeps
        // the current size.
        double inner = width - padding.Left - padding.Right - border.Left - border.Right;
        double innerHeight = height - padding.Top - padding.Bottom - border.Top - border.Bottom;

        switch (button.Content)
        {
            case TextBlock text:
                // Only a caption wider than the inner width on a single line is wrapped and shrunk.
                if (!string.IsNullOrWhiteSpace(text.Text)
                    && Measure(text, text.Text, text.FontSize, double.PositiveInfinity).Width > inner)
                {
                    // Wrapping is switched on so the shown caption wraps the way the measurement
                    // assumes.
                    text.TextWrapping = TextWrapping.WrapWholeWords;
                    // The starting size is the current FontSize, so a caption already shrunk by an
                    // earlier call starts from that size.
                    Fit(text, text.FontSize, inner, innerHeight);
                }
                break;
            case StackPanel panel:
                // Each line of a stacked caption is fitted to the inner width.
                foreach (TextBlock line in panel.Children.OfType<TextBlock>())
                {
                    line.TextWrapping = TextWrapping.WrapWholeWords;
                    // An infinite height leaves width as the only limit. Children that are not
                    // TextBlocks are left alone.
                    Fit(line, line.FontSize, inner, double.PositiveInfinity);
                }
                break;
        }
    }

    /// <summary>
    /// Centres a face-legend button's caption, clearing the Button's padding, and fits it inside
    /// the button's border.
    /// </summary>
    public static void FitFaceLegend(Button button, double width, double height)
    {
        // Padding is cleared first so only the border is taken from the given size.
        button.Padding = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;

        if (button.Content is TextBlock text)
        {
            var border = button.BorderThickness;
            Fit(text, text.FontSize, width - border.Left - border.Right, height - border.Top - border.Bottom);
        }
    }

    private static Size Measure(TextBlock like, string text, double size, double width)
    {
        // Measuring a separate TextBlock leaves the displayed caption's size and layout untouched.
        TextBlock clone = new()
        {
            Text = text,
            FontFamily = like.FontFamily,
            FontWeight = like.FontWeight,
            FontSize = size,
            TextAlignment = like.TextAlignment,
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        // Height is unbounded, so only the width can force wrapping.
        clone.Measure(new Size(width, double.PositiveInfinity));
        return clone.DesiredSize;
    }
}
