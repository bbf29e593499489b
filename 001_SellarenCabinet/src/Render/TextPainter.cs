using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Puts words on a rendered frame: single runs of text, stacks of lines, and the words on a
/// push-button.
/// </summary>
internal sealed class TextPainter
{
    /// <summary>The caption colour used where a layout names none - a warm cream.</summary>
    public static readonly Rgba32 ButtonText = new(243, 236, 218);

    /// <summary>Below this many pixels a line of words stops being legible whatever shape it takes.</summary>
    private const float SmallestPixels = 4f;

    private RenderContext render;

    public TextPainter(RenderContext context)
    {
        render = context;
    }

    /// <summary>
    /// Draws <paramref name="text"/> inside <paramref name="box"/>.
    /// </summary>
    /// <param name="fit">
    /// Shrink the face until the words fit the box.
    /// </param>
    public void Text(
        Image<Rgba32> canvas,
        string text,
        RectangleF box,
        Rgba32 colour,
        string family,
        float size,
        bool bold,
        HorizontalAlignment horizontal = HorizontalAlignment.Center,
        VerticalAlignment vertical = VerticalAlignment.Center,
        bool wrap = true,
        bool fit = true)
    {
        // Nothing is drawn for empty text, a fully transparent colour, or a box with no width or
        // height.
        if (string.IsNullOrEmpty(text) || colour.A == 0 || box.Width <= 0f || box.Height <= 0f)
        {
            return;
        }

        var options = Options(text, box, family, size, bold, horizontal, vertical, wrap, fit);
        var brush = Brushes.Solid(RenderColour.ToColor(colour));
        canvas.Mutate(c => c.Paint(dc => dc.DrawText(options, text, brush, pen: null!)));
    }

    /// <summary>
    /// Draws the lines stacked and centred in the box, all shrunk by one factor until the
    /// widest fits the box's width and the stack fits its height.
    /// </summary>
    public void Stack(
        Image<Rgba32> canvas,
        IReadOnlyList<(string Text, Rgba32 Colour, float Size)> lines,
        RectangleF box,
        string family,
        bool bold)
    {
        // Empty lines are dropped before measuring, so they take up no height in the stack.
        var words = lines.Where(l => l.Text.Length > 0).ToList();
        if (words.Count == 0 || box.Width <= 0f || box.Height <= 0f)
        {
            return;
        }

        var factor = 1f;
        // At most eight rounds, and the factor only ever shrinks. For example, a stack 200 wide in
        // a 100 box gives 0.5 × 0.97 = 0.485, while one at 102 gives 0.951. The cap of 0.97 makes
        // every round shrink by at least 3%.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var (widest, tall) = StackSize(words, family, bold, factor);
            if (widest <= box.Width && tall <= box.Height)
            {
                break;
            }

            var by = Math.Min(box.Width / Math.Max(1f, widest), box.Height / Math.Max(1f, tall)) * 0.97f;
            factor *= Math.Min(0.97f, by);
            // Stop once the largest line reaches the floor. Lines are clamped to SmallestPixels
            // from here on, so the stack may still overflow the box.
            if (words.Max(l => l.Size) * factor <= SmallestPixels)
            {
                break;
            }
        }

