using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Three moving layers a reel can carry.
/// </summary>
/// <remarks>
/// <para>
/// <b>The band</b> is the strip of artwork printed on the live tape itself. It is the reel's colour, so
/// painting it is painting the reel. It turns with the reel.
/// </para>
/// <para>
/// <b>The ink</b> is the reel's surrounding shadow, composed into one fixed strip and wrapped the same way
/// as the band. It has to come from the element that owns the band, because only it knows how many symbols
/// the band holds, and a strip the wrong height buckles.
/// </para>
/// <para>
/// <b>The lamps</b> land on the reel too: each row's own lamp as a wash laid over that symbol, the lit
/// shading once the whole row is lit, and the unlit shading on the stretches outside the lamp rows.
/// </para>
/// </remarks>
internal static class ReelLayers
{
    /// <summary>The fixed reel's default off depth, when an element leaves it unset.</summary>
    private const double DefaultOffOpacity = 0.62;

    /// <summary>
    /// How strongly a lit row is washed with its own colour. Low: the wash reads as light falling on the
    /// symbol, and must never cover it, which is what keeps the reel legible.
    /// </summary>
    private const byte RowWashAlpha = 96;

    /// <summary>
    /// The drum's geometry, worked once from an element.
    /// </summary>
    public readonly record struct Axes(
        bool Horizontal,
        float Pitch,
        float CentreStart,
        float Across,
        float Length);

    /// <summary>
    /// The reel's geometry, worked once from the element.
    /// </summary>
    public static Axes Of(ReelElement reel, RectangleF local)
    {
        var horizontal = reel.Orientation == ReelOrientation.Horizontal;
        // Clamped to at least one so the pitch never divides by zero or by a negative count; with
        // no symbols in view, the whole length is one pitch.
        var drumWindow = Math.Max(1d, reel.SymbolsInView);
        var length = horizontal ? local.Width : local.Height;
        var across = horizontal ? local.Height : local.Width;
        var pitch = (float)(length / drumWindow);
        // CentreStart is the leading edge of the centre row: a 300 px reel showing 3 symbols has a
        // 100 px pitch and a centre row starting at 100.
        return new Axes(horizontal, pitch, (length - pitch) / 2f, across, length);
    }

    /// <summary>
    /// Paints the reel's own tape artwork: the strip of artwork printed on the live tape, wrapped like the
    /// tape itself.
    /// </summary>
    /// <remarks>
    /// <b>Returns whether it painted.</b> It returns <c>false</c> where it never tried, or where the strip
    /// could not be had.
    /// </remarks>
    public static bool Band(RenderContext context, Image<Rgba32> layer, ReelElement reel, RectangleF local, double fraction, ReelBands bands)
    {
        // Without a readable band image there is nothing to tile, and the caller is told so.
        if (reel.Artwork != ReelArtwork.Image || !context.Assets.PixelSize(reel.BandImage).HasValue)
        {
            return false;
        }

        var axes = Of(reel, local);
        var stops = bands.SymbolsPerReel;
        var size = StripSize(axes, stops);
        // Band and ink are sized by the same rule, so the two strips are the same size and stay in
        // step as they wrap.
        var strip = context.Assets.Resized(reel.BandImage, size.Width, size.Height);
        if (strip is null)
        {
            return false;
        }

        DrawWrapped(layer, strip, local, axes, Start(reel, axes, fraction, stops), stops);
        return true;
    }

