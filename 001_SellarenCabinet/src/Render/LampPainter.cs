/*
 * Paints one lamp element onto an ImageSharp canvas for a cabinet frame by trying four ways in
 * turn: per-line artwork weighted by each line's brightness, picture artwork (a backlit legend or
 * on/off images with an optional overlay), colour-filled cells, and finally a plain colour shape.
 * Colour and brightness come from Mixed, which either reads the lamp's own level and LED colour or
 * blends the lamp with its neighbour lines through a palette. That result then passes through a
 * per-element colour fade. Fades are cached in this instance by element reference, so a fade only
 * advances across frames if the same painter paints the same element objects.
 */
using System;
using System.Linq;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Layout.Editing.Bloom;
using Sellaren.Layout;
using RectangleF = SixLabors.ImageSharp.RectangleF;

namespace Sellaren.Cabinet.Render;

internal sealed class LampPainter : IElementPainter
{
    /// <summary>
    /// Reference equality keeps separate fades for elements that compare equal by value; a null
    /// value is cached as well, so a lamp without a fade is not looked up again each frame.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<LampElement, LampColourFade?> _fades
        = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    private RenderContext _context;
    private TextPainter _text;
    private static readonly Rgba32 Black = new(0, 0, 0);
    private static readonly Rgba32 White = new(255, 255, 255);
    private static readonly Rgba32 DimCaption = new(144, 144, 144);
    public static readonly Rgba32 DefaultOn = new(240, 180, 41);
    public static readonly Rgba32 DefaultOff = new(58, 42, 15, 85);
    public static readonly Rgba32 BorderLit = new(255, 233, 168);
    public static readonly Rgba32 BorderDim = new(74, 63, 44);
    private static readonly Rgba32 LegendPanel = new(26, 18, 8, 153);
    /// <summary>
    /// Legend picture opacity when unlit; a half-lit level (1) uses 0.35 + 0.65 / 2 = 0.675,
    /// anything brighter uses 1.
    /// </summary>
    private const float DarkLegendOpacity = .35f;

    public LampPainter(RenderContext context, TextPainter text)
    {
        _context = context;
        _text = text;
    }

    public void Paint(Image<Rgba32> canvas, Sellaren.Layout.LayoutElement element, CabinetFrame frame)
    {
        if (element is not LampElement lamp)
        {
            return;
        }
        var box = _context.Box(lamp);
        // Per-line artwork is tried only without a chaser; if PaintLines finds no usable line
        // artwork it returns false and painting falls through to the other ways.
        if (lamp.Lines is { Count: > 0 } && lamp.Chaser == null
            && PaintLines(canvas, lamp, box, frame))
        {
            return;
        }
        var on = RenderColour.Parse(lamp.OnColour, DefaultOn);
        var off = RenderColour.Parse(lamp.OffColour, DefaultOff);
        // Picture painting is chosen whenever the on image resolves to a pixel size; otherwise
        // cells are used if they exist with a positive lamp size, else a plain colour shape.
        if (_context.Assets.PixelSize(lamp.OnImage) != null)
        {
            PaintPicture(canvas, lamp, box, frame, on, off);
            return;
        }
        if (lamp.Cells is { Count: > 0 } && lamp.Width > 0 && lamp.Height > 0)
        {
            PaintCells(canvas, lamp, box, frame, on, off);
            return;
        }
        PaintColour(canvas, lamp, box, frame, on, off);
    }

    private float Outline(LampElement lamp)
    {
        // Rings and lamps marked NoOutline get no stroke; a thickness of 0 is treated as 1 design
        // unit before scaling through Px.
        return lamp.NoOutline || lamp.Shape == LampShape.Ring ? 0 : _context.Px(lamp.BorderThickness == 0 ? 1 : lamp.BorderThickness);
    }

