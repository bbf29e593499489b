using System;
using System.Collections.Generic;
using System.Globalization;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Core.Reels;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Draws a reel element. A board window becomes a clipped strip of board-drawn cells; an
/// unboarded window falls back to the manifest strip, with numbered placeholders where a
/// symbol has no picture.
/// </summary>
internal sealed class ReelPainter : IElementPainter
{
    private static readonly Rgba32 WindowFill = new(7, 6, 5);
    private static readonly Rgba32 FrameEdge = new(110, 92, 58);
    private static readonly Rgba32 PlaceholderFill = new(42, 36, 26);
    private static readonly Rgba32 PlaceholderInk = new(200, 184, 144);

    private const double FrameThickness = 2.0;
    private const double FrameCorner = 3.0;

    private readonly RenderContext _context;
    private readonly TextPainter _text;
    private readonly Dictionary<int, ReelBands?> _bands = new();

    public ReelPainter(RenderContext context, TextPainter text)
    {
        _context = context;
        _text = text;
    }

    /// <inheritdoc />
    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        // Anything other than a reel element is left untouched by this painter.
        if (element is not ReelElement reel) return;

        RectangleF box = _context.Box(reel);
        ReelWindowView? window = _context.ReelWindows?.View(reel, frame);
        if (window != null)
        {
            // A boarded window takes precedence over both the disc and the strip paths, whatever
            // the reel's style.
            BoardWindow(canvas, reel, box, window, _context.ReelWindows!, frame);
            return;
        }

        // A disc is the third style. Its cells came from the board already, and the roll fallback
        // never runs on one — that would stamp a strip on top of a drawn face.
        ReelDiscView? disc = reel.Style == ReelStyle.Disc
            ? _context.ReelWindows?.Disc(reel, frame)
            : null;
        if (disc != null)
        {
            ReelLayers.Disc(_context, canvas, reel, box, disc.SymbolUnderPointer, disc.SymbolCount);
            return;
        }

        ReelBands? bands = BandsFor(reel.ReelIndex);
        double? fraction = bands == null ? null : Fraction(reel, bands, frame);
        // A disc with no board view still goes through the disc drawing. Without bands it gets
        // position 0 and a symbol count of 0.
        if (reel.Style == ReelStyle.Disc)
        {
            ReelLayers.Disc(_context, canvas, reel, box, fraction ?? 0, bands?.SymbolsPerReel ?? 0);
            return;
        }

        // The glass is filled before the strip layer and the frame is stroked last, so the frame
        // covers the strip's edges.
        RenderDraw.Fill(canvas, RenderDraw.RoundedRect(box, _context.Px(FrameCorner)), WindowFill);

        // With no bands for this reel, only the empty glass and the frame are drawn.
        if (bands != null && fraction != null)
        {
            double k = fraction.Value;
            RenderDraw.Layer(canvas, box, 1f, (layer, local) =>
            {
                // A band picture replaces the drawn strip; the lamps and the ink go on top
                // either way.
                if (!ReelLayers.Band(_context, layer, reel, local, k, bands))
                    Strip(layer, reel, local, k, bands);
                ReelLayers.RowLamps(_context, layer, reel, local, frame);
                ReelLayers.Ink(_context, layer, reel, local, k, bands);
            });
        }