    /// <summary>
    /// Paints the reel's surrounding shadow: its ink, wrapped like the band that carries it.
    /// </summary>
    public static void Ink(RenderContext context, Image<Rgba32> layer, ReelElement reel, RectangleF local, double fraction, ReelBands bands)
    {
        if (!reel.OpaqueBand || reel.UnlitDim is not { } brightness
            || reel.Artwork != ReelArtwork.Image || reel.BandImage is not { } image
            || context.Assets.Bytes(image) is not { } bytes)
        {
            return;
        }

        var stops = bands.SymbolsPerReel;
        var axes = Of(reel, local);
        var size = StripSize(axes, stops);

        // Cached by what makes it: the art, how dark, the stops and the size. This is a fixed strip
        // scrolled end on end, so it builds once and every frame after borrows it.
        var key = FormattableString.Invariant($"ink|{reel.BandImage}|{brightness:R}|{stops}|{size.Width}x{size.Height}");
        // The key is culture-invariant and its depth is written round-trip, so the same depth
        // always finds the same entry and two close depths never share one.
        if (!context.Derived.TryGetValue(key, out var ink))
        {
            var layers = OpaqueBand.Build(bytes, brightness, stops, glow: false);
            if (layers is not null)
            {
                // Only the full-size strip is disposed; the resized clone is what gets cached and
                // reused.
                using var shadow = RenderPixels.FromBgra(layers.Ink, layers.Width, layers.Height);
                ink = shadow.Clone(context =>
                {
                    context.Resize(size.Width, size.Height);
                });
            }

            // Stored even when the build failed, so a strip that cannot be built is not retried on
            // every frame.
            context.Derived[key] = ink;
        }

        if (ink is not null)
        {
            DrawWrapped(layer, ink, local, axes, Start(reel, axes, fraction, stops), stops);
        }
    }

    /// <summary>
    /// Paints the reel's unlit shadings, each lit row's lamp as a wash over its symbol, and the unlit
    /// stretches either side of the lamp rows.
    /// </summary>
    public static void RowLamps(RenderContext context, Image<Rgba32> layer, ReelElement reel, RectangleF local, CabinetFrame frame)
    {
        if (reel.RowLampSpan is not var (first, last))
        {
            return;
        }

        // Along whichever axis the rows actually run, whatever the reel was drawn across.
        var axes = Of(reel, local);
        var offOpacity = reel.UnlitDim is { } o ? Math.Clamp(o, 0d, 1d) : DefaultOffOpacity;
        // The depth is clamped before scaling to a byte: the default 0.62 becomes an alpha of 158.
        var off = new Rgba32(0, 0, 0, (byte)Math.Round(offOpacity * 255d));

        foreach (var (position, lit, patch, windowLight) in Rows(reel, frame))
        {
            // Position counts whole pitches from the centre row, so row -1 with a 100 px pitch
            // starts 100 px before CentreStart.
            var row = Patch(Along(local, axes, axes.CentreStart + (float)(position * axes.Pitch), axes.Pitch), patch);
            if (!lit)
            {
                RenderDraw.Fill(layer, RenderDraw.Rect(row), off);
                continue;
            }

            // A whole row takes the reel's lit shading; a grid cell does not. A row with a lamp of its
            // own then takes that lamp's colour as a wash on top.
            if (patch == RowPatch.Whole)
            {
                RenderDraw.Picture(layer, context.Assets, reel.LitRowShading, row, ImageFit.Fill);
            }

            // Only whole rows carry a lamp of their own here; grid cells and plain slots pass
            // none, so they never get a wash.
            if (windowLight is { } light && Wash(light, frame) is { } wash)
            {
                RenderDraw.Fill(layer, RenderDraw.Rect(row), wash);
            }
        }

        // With an unlit depth set, the stretches before the first lamp row and after the last are
        // shaded off too.
        if (reel.UnlitDim is not null)
        {
            // Leading edge of the first lamp row, and below it the trailing edge of the last.
            var leading = axes.CentreStart + (float)(first * axes.Pitch);
            var after = axes.CentreStart + (float)((last + 1) * axes.Pitch);
            // Lengths are floored at zero so that lamp rows running past either end of the window
            // leave nothing to shade on that side: with CentreStart 100, pitch 100 and first row
            // -1, the leading stretch is empty.
            RenderDraw.Fill(layer, RenderDraw.Rect(Along(local, axes, 0, Math.Max(0, leading))), off);
            RenderDraw.Fill(layer, RenderDraw.Rect(Along(local, axes, after, Math.Max(0, axes.Length - after))), off);
        }
    }