    private void PaintPicture(
        Image<Rgba32> canvas,
        LampElement lamp,
        RectangleF box,
        CabinetFrame frame,
        Rgba32 on,
        Rgba32 off)
    {
        if (lamp.Backlit)
        {
            var (colour, level) = Mixed(lamp, frame, on);
            // An explicit border colour wins; otherwise the border is the lit colour only at level
            // 1 or above.
            var line = RenderColour.TryParse(lamp.BorderColour, out var border) ? border : level >= 1 ? BorderLit : BorderDim;
            var thickness = Outline(lamp);
            var shape = RenderDraw.RoundedRect(box, _context.Px(lamp.CornerRadius));
            // A backlit lamp is a rounded panel filled with the mixed colour when lit or the off
            // colour when not, and its legend picture is drawn inside a 3-unit inset.
            RenderDraw.Fill(canvas, shape, level >= 1 ? colour : off);
            RenderDraw.Stroke(canvas, shape, line, thickness);
            var inset = _context.Px(3);
            var inner = new RectangleF(box.X + inset, box.Y + inset, box.Width - 2 * inset, box.Height - 2 * inset);
            // When unlit, the off image is used if set, falling back to the on image, which the
            // lower opacity then dims.
            var image = level < 1 ? lamp.OffImage ?? lamp.OnImage : lamp.OnImage;
            var opacity = level switch { 0 => DarkLegendOpacity, 1 => DarkLegendOpacity + (1 - DarkLegendOpacity) / 2, _ => 1 };
            RenderDraw.Picture(canvas, _context.Assets, image, inner, ImageFit.Contain, opacity);
            return;
        }
        var brightness = LampLevels.Level(lamp, frame);
        // The second artwork is shown only while this lamp is fully off, its mate lamp is lit, and
        // the second image resolves to a size.
        var second = brightness == 0 && lamp.SecondLamp is { } mate
            && _context.Assets.PixelSize(lamp.SecondOnImage) != null && frame.LampLevel(mate) >= 1;
        var secondLit = second;
        var source = brightness >= 1 ? lamp.OnImage : secondLit ? lamp.SecondOnImage : lamp.OffImage;
        // Circle clipping applies only when there are no cells; cells are passed on only when the
        // lamp has a positive width and height.
        var shaped = lamp.Shape == LampShape.Circle && lamp.Cells is not { Count: > 0 };
        var cells = lamp.Cells is { Count: > 0 } && lamp.Width > 0 && lamp.Height > 0 ? lamp.Cells : null;
        // The overlay is used only while lit; if the base artwork cannot be resized, PaintOverlaid
        // returns false and the plain shaped picture is drawn without it.
        if (brightness >= 1 && OverlayPicture(lamp) is { } topped && PaintOverlaid(
            canvas, source, box, cells, shaped, LampLevels.Opacity(brightness), lamp.Overlay!, topped))
        {
            return;
        }
        RenderDraw.ShapedPicture(canvas, _context.Assets, source, box, cells, shaped, LampLevels.Opacity(brightness));
    }

    // The top picture painted onto the lit artwork — only when overlaying, and only once
    // it is lit. A set strength on a picture with nothing to show is nothing at all.
    private Image<Rgba32>? OverlayPicture(LampElement lamp)
    {
        return lamp.Overlay is { HasImage: true, Strength: > 0 } overlay ? _context.Assets.Picture(overlay.Image) : null;
    }

    /// <summary>
    /// Returns false when the base image cannot be resized to the box's pixel size, leaving the
    /// canvas untouched so the caller can fall back.
    /// </summary>
    private bool PaintOverlaid(
        Image<Rgba32> canvas,
        string? path,
        RectangleF box,
        System.Collections.Generic.IReadOnlyList<LampCell>? cells,
        bool round,
        float opacity,
        LampOverlay overlay,
        Image<Rgba32> picture)
    {
        // The base scales to its own space, then takes the top on top.
        var pixels = RenderDraw.ToPixels(box);
        if (_context.Assets.Resized(path, pixels.Width, pixels.Height) is not { } underneath)
        {
            return false;
        }
        // Working on a clone leaves the image returned by Resized unchanged by the overlay.
        using (var merged = underneath.Clone())
        {
            RenderPixels.Overlay(merged, picture, overlay.Mode, overlay.Strength);
            // Shaped may return null, in which case the merged image is blitted unclipped; a using
            // declaration on null is allowed.
            using var shaped = RenderPixels.Shaped(merged, cells, round);
            RenderDraw.Blit(canvas, shaped ?? merged, pixels.X, pixels.Y, pixels, opacity);
            return true;
        }
    }

