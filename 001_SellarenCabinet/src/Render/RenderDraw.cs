using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Layout;
using Sellaren.Layout.Editing.Bloom;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Drawing helpers for the skin preview. Every method paints onto the canvas it is given and skips
/// the work when nothing would show.
/// </summary>
internal static class RenderDraw
{
    public static IPath Rect(RectangleF r) => new Polygon(
        new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
        new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom));

    public static IPath RoundedRect(RectangleF r, float radius)
    {
        // Half the shorter side is the largest corner radius the box can hold. For a 40x10 box
        // with radius 8, cap is 5, so the corners use 5.
        var cap = Math.Min(r.Width, r.Height) / 2f;
        // Written as negated comparisons so a NaN radius or size also falls back to square
        // corners.
        if (!(radius > 0.5f) || !(cap > 0.5f)) { return Rect(r); }
        IPath shape = new RoundedRectanglePolygon(r, Math.Min(radius, cap));
        return shape;
    }

    /// <summary>Rasterize a vector: anti-aliased coverage, written straight onto the canvas.</summary>
    public static void Fill(Image<Rgba32> canvas, IPath path, Rgba32 colour)
    {
        if (colour.A == 0) { return; }
        var brush = Brushes.Solid(RenderColour.ToColor(colour));
        canvas.Mutate(c => c.Paint(dc => dc.Fill(brush, path)));
    }

    /// <summary>Rasterize a set of shapes once: where they overlap the coverage is the union,
    /// so a translucent fill does not darken its own seams.</summary>
    public static void Fill(Image<Rgba32> canvas, IReadOnlyList<IPath> paths, Rgba32 colour)
    {
        if (colour.A == 0 || paths.Count == 0) { return; }
        var brush = Brushes.Solid(RenderColour.ToColor(colour));
        canvas.Mutate(c => c.Paint(dc =>
        {
            foreach (var p in paths) { dc.Fill(brush, p); }
        }));
    }

    public static void Stroke(Image<Rgba32> canvas, IPath path, Rgba32 colour, float thickness)
    {
        if (colour.A == 0 || thickness <= 0f) { return; }
        var pen = Pens.Solid(RenderColour.ToColor(colour), thickness);
        canvas.Mutate(c => c.Paint(dc => dc.Draw(pen, path)));
    }

    /// <summary>Place a texture in the node's box by its fit mode, clipped to that box.</summary>
    public static bool Picture(Image<Rgba32> canvas, RenderAssets assets, string path,
        RectangleF box, ImageFit fit, float opacity = 1f)
    {
        // A texture with no known size, or an opacity at or below zero, draws nothing and reports
        // false.
        if (assets.PixelSize(path) is not var (nw, nh) || opacity <= 0f) { return false; }
        if (Placement(fit, box, nw, nh) is not var (px, py, w, h)) { return false; }
        var picture = assets.Resized(path, w, h);
        if (picture is null) { return false; }
        Blit(canvas, picture, px, py, box, opacity);
        return true;
    }

    /// <summary>Draw an artwork resampled to the box and cut to the lamp grid the device lights it on.</summary>
    public static bool ShapedPicture(Image<Rgba32> canvas, RenderAssets assets, string path,
        RectangleF box, IReadOnlyList<LampCell> cells, bool round, float opacity = 1f)
    {
        // The artwork is resampled to the rounded pixel box, so the lamp cells line up with whole
        // pixels.
        var clip = ToPixels(box);
        if (assets.Resized(path, clip.Width, clip.Height) is not { } source) { return false; }
        using var shaped = RenderPixels.Shaped(source, cells, round);
        // Shaped gives null when the grid does not cut the artwork; the unmasked source is drawn
        // then.
        Blit(canvas, shaped ?? source, clip.X, clip.Y, clip, opacity);
        return true;
    }

    /// <summary>A picture the caller already has in hand.</summary>
    public static void Picture(Image<Rgba32> canvas, Image<Rgba32> picture, RectangleF box,
        ImageFit fit, float opacity = 1f, bool sharp = false)
    {
        if (opacity <= 0f || Placement(fit, box, picture.Width, picture.Height) is not var (px, py, w, h)) { return; }
        // Already at the target size: it is drawn as is, with no resample or copy.
        if (w == picture.Width && h == picture.Height) { Blit(canvas, picture, px, py, box, opacity); return; }
        using var clone = picture.Clone(c => c.Resize(w, h,
            sharp ? KnownResamplers.NearestNeighbor : KnownResamplers.Bicubic));
        Blit(canvas, clone, px, py, box, opacity);
    }

    /// <summary>Paste a picture onto the render where its own pixels say, at <paramref name="opacity"/>.</summary>
    public static void Blit(Image<Rgba32> canvas, Image<Rgba32> picture, int x, int y, RectangleF clip,
        float opacity = 1f)
    {
        var onCanvas = new Rectangle(x, y, picture.Width, picture.Height);
        // The clip is first limited to the canvas so the drawing never writes past its edges.
        var within = Rectangle.Intersect(ToPixels(clip), new Rectangle(0, 0, canvas.Width, canvas.Height));
        var shown = Rectangle.Intersect(onCanvas, within);
        if (shown.Width <= 0 || shown.Height <= 0) { return; }
        // Picks the visible part of the picture. A picture at x=-10 that is 50 wide, clipped from
        // 0, gives a source starting at 10 and 40 wide.
        var source = new Rectangle(shown.X - x, shown.Y - y, shown.Width, shown.Height);
        canvas.Mutate(c => c.DrawImage(picture, new Point(shown.X, shown.Y), source, Math.Clamp(opacity, 0f, 1f)));
    }

    /// <summary>Build content at its natural alpha in an offscreen copy of its box, then blit the
    /// whole composited box at the node opacity - group opacity, so overlap cannot double-blend.</summary>
    public static void Layer(Image<Rgba32> canvas, RectangleF box, float opacity,
        Action<Image<Rgba32>, RectangleF> draw)
    {
        var px = ToPixels(box);
        if (px.Width <= 0 || px.Height <= 0 || opacity <= 0f) { return; }
        using var offscreen = new Image<Rgba32>(px.Width, px.Height);
        // The callback gets a box at the offscreen origin, not canvas coordinates.
        draw(offscreen, new RectangleF(0, 0, px.Width, px.Height));
        Blit(canvas, offscreen, px.X, px.Y, px, opacity);
    }

    public static Rectangle ToPixels(RectangleF box)
    {
        // Each edge is rounded on its own, so boxes that touch still share an edge. Left 0.4 and
        // width 1.2 give left 0 and right 2, a width of 2.
        var left = (int)Math.Round(box.Left);
        var top = (int)Math.Round(box.Top);
        var right = (int)Math.Round(box.Right);
        var bottom = (int)Math.Round(box.Bottom);
        // Inverted edges give a zero size instead of a negative one.
        return new Rectangle(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>Where an image of the given size sits and how big it is in the fit mode.</summary>
    private static (int X, int Y, int W, int H)? Placement(ImageFit fit, RectangleF box, int width, int height)
    {
        if (Sellaren.Layout.Editing.ImagePlacement.Of(fit, box.Width, box.Height, width, height) is not var (sx, sy, ox, oy))
        {
            return null;
        }
        // At least one pixel, so a tiny scale never asks for a zero-sized resize. Width 3 at scale
        // 0.1 rounds to 0 and becomes 1.
        var w = Math.Max(1, (int)Math.Round(width * sx));
        var h = Math.Max(1, (int)Math.Round(height * sy));
        return ((int)Math.Round(box.X + ox), (int)Math.Round(box.Y + oy), w, h);
    }
}
