using System;
using System.Linq;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The "Feature prizes" card: each prize is a run of its symbols in that reel (the
/// board's own symbol image inside an edged cell) and a bold multiplier beside them,
/// all scaled as a unit into the cabin's panel.
///
/// A card whose rows are <see cref="PrizeCardElement.Live"/> takes them from the wiring
/// (<see cref="RenderWiring.LivePrizeRows"/>) when it supplies any; otherwise the card
/// keeps its authored rows.
/// </summary>
internal sealed class PrizeCardPainter : IElementPainter
{
    /// <summary>The panel the card is built on: paper with an amber edge.</summary>
    private static readonly Rgba32 Paper = new(243, 230, 196, 255);
    private static readonly Rgba32 Edge = new(122, 90, 30, 255);
    /// <summary>The prize multipliers: bold red.</summary>
    private static readonly Rgba32 AwardInk = new(168, 31, 31, 255);
    /// <summary>The caption.</summary>
    private static readonly Rgba32 CaptionInk = new(58, 42, 15, 255);

    /// <summary>A symbol picture at natural scale; each cell adds a one-pixel edge on every side and sits a gap from the next.</summary>
    private const float CellWidth = 68f, CellHeight = 47.6f, CellGap = 6f;
    /// <summary>The vertical gap between back-to-back prize rows.</summary>
    private const float RowGap = 10f;
    /// <summary>The gap between a row's cells and its multiplier.</summary>
    private const float AwardGap = 14f;
    /// <summary>The narrowest the multiplier column keeps.</summary>
    private const float AwardMinWidth = 80f;
    private const float CaptionSize = 20f, AwardSize = 34f, NameSize = 13f, Border = 3f;
    /// <summary>The content inset inside the border (sides, then top and bottom).</summary>
    private const float PadX = 14f, PadY = 12f;

    private readonly RenderContext _context;
    private readonly TextPainter _text;
    private readonly PrizeSymbols _symbols;

    public PrizeCardPainter(RenderContext context, TextPainter text, PrizeSymbols symbols)
    {
        _context = context; _text = text; _symbols = symbols;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not PrizeCardElement card) return;

        var box = _context.Box(card);
        float scale = _context.Scale;

        // Paper panel, amber edge.
        var outline = RenderDraw.RoundedRect(
            new RectangleF(box.X + Border * scale / 2, box.Y + Border * scale / 2,
                           Math.Max(1f, box.Width - Border * scale), Math.Max(1f, box.Height - Border * scale)),
            _context.Px(card.CornerRadius));
        var edge = RenderColour.Parse(card.BorderColour, Edge);
        RenderDraw.Fill(canvas, outline, RenderColour.Parse(card.PanelColour, Paper));
        // The stroke is centred on the outline, which sits half a border inside the box, so the
        // edge's outer side lands on the box's own edge.
        RenderDraw.Stroke(canvas, outline, edge, Border * scale);

        // The car's live rows when it carries them; a card with nothing live keeps its authored rows.
        var rows = (card.Live ? _context.Wiring?.LivePrizeRows?.Invoke(frame) : null) ?? card.Rows;
        // The caption counts only when it is switched on and not empty; otherwise it takes no
        // height and no gap.
        string? caption = card.ShowCaption && card.Caption is { Length: > 0 } caption_ ? caption_ : null;
        float captionHeight = caption is null ? 0f : LineHeight(CaptionSize, bold: true);
        var rowWidths = rows.Select(RowWidth).ToArray();
        // A row is never shorter than a cell with its two one-pixel edges (49.6); a taller
        // multiplier line makes the row taller.
        var rowHeights = rows.Select(r => Math.Max(CellHeight + 2, string.IsNullOrEmpty(r.Award) ? 0f : LineHeight(AwardSize, bold: true))).ToArray();
        // The guard keeps Max from throwing on an empty sequence when there are no rows.
        float unitWidth = rowWidths.Length == 0 ? 1f : rowWidths.Max();
        int blockCount = rows.Count + (caption is null ? 0 : 1);
        // The caption counts as a block, so a caption and three rows give four blocks and three
        // gaps, 30 in all.
        float unitHeight = captionHeight + rowHeights.Sum() + Math.Max(0, blockCount - 1) * RowGap;
        // With nothing to lay out, only the panel is painted.
        if (blockCount == 0 || unitHeight <= 0f) return;

        // The whole block is scaled as a unit into the panel's inner area.
        float padX = (PadX + Border) * scale, padY = (PadY + Border) * scale;
        var inner = new RectangleF(box.X + padX, box.Y + padY,
                                   Math.Max(1f, box.Width - 2 * padX), Math.Max(1f, box.Height - 2 * padY));
        // One factor for both axes keeps proportions and may enlarge as well as shrink: an inner
        // area of 400×200 and a block of 320×160 give 1.25.
        float unit = Math.Min(inner.Width / Math.Max(1f, unitWidth), inner.Height / unitHeight);
        float left = inner.X + (inner.Width - unitWidth * unit) / 2;
        float top = inner.Y + (inner.Height - unitHeight * unit) / 2;

        if (caption is not null)
        {
            _text.Text(canvas, caption,
                new RectangleF(left, top, unitWidth * unit, captionHeight * unit),
                RenderColour.Parse(card.CaptionColour, CaptionInk), null, CaptionSize * unit,
                bold: true, horizontal: HorizontalAlignment.Center, vertical: VerticalAlignment.Center);
            // Step past the caption and one row gap, both in natural units times the factor.
            top += (captionHeight + RowGap) * unit;
        }
        for (int i = 0; i < rows.Count; i++)
        {
            Row(canvas, card, rows[i], left, top, rowHeights[i], unit, edge);
            top += (rowHeights[i] + RowGap) * unit;
        }
    }

    /// <summary>
    /// One prize: its symbols (each picture, or its name when there is none, inside an
    /// edged cell) left to right, then its multiplier left-aligned beside them and
    /// centred on the row. Widths come from <see cref="RowWidth"/> so the painted row
    /// and the measured block can never disagree.
    /// </summary>
    private void Row(Image<Rgba32> canvas, PrizeCardElement card, PrizeCardRow row, float left, float top, float height, float unit, Rgba32 edge)
    {
        float x = left;
        // The cells are centred vertically in a row that a tall multiplier may have made taller.
        float cellsY = top + (height - (CellHeight + 2)) / 2 * unit;
        foreach (string symbol in row.Symbols)
        {
            var cell = new RectangleF(x, cellsY, (CellWidth + 2) * unit, (CellHeight + 2) * unit);
            // The picture sits one scaled pixel inside the cell on every side, leaving room for
            // the edge.
            var image = new RectangleF(cell.X + unit, cell.Y + unit,
                                       CellWidth * unit, CellHeight * unit);
            var picture = _symbols.Picture(card.ReelIndex, symbol);
            if (picture is not null)
            {
                RenderDraw.Picture(canvas, picture, image, ImageFit.Stretch);
            }
            else
            {
                _text.Text(canvas, symbol, image, RenderColour.Parse(card.CaptionColour, CaptionInk), null,
                           NameSize * unit, bold: true, horizontal: HorizontalAlignment.Center,
                           vertical: VerticalAlignment.Top, wrap: true);
            }
            // A stroke one unit wide on a path inset by half a unit covers exactly the ring
            // between the cell and its picture.
            RenderDraw.Stroke(canvas,
                RenderDraw.RoundedRect(new RectangleF(cell.X + unit / 2, cell.Y + unit / 2,
                                                      cell.Width - unit, cell.Height - unit), 3f * unit),
                edge, unit);
            // This leaves x one gap past the last cell, which the multiplier's position takes
            // back.
            x += (CellWidth + 2 + CellGap) * unit;
        }

        if (!string.IsNullOrEmpty(row.Award))
        {
            // Remove the trailing cell gap and add the multiplier gap, matching RowWidth: three
            // cells end at 222, so the multiplier starts at 236.
            float awardLeft = x - CellGap * unit + AwardGap * unit;
            var awardBox = new RectangleF(awardLeft, top,
                Math.Max(AwardMinWidth, Advance(row.Award, AwardSize)) * unit, height * unit);
            _text.Text(canvas, row.Award, awardBox,
                RenderColour.Parse(card.AwardColour, AwardInk), null, AwardSize * unit,
                bold: true, horizontal: HorizontalAlignment.Left, vertical: VerticalAlignment.Center);
        }
    }

    /// <summary>A prize row's width at natural scale: its cells plus, when it has one, the multiplier column beside them.</summary>
    private float RowWidth(PrizeCardRow row)
    {
        // Three symbols give 3 × 69.6 + 2 × 6 = 220.8.
        float width = row.Symbols.Count * (CellWidth + 2) + Math.Max(0, row.Symbols.Count - 1) * CellGap;
        return string.IsNullOrEmpty(row.Award) ? width : width + AwardGap + Math.Max(AwardMinWidth, Advance(row.Award, AwardSize));
    }

    /// <summary>The bold advance width of <paramref name="line"/> at <paramref name="size"/>CSS px, through the same font resolver as text.</summary>
    private float Advance(string line, float size) => TextMeasurer.MeasureAdvance(line, new TextOptions(_context.Fonts.Font(null, size, true))).Width;

    /// <summary>A line's height at <paramref name="size"/>CSS px, scaled from the font's design metrics the way the text painter does it.</summary>
    private float LineHeight(float size, bool bold)
    {
        var font = _context.Fonts.Font(null, size, bold);
        // Design units convert to pixels by size over units per em: a line height of 2400 at 20 px
        // with 2048 units per em is about 23.4.
        return font.FontMetrics.HorizontalMetrics.LineHeight * font.Size / font.FontMetrics.UnitsPerEm;
    }
}