    /// <summary>
    /// Cells hold fractional positions within the box, drawn inside one layer at the lamp's
    /// opacity, with the caption drawn once over the whole box.
    /// </summary>
    private void PaintCells(
        Image<Rgba32> canvas,
        LampElement lamp,
        RectangleF box,
        CabinetFrame frame,
        Rgba32 on,
        Rgba32 off)
    {
        var (mixed, level) = Mixed(lamp, frame, on);
        var thickness = Outline(lamp);
        RenderDraw.Layer(canvas, box, LampLevels.Opacity(level), (layer, local) =>
        {
            foreach (var cell in lamp.Cells!)
            {
                if (cell.IsEmpty)
                {
                    continue;
                }
                // Example: a cell at X 0.5 with Width 0.25 in a 200-pixel-wide layer starts 100
                // pixels in and is 50 pixels wide.
                var rectangle = new RectangleF(
                    local.X + (float)(cell.X * local.Width),
                    local.Y + (float)(cell.Y * local.Height),
                    (float)(cell.Width * local.Width),
                    (float)(cell.Height * local.Height));
                // Any shape other than Circle is drawn per cell as a rounded rectangle.
                var path = lamp.Shape != LampShape.Circle
                    ? RenderDraw.RoundedRect(rectangle, _context.Px(lamp.CornerRadius))
                    : new EllipsePolygon(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2, rectangle.Width, rectangle.Height);
                RenderDraw.Fill(layer, path, level >= 1 ? mixed : off);
                RenderDraw.Stroke(layer, path, level >= 1 ? BorderLit : BorderDim, thickness);
            }
            var textColour = level >= 1 ? RenderColour.Parse(lamp.OnTextColour, White) : RenderColour.Parse(lamp.OffTextColour, DimCaption);
            // A font size of 0 means 12 design units.
            _text.Text(layer, lamp.Caption, local, textColour, lamp.FontFamily,
                _context.Px(lamp.FontSize == 0 ? 12 : lamp.FontSize), true,
                HorizontalAlignment.Center, VerticalAlignment.Center, true, true);
        });
    }