    /// <summary>
    /// Which rows carry shading, and how much of each.
    /// </summary>
    /// <remarks>
    /// A row lamp with a grid yields one patch per cell that has a lamp, lit while that lamp is on. Any
    /// other row lamp yields its whole row, lit while its own lamp or any lamp of its blend is on. Without
    /// row lamps, each plain slot yields its whole row, lit while its lamp is on or when it has none.
    /// </remarks>
    private static IEnumerable<(double position, bool lit, RowPatch patch, ReelRowLamp? windowLight)> Rows(
        ReelElement reel, CabinetFrame frame)
    {
        if (reel.RowLights is { } rows)
        {
            foreach (var light in rows)
            {
                if (light.Grid is { } grid)
                {
                    var cells = light.GridCellLamps();
                    for (int cell = 0; cell < cells.Count; cell++)
                    {
                        if (cells[cell] is { } marking)
                        {
                            // Cells without a lamp yield nothing and stay unshaded.
                            yield return (light.Position, frame.LampLevel(marking) > 0,
                                          RowPatch.ForCell(cell, grid.Columns, grid.DrawnRows), null);
                        }
                    }
                }
                else
                {
                    // Lit when the row's own lamp is on, or any lamp of its blend is.
                    var lit = frame.LampLevel(light.Lamp) > 0
                        || light.Blend?.Any(b => frame.LampLevel(b.Lamp) > 0) == true;
                    yield return (light.Position, lit, RowPatch.Whole, light);
                }
            }

            // Row lights take precedence, so a reel that has them never falls through to its plain
            // slots.
            yield break;
        }

        if (reel.RowLamps is { } slots)
        {
            // A slot with no lamp of its own reads lit.
            for (var i = 0; i < slots.Count; i++)
            {
                // Centres the slots about zero, so the middle row sits on CentreStart: 3 slots
                // give -1, 0, 1; 4 give -1.5, -0.5, 0.5, 1.5.
                var position = i - (slots.Count - 1) / 2d;
                yield return (position, slots[i] is not { } signal || frame.LampLevel(signal) > 0, RowPatch.Whole, null);
            }
        }
    }

    /// <summary>
    /// How a row's own lamps show across the symbol it sits on: a wash in their mixed colour, at
    /// <see cref="RowWashAlpha" />.
    /// </summary>
    /// <remarks>
    /// Each lamp that is on contributes its LED colour, or else its configured lit colour, weighted by its
    /// brightness. A white lamp contributes nothing. Where nothing contributes, there is no wash.
    /// </remarks>
    private static Rgba32? Wash(ReelRowLamp light, CabinetFrame frame)
    {
        // One line for the row's own lamp and one for each lamp of its blend; index 0 is always
        // the row's own lamp.
        var holders = 1 + (light.Blend?.Count ?? 0);
        Span<LampBlendMixer.Line> sources = stackalloc LampBlendMixer.Line[holders];
        var count = 0;
        for (var i = 0; i < holders; i++)
        {
            var (signal, litColour) = i == 0
                ? (light.Lamp!, light.LitColour!)
                : (light.Blend![i - 1].Lamp, light.Blend[i - 1].LitColour);
            var brightness = frame.LampBrightness(signal);
            if (brightness <= 0)
            {
                continue;
            }

            // The live LED colour wins over the configured lit colour; a lamp with neither is
            // skipped.
            var colour = frame.TryLedColour(signal, out var argb)
                ? argb
                : RenderColour.TryParse(litColour, out var parsed) ? new LampBlendMixer.Argb(parsed.A, parsed.R, parsed.G, parsed.B) : (LampBlendMixer.Argb?)null;
            if (colour is not { } c || (c.R == 255 && c.G == 255 && c.B == 255))
            {
                continue;
            }

            sources[count++] = new LampBlendMixer.Line(brightness, c);
        }

        if (count == 0)
        {
            return null;
        }

        var mixed = LampBlendMixer.Mix(sources[..count]);
        // The mix can still come out dark, and then there is no wash; a wash that does show always
        // has the same fixed alpha, whatever the brightness.
        return mixed.Brightness <= 0 ? null : new Rgba32(mixed.Colour.R, mixed.Colour.G, mixed.Colour.B, RowWashAlpha);
    }