        // This is measured again because the last round can shrink the factor without measuring.
        // If the stack is still too tall, top lands above the box and the overflow is split evenly
        // above and below.
        var occupied = StackSize(words, family, bold, factor).Item2;
        var top = box.Y + (box.Height - occupied) / 2f;
        foreach (var (line, colour, size) in words)
        {
            // This uses the same floor as StackSize, so each drawn line is as tall as the one that
            // was measured.
            var font = render.Fonts.Font(family, MathF.Max(SmallestPixels, size * factor), bold);
            var lineHeight = LineHeight(font);

            // The size is already settled, so fitting is off. Wrapping is off so that each line
            // stays within its own line height.
            Text(canvas, line, new RectangleF(box.X, top, box.Width, lineHeight), colour,
                family, font.Size, bold, wrap: false, fit: false);
            top += lineHeight;
        }
    }

    /// <summary>
    /// The caption a button carries, written across it in its caption colour - or its lit
    /// colour while it is held down. Where the button names no caption, the coin or note it
    /// stands for is written instead; a sub-caption, where there is one, goes under it.
    /// </summary>
    public void ButtonCaption(Image<Rgba32> canvas, ButtonElement button, RectangleF box, bool lit)
    {
        // The written caption comes first, then the money legend. With neither, the text is empty
        // and Stack draws nothing.
        var caption = button.Caption ?? MoneyLegend(button) ?? string.Empty;
        var text = RenderColour.Parse(button.TextColour, ButtonText);

        // The lit colour is used only if it parses; otherwise the ordinary caption colour stays.
        if (lit && RenderColour.TryParse(button.LitTextColour, out var litText))
        {
            text = litText;
        }

        // Inset by a little, that the letters are not written against the bezel as it falls away.
        var inset = render.Px(4);
        var inner = new RectangleF(
            box.X + inset,
            box.Y + inset,
            Math.Max(1f, box.Width - (inset * 2f)),
            Math.Max(1f, box.Height - (inset * 2f)));

        // A size of zero or less means the defaults: 14 alone, or 13 over 11 with a sub-caption. A
        // given size puts the sub-caption at 85% of it.
        var size = button.FontSize > 0 ? button.FontSize : 0d;
        if (string.IsNullOrEmpty(button.SubCaption))
        {
            Stack(
                canvas,
                [(caption, text, render.Px(size > 0 ? size : 14d))],
                inner,
                button.FontFamily,
                button.FontBold ?? true);
        }
        else
        {
            Stack(
                canvas,
                [
                    (caption, text, render.Px(size > 0 ? size : 13d)),
                    (button.SubCaption, RenderColour.Fade(text, 0.85), render.Px(size > 0 ? size * 0.85 : 11d))
                ],
                inner,
                button.FontFamily,
                button.FontBold ?? true);
        }
    }

    /// <summary>
    /// The money a button stands for: the note it names, else the coin it names, else its
    /// coin or note value in pence - null where it names none.
    /// </summary>
    private static string? MoneyLegend(ButtonElement button)
    {
        // The pence come from the coin first, then CoinPence, then NotePence. A named note still
        // wins over all of these.
        var pence = button.Coin is { } coin ? Sellaren.Core.Money.CoinDenominations.Pence(coin) : button.CoinPence ?? button.NotePence;
        if (button.Note is { } note)
        {
            return Sellaren.Core.Money.NoteDenominations.Label(note);
        }

        return pence is not { } p ? null : Pence(p);
    }

    /// <summary>
    /// 250 gives "£2.50", 200 gives "£2", 100 gives "£1" and 5 gives "5p".
    /// </summary>
    private static string Pence(int pence) =>
        pence >= 100 ? (pence % 100) == 0 ? $"£{pence / 100}" : $"£{pence / 100}.{pence % 100:00}" : $"{pence}p";

    private RichTextOptions Options(
        string text,
        RectangleF box,
        string family,
        float size,
        bool bold,
        HorizontalAlignment horizontal,
        VerticalAlignment vertical,
        bool wrap,
        bool fit)
    {
        var font = render.Fonts.Font(family, size, bold);
        var options = Make(font, box, horizontal, vertical, wrap);

        // A half-pixel tolerance keeps rounding in the measurement from forcing a shrink.
        for (var attempt = 0; fit && attempt < 8; attempt++)
        {
            var measured = TextMeasurer.MeasureBounds(text, options);
            if (measured.Width <= box.Width + 0.5f && measured.Height <= box.Height + 0.5f)
            {
                break;
            }

            var by = Math.Min(box.Width / Math.Max(1f, measured.Width), box.Height / Math.Max(1f, measured.Height)) * 0.97f;
            var smaller = font.Size * Math.Min(0.97f, by);
            // The face is clamped to the floor and shrinking stops, so the text may still overflow
            // the box.
            if (smaller < SmallestPixels)
            {
                font = render.Fonts.Font(family, SmallestPixels, bold);
                options = Make(font, box, horizontal, vertical, wrap);
                break;
            }

            font = render.Fonts.Font(family, smaller, bold);
            options = Make(font, box, horizontal, vertical, wrap);
        }

        return options;
    }

    private static RichTextOptions Make(Font font, RectangleF box, HorizontalAlignment horizontal, VerticalAlignment vertical, bool wrap)
    {
        // The origin is the anchor point for the alignment: the left edge, the right edge, or the
        // centre of the box.
        var x = horizontal switch
        {
            HorizontalAlignment.Left => box.Left,
            HorizontalAlignment.Right => box.Right,
            _ => box.Left + (box.Width / 2f)
        };

        var y = vertical switch
        {
            VerticalAlignment.Top => box.Top,
            VerticalAlignment.Bottom => box.Bottom,
            _ => box.Top + (box.Height / 2f)
        };

        return new RichTextOptions(font)
        {
            Origin = new PointF(x, y),
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            TextAlignment = horizontal switch
            {
                HorizontalAlignment.Left => TextAlignment.Start,
                HorizontalAlignment.Right => TextAlignment.End,
                _ => TextAlignment.Center
            },
            WrappingLength = wrap ? box.Width : -1f
        };
    }

    /// <summary>
    /// This scales the font's design units to pixels. For example, 2400 units at 2048 per em and
    /// size 16 gives 18.75 px.
    /// </summary>
    private static float LineHeight(Font font) =>
        font.FontMetrics.HorizontalMetrics.LineHeight * font.Size / font.FontMetrics.UnitsPerEm;

    private (float Width, float Height) StackSize(
        List<(string Text, Rgba32 Colour, float Size)> lines,
        string family,
        bool bold,
        float factor)
    {
        var widest = 0f;
        var tall = 0f;
        foreach (var (text, _, size) in lines)
        {
            var font = render.Fonts.Font(family, MathF.Max(SmallestPixels, size * factor), bold);
            // Only the width is taken from the measured bounds. Height comes from the summed line
            // heights, so the spacing does not depend on glyph shapes.
            var measured = TextMeasurer.MeasureBounds(text, new TextOptions(font));
            widest = MathF.Max(widest, measured.Width);
            tall += LineHeight(font);
        }

        return (widest, tall);
    }
}