    private void PaintColour(
        Image<Rgba32> canvas,
        LampElement lamp,
        RectangleF box,
        CabinetFrame frame,
        Rgba32 on,
        Rgba32 off)
    {
        // When a blend is in play, extra lamps are ignored and the colour comes from Mixed
        // instead.
        var stack = lamp.Chaser == null && lamp.Blend is { Count: > 0 };
        int brightness;
        int extra = -1;
        Rgba32 colour;
        if (!stack && lamp.ExtraLamps is { Count: > 0 } extras)
        {
            (brightness, extra) = LampLevels.Lights(lamp, frame);
            colour = extra >= 0 ? RenderColour.Parse(extras[extra].OnColour, on) : on;
        }
        else
        {
            (colour, brightness) = Mixed(lamp, frame, on);
        }
        var layer = extra >= 0 ? lamp.ExtraLamps![extra] : null;
        // The caption and font size of the chosen extra lamp take precedence when set.
        var caption = layer?.Caption ?? lamp.Caption ?? string.Empty;
        var font = lamp.FontSize == 0 ? 12 : lamp.FontSize;
        var captionSize = _context.Px((layer != null && layer.FontSize > 0 ? layer.FontSize : font));
        var lit = brightness >= 1;
        var bulb = lamp.Shape == LampShape.Circle;
        var figure = LampShapeOutline.IsFigure(lamp.Shape);
        var flat = lamp.Shape == LampShape.Ring;
        // Rings are always boxed; other lamps are boxed when they are neither circles nor figures
        // and are either filled or have a caption of their own.
        var boxed = flat || !bulb && !figure && (lamp.Filled || !string.IsNullOrEmpty(lamp.Caption));
        var border = RenderColour.TryParse(lamp.BorderColour, out var parsed) ? parsed
            : lit ? BorderLit : BorderDim;
        var thickness = Outline(lamp);
        // The overlay is skipped only for unlit or blended lamps and for unfilled caption panels,
        // where it would cover the translucent legend background.
        var overlay = lit && !stack && (figure || !boxed || lamp.Filled || flat)
            ? OverlayPicture(lamp) : null;
        // Applied after the shape is drawn, so the overlay blends over the whole layer, before the
        // caption text.
        void ApplyOverlay(Image<Rgba32> target)
        {
            if (overlay is not null)
            {
                RenderPixels.Overlay(target, overlay, lamp.Overlay!.Mode, lamp.Overlay.Strength);
            }
        }
        RenderDraw.Layer(canvas, box, LampLevels.Opacity(brightness), (layer, local) =>
        {
            if (figure)
            {
                var path = Figure(lamp.Shape, local);
                RenderDraw.Fill(layer, path, lit ? colour : off);
                RenderDraw.Stroke(layer, path, border, thickness);
                ApplyOverlay(layer);
                var figureColour = lit ? RenderColour.Parse(lamp.OnTextColour, Black) : RenderColour.Parse(lamp.OffTextColour, Black);
                // Figure captions default to black text in a regular face.
                _text.Text(layer, caption, local, figureColour, lamp.FontFamily is { Length: > 0 } legendFace ? legendFace : "Segoe UI",
                    captionSize, bold: false, HorizontalAlignment.Center, VerticalAlignment.Center, true, true);
                return;
            }
            if (boxed)
            {
                var filled = lamp.Filled || flat;
                // Corners default to 4 units unless a radius is set; rings keep their own radius
                // even when it is 0.
                var corners = _context.Px(lamp.CornerRadius > 0 || flat ? lamp.CornerRadius : 4);
                // Insetting by half the thickness keeps the stroke inside the box.
                var path = RenderDraw.RoundedRect(Inset(local, thickness / 2), corners);
                // Unfilled boxes get the translucent panel instead of the lamp colour, and their
                // text carries the lamp colour instead.
                RenderDraw.Fill(layer, path, filled ? (lit ? colour : off) : LegendPanel);
                RenderDraw.Stroke(layer, path, border, thickness);
                ApplyOverlay(layer);
                var captionColour = RenderColour.TryParse(lamp.OnTextColour, out var onText) ? onText
                    : filled ? Black : colour;
                var offColour = RenderColour.TryParse(lamp.OffTextColour, out var offText) ? offText
                    : filled ? Black : off;
                // Text is kept inside the stroke, with 2 more units of padding on unfilled panels.
                var inner = Inset(local, thickness + _context.Px(filled ? 0 : 2));
                _text.Text(layer, caption, inner, lit ? captionColour : offColour,
                    lamp.FontFamily is { Length: > 0 } face ? face : "Consolas",
                    captionSize, bold: true,
                    HorizontalAlignment.Center, VerticalAlignment.Center, true, true);
                return;
            }
            // Every remaining shape, including non-circle lamps with neither fill nor caption, is
            // drawn as an ellipse shrunk by the thickness so a stroke fits; only Circle lamps get
            // the stroke.
            var circle = new EllipsePolygon(
                local.X + local.Width / 2,
                local.Y + local.Height / 2,
                local.Width - thickness,
                local.Height - thickness);
            RenderDraw.Fill(layer, circle, lit ? colour : off);
            if (bulb)
            {
                RenderDraw.Stroke(layer, circle, border, thickness);
            }
            ApplyOverlay(layer);
        });
    }