    /// <summary>
    /// The part of a row's slot one patch covers.
    /// </summary>
    /// <remarks>
    /// The edges are rounded to whole pixels, so neighbouring cells meet without a seam.
    /// </remarks>
    private static RectangleF Patch(RectangleF row, RowPatch patch)
    {
        if (patch == RowPatch.Whole)
        {
            return row;
        }

        var (column, columnSpan) = RowPatch.Span(patch.Column, patch.Columns, row.Width);
        var (rowAt, rowSpan) = RowPatch.Span(patch.Row, patch.Rows, row.Height);
        var left = (float)Math.Round(row.X + column);
        // Right and bottom are rounded from the same sums that place the next cell's left and top,
        // so shared edges land on the same pixel; rounding the width instead would open gaps.
        var right = (float)Math.Round(row.X + column + columnSpan);
        var top = (float)Math.Round(row.Y + rowAt);
        var bottom = (float)Math.Round(row.Y + rowAt + rowSpan);
        return new RectangleF(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Where the strip's first symbol's leading edge starts, on the reel's own axis.
    /// </summary>
    private static float Start(ReelElement reel, Axes axes, double fraction, int stops)
    {
        return (float)ReelBandWrap.StripTop(fraction, axes.Pitch, stops, axes.CentreStart, reel.SymbolOffset + reel.BandStart);
    }

    /// <summary>
    /// The whole strip's size. The other dimension is the window's rather than the band's, so the strip
    /// lines up with the tape it sits behind.
    /// </summary>
    private static (int Width, int Height) StripSize(Axes axes, int stops)
    {
        // At least one pixel each way so the resize is never asked for an empty image. With a 100
        // px pitch and 20 stops, the strip runs 2000 px along the reel.
        var along = Math.Max(1, (int)Math.Round(axes.Pitch * stops));
        var across = Math.Max(1, (int)Math.Round(axes.Across));
        return axes.Horizontal ? (along, across) : (across, along);
    }

    /// <summary>
    /// Tiles a strip end to end along the reel's own axis until it covers everything, then clips it to the
    /// window.
    /// </summary>
    /// <remarks>
    /// Drawing it once and letting it run off either end would leave that end showing nothing, so as many
    /// copies are drawn, end to end, as the window needs.
    /// </remarks>
    private static void DrawWrapped(Image<Rgba32> layer, Image<Rgba32> strip, RectangleF local, Axes axes, float start, int stops)
    {
        var travel = axes.Pitch * stops;
        // Copies depend on how many pitches the window shows; the pitch is floored at one so a
        // tiny pitch cannot inflate the count.
        var copies = ReelBandWrap.CopiesNeeded(axes.Length / Math.Max(1f, axes.Pitch), stops);
        for (var i = 0; i < copies; i++)
        {
            // Each copy starts one whole strip length beyond the last, so copies meet end to end
            // with no gap.
            var along = start + i * travel;
            var left = (int)Math.Round(local.X + (axes.Horizontal ? along : 0));
            var top = (int)Math.Round(local.Y + (axes.Horizontal ? 0 : along));
            RenderDraw.Blit(layer, strip, left, top, local, 1f);
        }
    }

    /// <summary>
    /// A rectangle in the reel's own frame, taken from a point along its axis, and the length it runs.
    /// </summary>
    private static RectangleF Along(RectangleF local, Axes axes, float start, float length)
    {
        return axes.Horizontal
            ? new RectangleF(local.X + start, local.Y, length, local.Height)
            : new RectangleF(local.X, local.Y + start, local.Width, length);
    }

    /// <summary>
    /// Paints a spinning disc: the round window face, the disc artwork turned to the reel's angle, the
    /// rim, and a fixed pointer.
    /// </summary>
    /// <remarks>
    /// The whole jacket turns about its centre under the fixed rim and pointer.
    /// </remarks>
    public static void Disc(
        RenderContext context,
        Image<Rgba32> canvas,
        ReelElement reel,
        RectangleF box,
        double fraction,
        int symbols)
    {
        // The rim's stroke width, in device pixels; the disc is sized to fit inside it.
        const double rimScale = 2.00;
        var rim = context.Px(rimScale);

        // The largest square that fits the slot: a cell does not have to be square, and the jacket reads as
        // a disc only in a square frame.
        var side = (float)DiscGeometry.Side(box.Width, box.Height, rim);
        // A slot too small to hold the disc inside its rim draws nothing.
        if (side <= 0)
        {
            return;
        }

        var centre = new PointF(box.X + box.Width / 2f, box.Y + box.Height / 2f);
        var square = new RectangleF(centre.X - side / 2f, centre.Y - side / 2f, side, side);
        var rimPath = new EllipsePolygon(centre.X, centre.Y, side, side);

        // The face goes down first so it shows through wherever the jacket art is transparent.
        RenderDraw.Fill(canvas, rimPath, RenderColour.Parse(reel.WindowColour, DiscFace));

        // Turns about the jacket's own axle, which is its centre. The angle, sense and count are
        // DiscGeometry's.
        var angle = DiscGeometry.AngleFor(reel.DiscPointerDegrees, reel.DiscAnticlockwise, fraction, symbols);

        var pixels = (int)Math.Round(side);
        var jacket = context.Assets.Resized(reel.DiscImage, pixels, pixels);
        if (jacket is not null)
        {
            // What turns is the whole square image; the rotation grows it, so it is cropped back to the
            // original size about its centre, which is the axle, and then shaped.
            using var turned = jacket.Clone(c => c.Rotate((float)angle));
            // Integer halves of the growth centre the crop on the axle; an odd growth leaves the
            // crop half a pixel off-centre.
            var left = (turned.Width - pixels) / 2;
            var top = (turned.Height - pixels) / 2;
            using var cropped = turned.Clone(c => c.Crop(new Rectangle(left, top, pixels, pixels)));
            using var shaped = RenderPixels.Shaped(cropped, null, true);
            // Where shaping yields nothing, the square crop is drawn unshaped.
            RenderDraw.Blit(canvas, shaped ?? cropped, (int)Math.Round(square.X), (int)Math.Round(square.Y), square, 1f);
        }
        // The rim is stroked after the jacket so it covers the jacket's edge.
        RenderDraw.Stroke(
            canvas,
            rimPath,
            RenderColour.Parse(reel.FrameColour, DiscRim),
            rim);

        // The pointer stands fixed at the disc's pointer angle, whatever the jacket's own turn.
        if (reel.ShowPayline.GetValueOrDefault(true))
        {
            // Sine for x and minus cosine for y put 0° straight up and 90° to the right, because
            // screen y grows downward.
            var direction = reel.DiscPointerDegrees * Math.PI / 180d;
            var outer = side / 2f;
            // The pointer runs from 0.72 of the radius out to the edge: on a 200 px disc, from 72
            // px to 100 px from the centre.
            var inner = side * 0.36f;
            var tip = new PointF(
                centre.X + (float)(Math.Sin(direction) * outer),
                centre.Y - (float)(Math.Cos(direction) * outer));
            var foot = new PointF(
                centre.X + (float)(Math.Sin(direction) * inner),
                centre.Y - (float)(Math.Cos(direction) * inner));
            RenderDraw.Stroke(
                canvas,
                new SixLabors.ImageSharp.Drawing.Path(new LinearLineSegment(tip, foot)),
                RenderColour.Parse(reel.PaylineColour, DiscPointer),
                context.Px(3));
        }
    }

    private static readonly Rgba32 DiscFace = new(5, 7, 12, 255);
    private static readonly Rgba32 DiscRim = new(58, 85, 128, 255);
    private static readonly Rgba32 DiscPointer = new(90, 141, 242, 255);
}