        RenderDraw.Stroke(
            canvas,
            RenderDraw.RoundedRect(box, _context.Px(FrameCorner)),
            FrameEdge,
            _context.Px(FrameThickness));
    }

    /// <summary>
    /// The strip position of a reel, in fractional bands.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Detent mode snaps. A settled reel rests on its bands; rolling it exposes the gap between
    /// them for a frame or two and the symbol under the joint reads as arbitrary. Rounding
    /// removes the state the capture rig can only tell apart as jitter: any position within half
    /// a detent of a stop renders as the stop itself, so repeated runs match exactly.
    /// </para>
    /// </remarks>
    internal double Fraction(
        ReelElement reel,
        ReelBands bands,
        CabinetFrame frame)
    {
        IReadOnlyList<int> positions = frame.ReelPositions;
        // A reel index outside the frame's position list reads as position 0.
        double raw = reel.ReelIndex >= 0 && reel.ReelIndex < positions.Count ? positions[reel.ReelIndex] : 0;
        // Reversal is applied to the raw position before it becomes a band fraction.
        if (reel.Reversed) raw = -raw;

        double fraction = bands.BandFraction(raw);
        // Math.Round rounds halves to even, so 2.5 snaps to 2 and 3.5 to 4. The modulo wraps a
        // rounded-up last stop back to band 0: 19.6 with 20 symbols gives 20 % 20 = 0.
        if (_context.Options.Detent) fraction = Math.Round(fraction) % bands.SymbolsPerReel;
        return fraction;
    }

    private ReelBands? BandsFor(int reelIndex)
    {
        // The strip is a property of the reel, not the window, so a machine with three identical
        // windows on one full-stop reel reads the same bands three times.
        if (_bands.TryGetValue(reelIndex, out ReelBands? cached))
            return cached;

        ReelBands? bands = null;
        CabinetWiring? wiring = _context.Wiring;
        if (wiring != null)
        {
            // A per-reel strip from the delegate wins. When there is no delegate, or it returns
            // null, the shared bands are used.
            bands = wiring.StripBands?.Invoke(_context.Manifest.ReelTheme, wiring.ReelBands.ReelCount, reelIndex)
                ?? wiring.ReelBands;
        }

        // A null result is stored as well, so a reel without bands is not looked up again.
        _bands[reelIndex] = bands;
        return bands;
    }

    /// <summary>
    /// Prints the visible symbols, scrolled by the fraction. A couple of symbols either side are
    /// drawn too, so the window never shows empty glass as the reel turns.
    /// </summary>
    private void Strip(
        Image<Rgba32> layer,
        ReelElement reel,
        RectangleF local,
        double fraction,
        ReelBands bands)
    {
        bool horizontal = reel.Orientation == ReelOrientation.Horizontal;

        // SymbolsInView sets how many cells share the window along the strip's axis; each cell
        // spans the whole window across it.
        double along = Math.Max(1d, reel.SymbolsInView);
        float width = horizontal ? (float)(local.Width / along) : local.Width;
        float height = horizontal ? local.Height : (float)(local.Height / along);
        float cell = horizontal ? width : height;

        // The centre cell sits in the middle of the window along the strip's axis.
        float shift = (((horizontal ? local.Width : local.Height) - cell) / 2f);

        // Example: 3 symbols in view gives ceil(1.5) + 2 = 4 extra bands each side, so 9 cells are
        // drawn.
        int half = (int)Math.Ceiling(along / 2d) + 2;
        int loop = bands.SymbolsPerReel;

        // The whole strip follows the position, so a partial fraction shows the joint between
        // two bands. That is what a rolling reel looks like and it is the point of sampling
        // positions rather than states.
        int lane = Math.Clamp(reel.ReelIndex, 0, bands.ReelCount - 1);
        // (int) truncates the fraction. The Min keeps the centre a valid band index when the
        // fraction reaches the strip length.
        int centre = Math.Min((int)fraction, loop - 1);
        // Example: a fraction of 3.25 with no symbol offset and an 80 px cell moves the strip 20
        // px off the centre band.
        float shiftPx = (float)((fraction - centre + reel.SymbolOffset) * cell);

        // Maps the manifest's symbol fit to the drawing fit.
        ImageFit fit = reel.SymbolFit switch
        {
            ReelSymbolFit.None => ImageFit.None,
            ReelSymbolFit.FitOrientation => ImageFit.Stretch,
            ReelSymbolFit.Stretch => ImageFit.Cover,
            _ => ImageFit.Contain,
        };

        // Slot `half` is the centre band. Lower slots hold earlier bands and are placed further
        // along the axis.
        for (int slot = 0; slot < half * 2 + 1; slot++)
        {
            // The double modulo keeps negative indices on the loop. With 20 bands, centre 1 and
            // half 4, slot 0 reads band 17.
            int bandIndex = ((centre - half + slot) % loop + loop) % loop;
            int symbol = (int)bands.SymbolAt(lane, bandIndex);

            // Example: a 300 px window with 100 px cells gives a shift of 100, so the centre slot
            // starts at 100 px plus the scroll.
            float offset = shift + (half - slot) * cell + shiftPx;
            RectangleF target = horizontal
                ? new RectangleF(local.X + offset, local.Y, width, height)
                : new RectangleF(local.X, local.Y + offset, width, height);

            // Position labels replace the pictures; otherwise the symbol's picture is looked up.
            string? picture = reel.ShowPositionLabels ? null : SymbolPicture(reel, symbol);
            if (picture == null || !RenderDraw.Picture(layer, _context.Assets, picture, target, fit, 1f))
            {
                // Position labels are two-digit band indices. Symbol labels are one-based, so
                // symbol 0 shows as "1".
                string label = reel.ShowPositionLabels
                    ? (bandIndex).ToString("00", CultureInfo.InvariantCulture)
                    : (symbol + 1).ToString(CultureInfo.InvariantCulture);
                Placeholder(layer, target, label);
            }
        }
    }

    /// <summary>
    /// Draws a reel whose window has been boarded. Each cell is a picture from the window
    /// source, or a placeholder with its label when the picture is missing.
    /// </summary>
    private void BoardWindow(
        Image<Rgba32> canvas,
        ReelElement reel,
        RectangleF box,
        ReelWindowView view,
        IReelWindowSource source,
        CabinetFrame frame)
    {
        RenderDraw.Fill(canvas, RenderDraw.RoundedRect(box, _context.Px(FrameCorner)), WindowFill);

        RenderDraw.Layer(canvas, box, 1f, (layer, local) =>
        {
            ReelLayers.Axes axes = ReelLayers.Of(reel, local);
            // A window that asks its cells to fill stretches them and ignores the reel's own fit.
            ImageFit fit = view.CellsFill ? ImageFit.Stretch : Fit(reel.SymbolFit);

            for (int i = 0; i < view.Cells.Count; i++)
            {
                // OffsetCells moves every cell along the axis by whole or fractional pitches.
                float along = (float)((i + view.OffsetCells) * axes.Pitch);
                RectangleF target = axes.Horizontal
                    ? new RectangleF(local.X + along, local.Y, axes.Pitch, local.Height)
                    : new RectangleF(local.X, local.Y + along, local.Width, axes.Pitch);

                string key = view.Cells[i];
                Image<Rgba32>? picture = Decoded(key, source);
                if (picture != null)
                    RenderDraw.Picture(layer, picture, target, fit, 1f, false);
                else
                    Placeholder(layer, target, i < view.Labels.Count ? view.Labels[i] : key);
            }

            // Row lamps go on top of the cells, as on the strip path.
            ReelLayers.RowLamps(_context, layer, reel, local, frame);
        });

        RenderDraw.Stroke(
            canvas,
            RenderDraw.RoundedRect(box, _context.Px(FrameCorner)),
            FrameEdge,
            _context.Px(FrameThickness));
    }

    /// <summary>
    /// Decodes a board cell once. Cells repeat across frames and across reels, so each decode is
    /// kept in the render's derived memo.
    /// </summary>
    private Image<Rgba32>? Decoded(string key, IReelWindowSource source)
    {
        // The prefix keeps board cells apart from other derivation kinds in the shared memo.
        string memo = "cell|" + key;
        if (!_context.Derived.TryGetValue(memo, out Image<Rgba32>? cached))
        {
            try
            {
                byte[]? raster = source.Picture(key);
                // A source with no raster for the key yields null, the same as an undecodable one.
                cached = raster == null ? null : Image.Load<Rgba32>(raster);
            }
            catch (Exception cause) when (
                cause is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
            {
                cached = null;
            }

            // A missing or failed cell is memoised as null, so it is not fetched and decoded again
            // every frame.
            _context.Derived[memo] = cached;
        }

        return cached;
    }

    /// <summary>
    /// Maps the manifest's symbol fit to the shared drawing fit.
    /// </summary>
    private static ImageFit Fit(ReelSymbolFit fit) => fit switch
    {
        ReelSymbolFit.None => ImageFit.None,
        ReelSymbolFit.FitOrientation => ImageFit.Stretch,
        ReelSymbolFit.Stretch => ImageFit.Cover,
        _ => ImageFit.Contain,
    };

    /// <summary>
    /// The picture path for a symbol. The reel's own symbol theme is consulted before the
    /// manifest's reel theme, which remains the fallback.
    /// </summary>
    private string? SymbolPicture(ReelElement reel, int symbol) =>
        reel.SymbolTheme != null && reel.SymbolTheme.TryGetValue(symbol, out string? picture)
            ? picture
            : _context.Manifest.ReelTheme.TryGetValue(symbol, out picture) ? picture : null;

    private void Placeholder(Image<Rgba32> layer, RectangleF cell, string label)
    {
        // Example: a 100 x 80 cell gets a 67.2 px disc with 33.6 px text.
        float diameter = Math.Min(cell.Width, cell.Height) * 0.84f;
        SixLabors.ImageSharp.Drawing.IPath disc = new SixLabors.ImageSharp.Drawing.EllipsePolygon(
            cell.X + (cell.Width / 2f), cell.Y + (cell.Height / 2f), diameter, diameter);
        RenderDraw.Fill(layer, disc, PlaceholderFill);
        _text.Text(layer, label, cell, PlaceholderInk, null, diameter * 0.5f,
            bold: true, HorizontalAlignment.Center, VerticalAlignment.Center, true, true);
    }
}
