/*
 * Draws the stats panel element in one of three forms picked by its Kind: a credit or win-bank LED
 * readout, or a win plan of symbol cards with award text. A readout either delegates wholly to
 * SegmentPainter.Paint with a built segment element, or draws its own chrome, optional caption and
 * LED well and then calls the static SegmentPainter.Row. The win plan asks the context wiring for
 * the live prize rows and measures each row in design units. Arrange then places the rows, and the
 * whole arrangement is scaled to fit the padded box. PrizeLine draws each row with that one scale,
 * painting lamp glows first so cells and text sit above them.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>Draws the stock stats panel: credit/win readout or winning-plan pay cards.</summary>
internal sealed class StatsPanelPainter : IElementPainter
{
    private readonly RenderContext context;
    private readonly TextPainter textPainter;
    private readonly SegmentPainter segmentPainter;
    private readonly PrizeSymbols symbols;
    /// <summary>
    /// Channels that the credit and bank readouts read their segment bytes from.
    /// </summary>
    private const  int CreditChannel = 13;
    private const  int BankChannel = 15;

    private static readonly Rgba32 PanelFill = new(33, 27, 18);
    private static readonly Rgba32 PanelEdge = new(74, 63, 44);
    private static readonly Rgba32 Accent = new(240, 180, 41);
    private static readonly Rgba32 LedWell = new(7, 6, 5);
    private static readonly Rgba32 CellEdge = new(110, 92, 58);

    // Classic red/smoked LED colours for the plain readout.
    private static readonly Rgba32 ClassicLit = new(255, 59, 30);
    private static readonly Rgba32 ClassicUnlit = new(58, 20, 16);
    private static readonly Rgba32 Highlight = new(255, 210, 74, 102);

    /// <summary>
    /// The sizes from CellWidth onward are design units multiplied by the fitted win-plan scale;
    /// PanelCorner is converted through context.Px instead.
    /// </summary>
    private const double PanelCorner = 8.0;
    private const float CellWidth = 42f;
    private const float CellHeight = 30f;
    private const float CellGap = 6f;
    private const float AwardGap = 8f;
    private const float AwardSize = 14f;
    private const float StackGap = 14f;
    private const float GridColumnGap = 26f;
    private const float GridRowGap = 12f;

    public StatsPanelPainter(RenderContext context, TextPainter text, SegmentPainter segments, PrizeSymbols symbols)
    {
        this.context = context;
        this.textPainter = text;
        this.segmentPainter = segments;
        this.symbols = symbols;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not StatsPanelElement panel)
        {
            return;
        }

        var box = this.context.Box(panel);
        // Kinds other than these three draw nothing.
        switch (panel.Kind)
        {
            case StatsPanelKind.Credit:
                // Credit shows two digits with decimalDigit 0, so no decimal point is ever lit.
                this.Readout(canvas, panel, box, frame, CreditChannel, digits: 2, decimalDigit: 0, "CREDIT", "Credit meter");
                break;
            case StatsPanelKind.Bank:
                // Without wiring or a WinBankDecimalDigit callback the value falls back to 1,
                // giving point position 2; rhythmic style always uses position 2.
                var bankDecimal = this.context.Wiring?.WinBankDecimalDigit?.Invoke(frame) ?? 1;
                this.Readout(canvas, panel, box, frame, BankChannel, digits: 4,
                    panel.Style == ReadoutStyle.Rhythmic ? 2 : bankDecimal + 1, "WIN", "Win bank");
                break;
            case StatsPanelKind.WinPlan:
                this.WinPlan(canvas, panel, box, frame);
                break;
        }
    }

    private void Readout(
        Image<Rgba32> canvas,
        StatsPanelElement panel,
        RectangleF box,
        CabinetFrame frame,
        int channel,
        int digits,
        int decimalDigit,
        string defaultCaption,
        string defaultName)
    {
        // Rhythmic style skips chrome and caption: the whole panel box becomes a bezel-less
        // segment display on the same channel, with reversed digits and the panel's own LED style
        // and colours. The classic branch below ignores those colour settings.
        if (panel.Style == ReadoutStyle.Rhythmic)
        {
            this.segmentPainter.Paint(canvas, new SegmentDisplayElement
            {
                X = panel.X, Y = panel.Y, Width = panel.Width, Height = panel.Height,
                Channel = channel,
                Digits = digits,
                ReverseDigits = true,
                DecimalDigit = decimalDigit,
                Bezel = false,
                Style = panel.LedStyle,
                BackgroundColour = panel.BackgroundColour,
                LitColour = panel.LitColour,
                UnlitColour = panel.UnlitColour,
            }, frame);
            return;
        }

        Chrome(canvas, box);
        var pad = (float)this.context.Px(10);
        var y = box.Y + pad;
        if (panel.ShowCaption)
        {
            var name = panel.Name?.Trim();
            // A blank name, or one matching defaultName case-insensitively, shows the stock
            // caption, so "credit meter" becomes CREDIT; any other name is printed as trimmed.
            var caption = string.IsNullOrWhiteSpace(name) || string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)
                ? defaultCaption
                : name!;
            this.textPainter.Text(canvas, caption, new RectangleF(box.X + pad, y, Math.Max(1, box.Width - 2 * pad), (float)this.context.Px(17)),
                Accent, null, (float)this.context.Px(13), true,
                HorizontalAlignment.Left, VerticalAlignment.Center, false, false);
            // The well starts 20 px lower, which leaves 3 px under the 17 px caption line.
            y += (float)this.context.Px(20);
        }

        var well = new RectangleF(box.X + pad, y, Math.Max(1, box.Width - 2 * pad), (float)this.context.Px(46));
        RenderDraw.Fill(canvas, RenderDraw.RoundedRect(well, (float)this.context.Px(3)), LedWell);
        var room = new RectangleF(
            well.X + (float)this.context.Px(6), well.Y + (float)this.context.Px(4),
            Math.Max(1, well.Width  - (float)this.context.Px(12)),
            Math.Max(1, well.Height - (float)this.context.Px(8)));
        // Unlike SegmentPainter.Paint there is no digit offset: bytes are taken from index 0, and
        // missing ones become 0.
        var segments = frame.SegmentsFor(channel);
        var values = new byte[digits];
        for (var i = 0; i < digits; i++)
        {
            values[i] = i < segments.Length ? segments[i] : (byte)0;
        }

        SegmentPainter.Row(canvas, room, values, reverse: true, decimalDigit, ClassicLit, ClassicUnlit);
    }

    private void WinPlan(Image<Rgba32> canvas, StatsPanelElement panel, RectangleF box, CabinetFrame frame)
    {
        Chrome(canvas, box);
        // Null wiring, a null callback or an empty list leave only the empty chrome.
        var rows = this.context.Wiring?.LivePrizeRows?.Invoke(frame);
        if (rows == null || rows.Count == 0)
        {
            return;
        }

        var pad = (float)this.context.Px(9);
        var room = new RectangleF(
            box.X + pad, box.Y + pad,
            Math.Max(1, box.Width  - 2 * pad),
            Math.Max(1, box.Height - 2 * pad));
        // Widths are unscaled design units, so Arrange works in the same space as the cell
        // constants.
        var widths = rows.Select(RowWidth).ToArray();
        var (psWidths, psTotalW, psTotalH) = Arrange(widths);

        // One scale for the whole arrangement keeps every row's cells the same size; a 300 x 72
        // arrangement in a 150 x 100 room gets scale 0.5 and is centred with 32 px above and
        // below.
        var scale = Math.Min(room.Width / psTotalW, room.Height / psTotalH);
        var originX = room.X + (room.Width  - psTotalW * scale) / 2f;
        var originY = room.Y + (room.Height - psTotalH * scale) / 2f;

        for (var i = 0; i < rows.Count; i++)
        {
            var at = new PointF(originX + psWidths[i].X * scale, originY + psWidths[i].Y * scale);
            // The fitted scale is passed as PrizeLine's unit.
            this.PrizeLine(canvas, panel, rows[i], i, at, widths[i], scale, frame);
        }
    }

    /// <summary>
    /// Pay-plan arrangements: four rows as a 2x2 block (rows 0/2 in the first
    /// column, rows 1/3 in the second), three rows as one above two, otherwise
    /// a column.
    /// </summary>
    private static (PointF[] pos, float totalW, float totalH) Arrange(float[] widths)
    {
        var positions = new PointF[widths.Length];
        if (widths.Length == 4)
        {
            var c0 = Math.Max(widths[0], widths[2]);
            var c1 = Math.Max(widths[1], widths[3]);
            for (var i = 0; i < 4; i++)
            {
                var column = i % 2;
                var row = i / 2;
                // Rows 2 and 3 sit 42 units down (30 cell + 12 gap); the second column starts
                // after the wider of rows 0 and 2 plus the 26-unit gap.
                positions[i] = new PointF(column == 0 ? 0 : c0 + GridColumnGap, row * (CellHeight + GridRowGap));
            }

            return (positions, c0 + GridColumnGap + c1, 2 * CellHeight + GridRowGap);
        }

        if (widths.Length == 3)
        {
            // The top row is centred over the bottom pair; with widths 100, 80 and 90 the total is
            // max(100, 196) = 196, row 0 sits at x 48, and row 2 sits at x 106.
            var width = Math.Max(widths[0], widths[1] + GridColumnGap + widths[2]);
            positions[0] = new PointF((width - widths[0]) / 2f, 0f);
            positions[1] = new PointF(0f, CellHeight + GridRowGap);
            positions[2] = new PointF(widths[1] + GridColumnGap, CellHeight + GridRowGap);
            return (positions, width, 2 * CellHeight + GridRowGap);
        }

        // Every other count, including one or five rows, stacks with 14-unit gaps; n rows need
        // n*30 + (n-1)*14 units of height, for example 74 for two rows.
        var maxWidth = 0f;
        for (var i = 0; i < widths.Length; i++)
        {
            positions[i] = new PointF(0f, i * (CellHeight + StackGap));
            maxWidth = Math.Max(maxWidth, widths[i]);
        }

        return (positions, maxWidth, widths.Length * CellHeight + (widths.Length - 1) * StackGap);
    }

    /// <summary>
    /// Each of n symbol cells takes 42 units with 6-unit gaps between them, then the 8-unit award
    /// gap (added even with no award) and the award text's advance; three symbols and no award give
    /// 3*48 - 6 + 8 = 146.
    /// </summary>
    private float RowWidth(PrizeCardRow row)
        => row.Symbols.Count * (CellWidth + CellGap) - CellGap + AwardGap + this.AwardAdvance(row.Award);

    /// <summary>
    /// Measures at AwardSize in design units, which matches PrizeLine drawing the award at
    /// AwardSize times the scale.
    /// </summary>
    private float AwardAdvance(string? award)
        => string.IsNullOrEmpty(award)
            ? 0f
            : TextMeasurer.MeasureAdvance(award, new TextOptions(this.context.Fonts.Font("Consolas", AwardSize, true))).Width;

    private void PrizeLine(
        Image<Rgba32> canvas,
        StatsPanelElement panel,
        PrizeCardRow row,
        int index,
        PointF at,
        float width,
        float unit,
        CabinetFrame frame)
    {
        var symbolBlock = row.Symbols.Count * (CellWidth + CellGap) - CellGap;

        // Per-row column lamps when given; else the classic symbol/value pair from
        // the row strip; else the wiring's win-line lamps ride under the whole row.
        var symbolLamp = panel.WinRowLamps is { Count: > 0 } sl && index < sl.Count ? sl[index] : null;
        var valueLamp = panel.WinRowValueLamps is { Count: > 0 } vl && index < vl.Count ? vl[index] : null;
        // Wiring lamps count only when the panel sets neither lamp list; a panel list that is
        // empty or too short for this row gives null here rather than falling back to the wiring.
        var winLamps = panel.WinRowLamps == null && panel.WinRowValueLamps == null
            ? this.context.Wiring?.WinPlanRowLamps is { } pw && index < pw.Count ? pw[index] : null
            : null;

        // Glows are painted before the cells so the cells and award text cover them; with a value
        // lamp, the symbol block and award area light independently.
        if (winLamps is { Count: > 0 })
        {
            Glow(canvas, winLamps, frame, at.X, at.Y, width, unit);
        }
        else if (valueLamp != null)
        {
            Glow(canvas, symbolLamp, frame, at.X, at.Y, symbolBlock, unit);
            Glow(canvas, valueLamp, frame, at.X + (symbolBlock + AwardGap) * unit, at.Y, width - symbolBlock - AwardGap, unit);
        }
        else
        {
            Glow(canvas, symbolLamp, frame, at.X, at.Y, width, unit);
        }

        for (var i = 0; i < row.Symbols.Count; i++)
        {
            var cell = new RectangleF(at.X + i * (CellWidth + CellGap) * unit, at.Y, CellWidth * unit, CellHeight * unit);
            var back = RenderDraw.RoundedRect(cell, 2f * unit);
            RenderDraw.Fill(canvas, back, LedWell);

            // The picture area is the cell less a 4-unit margin on every side (42 - 8 = 34, 30 - 8
            // = 22).
            var pictureBox = new RectangleF(cell.X + 4f * unit, cell.Y + 4f * unit, 34f * unit, 22f * unit);
            var picture = this.symbols.Picture(0, row.Symbols[i]);
            if (picture != null)
            {
                RenderDraw.Picture(canvas, picture, pictureBox, ImageFit.Stretch);
            }
            else
            {
                // No picture: print the symbol's name instead.
                this.textPainter.Text(canvas, row.Symbols[i], pictureBox, Accent, null, 7f * unit, false,
                    HorizontalAlignment.Center, VerticalAlignment.Center, false, true);
            }

            // The edge is stroked after the picture so the border stays visible over it.
            RenderDraw.Stroke(canvas, back, CellEdge, unit);
        }

        if (!string.IsNullOrEmpty(row.Award))
        {
            // The award box runs from the end of the symbol block plus the award gap to the row's
            // measured width.
            var award = new RectangleF(
                at.X + (symbolBlock + AwardGap) * unit,
                at.Y,
                (width - symbolBlock - AwardGap) * unit,
                CellHeight * unit);
            this.textPainter.Text(canvas, row.Award, award, Accent, "Consolas", AwardSize * unit,
                true, HorizontalAlignment.Left, VerticalAlignment.Center, false, false);
        }
    }

    /// <summary>
    /// Wraps one optional lamp for the list overload; null becomes an empty list, which draws
    /// nothing.
    /// </summary>
    private static void Glow(Image<Rgba32> canvas, LampBinding? lamp, CabinetFrame frame, float x, float y, float width, float unit)
        => Glow(canvas, lamp == null ? Array.Empty<LampBinding>() : new[] { lamp }, frame, x, y, width, unit);

    private static void Glow(Image<Rgba32> canvas, IReadOnlyList<LampBinding> lamps, CabinetFrame frame, float x, float y, float width, float unit)
    {
        // The brightest lamp decides: no lamps, or all levels at or below 0, draw nothing; level 1
        // gives a faint wash at 0.4, and level 2 or more a stronger one at 0.85.
        var level = 0;
        foreach (var lamp in lamps)
        {
            level = Math.Max(level, frame.LampLevel(lamp));
        }

        if (level <= 0)
        {
            return;
        }

        // The highlight reaches 5 units past each side and 3 above and below the cell height;
        // width is in design units and scaled here, while x and y are already pixels.
        var box = new RectangleF(x - 5f * unit, y - 3f * unit, (width + 10f) * unit, (CellHeight + 6f) * unit);
        RenderDraw.Fill(canvas, RenderDraw.RoundedRect(box, 4f * unit), RenderColour.Fade(Highlight, level >= 2 ? 0.85 : 0.4));
    }

    private void Chrome(Image<Rgba32> canvas, RectangleF box)
    {
        // Shared backdrop for both readouts and the win plan: an 8 px rounded panel fill with a 1
        // px edge.
        var path = RenderDraw.RoundedRect(box, (float)this.context.Px(PanelCorner));
        RenderDraw.Fill(canvas, path, PanelFill);
        RenderDraw.Stroke(canvas, path, PanelEdge, (float)this.context.Px(1));
    }
}