    /// <summary>
    /// Each line's artwork is resized to the box, clipped to the lamp's cells or circle, then
    /// masked by its own mask picture or else its spot. The off image is drawn first at full
    /// opacity and each layer is blitted over it with its lamp's brightness as opacity. Returns
    /// false, drawing nothing, when no line yields a layer.
    /// </summary>
    private bool PaintLines(
        Image<Rgba32> canvas,
        LampElement lamp,
        RectangleF box,
        CabinetFrame frame)
    {
        var cells = lamp.Cells is { Count: > 0 } && lamp.Width > 0 && lamp.Height > 0;
        var bulb = lamp.Shape == LampShape.Circle && !cells;
        var shape = cells ? lamp.Cells : null;
        var pixels = RenderDraw.ToPixels(box);
        var layers = new System.Collections.Generic.List<(Image<Rgba32> Image, double Weight)>();
        try
        {
            foreach (var line in lamp.Lines!)
            {
                // A line without its own image reuses the lamp's on image.
                var path = line.OnImage is { Length: > 0 } own ? own : lamp.OnImage;
                if (_context.Assets.Resized(path, pixels.Width, pixels.Height) is not { } resized)
                {
                    continue;
                }
                Image<Rgba32>? second = null;
                if (line.Mask is { Length: > 0 } maskPath)
                {
                    // A line whose mask path fails to load is skipped rather than drawn unmasked.
                    if ((second = _context.Assets.Picture(maskPath)) == null)
                    {
                        continue;
                    }
                }
                // The mask helpers work on BGRA buffers, so the artwork is converted out and back.
                var linePixels = RenderPixels.ToBgra(resized);
                ArtworkMask.Apply(linePixels, resized.Width, resized.Height, shape, bulb);
                if (second != null)
                {
                    LineMask.ApplyMask(linePixels, resized.Width, resized.Height, RenderPixels.ToBgra(second), second.Width, second.Height);
                }
                else if (line.Spot is { IsEmpty: false } spot)
                {
                    LineMask.ApplySpot(linePixels, resized.Width, resized.Height, spot);
                }
                layers.Add((RenderPixels.FromBgra(linePixels, resized.Width, resized.Height),
                    frame.LampBrightness(line.Lamp)));
            }
            if (layers.Count == 0)
            {
                return false;
            }
            RenderDraw.ShapedPicture(canvas, _context.Assets, lamp.OffImage, box, shape, bulb, 1);
            foreach (var (image, weight) in layers)
            {
                // Lines at zero brightness add nothing and are not blitted.
                if (weight > 0)
                {
                    RenderDraw.Blit(canvas, image, pixels.X, pixels.Y, pixels, (float)weight);
                }
            }
            return true;
        }
        finally
        {
            // The finally block disposes every built layer, including when false is returned early
            // or an exception is thrown.
            foreach (var (image, _) in layers)
            {
                image.Dispose();
            }
        }
    }

