// Replaces SixLabors.ImageSharp.Drawing (not served): the canvas a Paint call hands its drawing
// to. It gathers the fills, strokes and text of one Paint call; the call then rasterises them with
// SkiaSharp onto the image's own pixels (see PaintExtensions).
using SixLabors.Fonts;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>The shapes and text one <see cref="PaintExtensions.Paint"/> call lays onto its image, in order.</summary>
public sealed class DrawingCanvas
{
    internal List<Operation> Operations { get; } = [];

    /// <summary>Fills the shape with the brush. Shapes filled one after another with the same
    /// brush are covered once where they overlap, so a translucent brush does not darken its seams.</summary>
    public void Fill(Brush brush, IPath path)
    {
        if (Operations.Count > 0 && Operations[^1] is { Width: null } last && ReferenceEquals(last.Source, brush))
        {
            last.Paths.Add(path.ToSkia());
            return;
        }
        Operations.Add(new Operation(brush, brush.Color, null, [path.ToSkia()]));
    }

    /// <summary>Strokes the shape's outline with the pen, centred on the path.</summary>
    public void Draw(Pen pen, IPath path) => Operations.Add(new Operation(pen, pen.Color, pen.Width, [path.ToSkia()]));

    /// <summary>Fills the glyphs of <paramref name="text"/>, laid out by <paramref name="options"/>,
    /// with the brush, then outlines them with the pen where there is one.</summary>
    public void DrawText(RichTextOptions options, string text, Brush brush, Pen pen)
    {
        if (string.IsNullOrEmpty(text)) { return; }
        var glyphs = new GlyphOutline();
        TextRenderer.RenderTextTo(glyphs, text, options);
        Operations.Add(new Operation(brush, brush.Color, null, [glyphs.Path]));
        if (pen is not null)
        {
            Operations.Add(new Operation(pen, pen.Color, pen.Width, [new SKPath(glyphs.Path)]));
        }
    }

    /// <summary>One fill (no width) or stroke of one or more paths in one colour.</summary>
    internal sealed record Operation(object Source, Color Colour, float? Width, List<SKPath> Paths)
    {
        /// <summary>The pixels the paths can touch: their bounds, widened by the stroke and its
        /// mitred corners, and by a pixel for the anti-aliased edge.</summary>
        public SKRect Bounds()
        {
            var bounds = Paths[0].Bounds;
            foreach (var path in Paths) { bounds = SKRect.Union(bounds, path.Bounds); }
            var grow = (Width is { } w ? w * 2f : 0f) + 1f;
            bounds.Inflate(grow, grow);
            return bounds;
        }
    }

    /// <summary>Collects the glyph outlines SixLabors.Fonts lays out into one Skia path.</summary>
    private sealed class GlyphOutline : IGlyphRenderer
    {
        public SKPath Path { get; } = new() { FillType = SKPathFillType.Winding };

        public void BeginText(in FontRectangle bounds) { }

        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

        public void BeginFigure() { }

        public void MoveTo(System.Numerics.Vector2 point) => Path.MoveTo(point.X, point.Y);

        public void LineTo(System.Numerics.Vector2 point) => Path.LineTo(point.X, point.Y);

        public void QuadraticBezierTo(System.Numerics.Vector2 control, System.Numerics.Vector2 point) =>
            Path.QuadTo(control.X, control.Y, point.X, point.Y);

        public void CubicBezierTo(System.Numerics.Vector2 first, System.Numerics.Vector2 second, System.Numerics.Vector2 point) =>
            Path.CubicTo(first.X, first.Y, second.X, second.Y, point.X, point.Y);

        public void EndFigure() => Path.Close();

        public void EndGlyph() { }

        public void EndText() { }

        public TextDecorations EnabledDecorations() => TextDecorations.None;

        public void SetDecoration(TextDecorations textDecorations, System.Numerics.Vector2 start, System.Numerics.Vector2 end, float thickness) { }
    }
}
