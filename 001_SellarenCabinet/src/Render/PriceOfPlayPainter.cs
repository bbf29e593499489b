using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The price of play. It is drawn either as a plain caption formatted from the current reading,
/// or as a two-line red sticker whose lines are measured and scaled to fit inside its border.
/// </summary>
internal sealed class PriceOfPlayPainter : IElementPainter
{
    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 CaptionInk = new(0xA8, 0x9A, 0x78, 0xFF);

    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 StickerRed = new(0xCC, 0x00, 0x00, 0xFF);

    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 White = new(0xFF, 0xFF, 0xFF, 0xFF);

    private const float CostSize = 130;

    private const float PlaySize = 105;

    private const float Inset = 2;

    private const string StickerFace = "Impact";

    private readonly RenderContext _context;

    private readonly TextPainter _text;

    public PriceOfPlayPainter(RenderContext context, TextPainter text)
    {
        _context = context;
        _text = text;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not PriceOfPlayElement price)
        {
            return;
        }

        var box = _context.Box(price);
        // The reading is null when there is no wiring or no price source.
        var reading = _context.Wiring?.PriceOfPlay?.Invoke(frame);

        // The sticker is drawn even without a reading. Its stake line is then blank.
        if (price.Style == PriceOfPlayStyle.Sticker)
        {
            Sticker(canvas, price, box, reading);
            return;
        }

        if (reading is null)
        {
            return;
        }

        // Without a percent, the element's Format is ignored. Placeholders are replaced as plain
        // text, so other braces stay. The format "{0} at {1}%" with 20p and 96 gives "20p at 96%".
        string text = (reading.Percent is null ? "{0} play" : price.Format).Replace("{0}", reading.StakeLabel)
            .Replace("{1}", reading.Percent?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        var align = price.Align switch
        {
            TextAlign.Right => SixLabors.Fonts.HorizontalAlignment.Right,
            TextAlign.Center => SixLabors.Fonts.HorizontalAlignment.Center,
            _ => SixLabors.Fonts.HorizontalAlignment.Left,
        };
        _text.Text(
            canvas, text, box, RenderColour.Parse(price.Colour, CaptionInk),
            price.FontFamily, _context.Px(price.FontSize), price.Bold, align,
            SixLabors.Fonts.VerticalAlignment.Center, wrap: false);
    }

    /// <summary>
    /// The fixed red badge: the stake above the play label, both in the sticker face. The two
    /// lines share one scale and are centred in the field inside the border.
    /// </summary>
    private void Sticker(Image<Rgba32> canvas, PriceOfPlayElement price, RectangleF box, PriceOfPlayReading? reading)
    {
        // The frame is inset by half its thickness, so the outer edge of the stroke meets the
        // element's rectangle.
        float border = _context.Px(price.BorderThickness);
        float halfBorder = border / 2;
        var frame = RenderDraw.Rect(new RectangleF(
            box.X + halfBorder, box.Y + halfBorder,
            Math.Max(1, box.Width - border), Math.Max(1, box.Height - border)));
        RenderDraw.Fill(canvas, frame, RenderColour.Parse(price.StickerFill, StickerRed));
        RenderDraw.Stroke(canvas, frame, RenderColour.Parse(price.BorderColour, White), border);

        // The field starts inside the full border width, plus a 2-unit margin.
        float inset = border + _context.Px(Inset);
        var field = new RectangleF(
            box.X + inset, box.Y + inset,
            Math.Max(1, box.Width - (2 * inset)), Math.Max(1, box.Height - (2 * inset)));
        string cost = reading?.StakeLabel ?? string.Empty;
        // Both lines are measured in the bold sticker face, the same as they are drawn, so the fit
        // matches the drawn text.
        float widest = Math.Max(Advance(cost, CostSize), Advance(price.PlayLabel, PlaySize));
        // A single scale makes the stacked lines (130 + 105 = 235) fit the height and the wider
        // line fit the width. A 100 x 60 field gives 60 / 235 = 0.255 for the height. Max(1f)
        // avoids dividing by zero when both lines are empty.
        float scale = Math.Min(field.Width / Math.Max(1f, widest), field.Height / (CostSize + PlaySize));
        // Centres the pair of lines vertically within the field.
        float top = field.Y + ((field.Height - ((CostSize + PlaySize) * scale)) / 2);
        var ink = RenderColour.Parse(price.StickerTextColour, White);

        _text.Text(canvas, cost, new RectangleF(field.X, top, field.Width, CostSize * scale), ink, StickerFace, CostSize * scale, true, SixLabors.Fonts.HorizontalAlignment.Center, SixLabors.Fonts.VerticalAlignment.Center, wrap: false);
        _text.Text(canvas, price.PlayLabel, new RectangleF(field.X, top + (CostSize * scale), field.Width, PlaySize * scale), ink, StickerFace, PlaySize * scale, true, SixLabors.Fonts.HorizontalAlignment.Center, SixLabors.Fonts.VerticalAlignment.Center, wrap: false);
    }

    private float Advance(string line, float size)
    {
        if (string.IsNullOrEmpty(line))
        {
            return 0;
        }

        var options = new SixLabors.Fonts.TextOptions(_context.Fonts.Font(StickerFace, size, true));
        return SixLabors.Fonts.TextMeasurer.MeasureAdvance(line, options).Width;
    }
}