    // The lamp's colour for this frame, with its brightness.
    private (Rgba32 Colour, int Brightness) Mixed(LampElement lamp, CabinetFrame frame, Rgba32 on)
    {
        // A chaser, or having no blend lines, uses the lamp's own level; only the blend path mixes
        // neighbours.
        if (lamp.Chaser != null || lamp.Blend is not { Count: > 0 } lines)
        {
            var level = LampLevels.Level(lamp, frame);
            if (lamp.Chaser == null && lamp.Lamp.IsLed)
            {
                // An LED lamp takes the frame's LED colour with the designed alpha, else the on
                // colour; the fade sees brightness 1 when the level is above 0, else 0.
                var lit = frame.TryLedColour(lamp.Lamp, out var rgb) ? rgb with { A = on.A } : Pack(on);
                var colour = Fade(lamp, new LampBlendMixer.Mixed(level > 0 ? 1 : 0, lit), frame).Colour;
                return (new Rgba32(colour.R, colour.G, colour.B, colour.A), level);
            }
            // Non-LED or chaser lamps return the designed on colour without fading.
            return (on, level);
        }
        // Slot 0 is the lamp itself and slot i + 1 holds the i-th blend line, each with its own
        // brightness and colour.
        var blend = new LampBlendMixer.Line[lines.Count + 1];
        blend[0] = new LampBlendMixer.Line(frame.LampBrightness(lamp.Lamp), LineColour(frame, lamp.Lamp, on));
        for (var i = 0; i < lines.Count; i++)
        {
            blend[i + 1] = new LampBlendMixer.Line(frame.LampBrightness(lines[i].Lamp),
                LineColour(frame, lines[i].Lamp, RenderColour.Parse(lines[i].LitColour, on)));
        }
        // Up to 16 palette entries are taken; entries that fail to parse stay as null so the
        // others keep their positions.
        var palette = (lamp.MixColours ?? System.Array.Empty<string>())
            .Take(16)
            .Select(entry => RenderColour.TryParse(entry, out var colour) ? (LampBlendMixer.Argb?)Pack(colour) : null)
            .ToArray();
        var mixed = Fade(lamp, LampBlendMixer.Mix(blend, palette), frame);
        // Mixed brightness maps to 2 at 1 or more, 1 above 0 (0.4 gives 1), else 0.
        return (new Rgba32(mixed.Colour.R, mixed.Colour.G, mixed.Colour.B, mixed.Colour.A),
            mixed.Brightness >= 1 ? 2 : mixed.Brightness > 0 ? 1 : 0);
    }

    // The lamp's colour fade — one per element, in emulated time.
    private LampBlendMixer.Mixed Fade(LampElement lamp, LampBlendMixer.Mixed mixed, CabinetFrame frame)
    {
        // The fade is created on first use; For may return null, which is cached and means the mix
        // passes through unchanged.
        if (!_fades.TryGetValue(lamp, out var fade))
        {
            fade = LampColourFade.For(lamp.ColourFadeMs);
            _fades[lamp] = fade;
        }
        // The fade steps in emulated microseconds from the frame, not wall-clock time.
        return fade?.Step(mixed, frame.EmulatedUs) ?? mixed;
    }

    private static LampBlendMixer.Argb Pack(Rgba32 c)
    {
        return new LampBlendMixer.Argb(c.A, c.R, c.G, c.B);
    }

    // A neighbour's colour from the frame, keeping its own alpha. Frames without an
    // LED colour leave the neighbour as designed.
    private static LampBlendMixer.Argb LineColour(CabinetFrame frame, LampBinding binding, Rgba32 own)
    {
        return frame.TryLedColour(binding, out var colour) ? colour with { A = own.A } : Pack(own);
    }

    private static IPath Figure(LampShape shape, RectangleF local)
    {
        // Round shapes use the outline's ellipse offset into the layer, with negative sizes
        // clamped to 0.
        if (Sellaren.Layout.LampShapeOutline.IsRound(shape))
        {
            var (x, y, width, height) = Sellaren.Layout.LampShapeOutline.Ellipse(shape, local.Width, local.Height);
            return new EllipsePolygon(
                (float)(local.X + x + width / 2),
                (float)(local.Y + y + height / 2),
                (float)Math.Max(0, width),
                (float)Math.Max(0, height));
        }
        var points = Sellaren.Layout.LampShapeOutline.Polygon(shape, local.Width, local.Height)
            .Select(p => new PointF((float)(local.X + p.Item1), (float)(local.Y + p.Item2)))
            .ToArray();
        // An outline of fewer than 3 points falls back to the full rectangle.
        if (points.Length < 3)
        {
            return RenderDraw.Rect(local);
        }
        return new Polygon(points);
    }

    private static RectangleF Inset(RectangleF r, float by)
    {
        // Sizes clamp at 0, so a 4-pixel-wide box inset by 3 becomes 0 wide rather than negative.
        return new RectangleF(r.X + by, r.Y + by, Math.Max(0, r.Width - 2 * by), Math.Max(0, r.Height - 2 * by));
    }
}
