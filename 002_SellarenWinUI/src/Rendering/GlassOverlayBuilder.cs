/*
 * Builds white gloss overlays for the canvas and for glass panels found in a background photo.
 * DetectAsync decodes the photo's bytes, runs GlassDetector on a worker thread and caches the
 * resulting task per array. BuildPhotoOverlay then scales each detected hull into the background
 * element's rectangle and fills it with an angled streak gradient. BuildLegacyGloss instead covers
 * a whole rectangle with a diagonal gloss and hands back its brush, so UpdateLegacyStops can later
 * change the intensity in place.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using CanvasPath = Microsoft.UI.Xaml.Shapes.Path;
using CanvasRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using CanvasPanel = Microsoft.UI.Xaml.Controls.Canvas;

namespace Sellaren.WinUI.Rendering;

internal static class GlassOverlayBuilder
{
    /// <summary>
    /// Keyed by array identity, not content: an entry lives only while its byte array is reachable.
    /// Because the task itself is stored, callers passing the same array share one decode,
    /// including one that has already faulted.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Task<Detection>> _cache = new();

    internal sealed record Detection(IReadOnlyList<GlassPanel> Panels, int ImageWidth, int ImageHeight);

    /// <summary>
    /// Returns no background whenever the first glass overlay element carries its own image.
    /// Otherwise it returns the first background element that has an image.
    /// </summary>
    internal static Sellaren.Layout.BackgroundElement? PhotoBackground(LayoutManifest manifest)
    {
        var hasGlass = manifest.Elements.OfType<GlassOverlayElement>().FirstOrDefault()?.Image is not null;
        if (hasGlass) return null;
        return manifest.Elements.OfType<Sellaren.Layout.BackgroundElement>()
            .FirstOrDefault(b => !string.IsNullOrEmpty(b.Image));
    }

    internal static Task<Detection> DetectAsync(byte[] bytes)
    {
        if (_cache.TryGetValue(bytes, out var cached)) return cached;
        var task = RunDetectAsync(bytes);
        _cache.AddOrUpdate(bytes, task);
        return task;
    }

    private static async Task<Detection> RunDetectAsync(byte[] bytes)
    {
        // The bytes are copied into an in-memory stream. Detaching the writer lets the stream stay
        // usable once the writer is gone, and rewinding is needed because the write leaves the
        // position at the end.
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var writer = new Windows.Storage.Streams.DataWriter(stream);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        await writer.FlushAsync();
        writer.DetachStream();
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // EXIF orientation is ignored, so hull coordinates refer to the stored pixel grid, which
        // matches PixelWidth and PixelHeight.
        var pixels = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
            new Windows.Graphics.Imaging.BitmapTransform(),
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        var px = pixels.DetachPixelData();
        var w = (int)decoder.PixelWidth;
        var h = (int)decoder.PixelHeight;
        // The stride is w * 4 because Bgra8 uses four bytes per pixel. Task.Run keeps the pixel
        // scan off the calling thread.
        var panels = await Task.Run(() => GlassDetector.Detect(px, w, h, w * 4));
        return new Detection(panels, w, h);
    }

    internal static UIElement? BuildPhotoOverlay(Detection detection, Sellaren.Layout.BackgroundElement background, double intensity)
    {
        if (detection.Panels.Count == 0 || detection.ImageWidth <= 0 || detection.ImageHeight <= 0) return null;
        // A non-positive background size falls back to the image size, giving a 1:1 scale. For
        // example, a background 1000 wide over a 500-pixel image gives sx = 2.
        var canvasWidth = background.Width > 0 ? background.Width : detection.ImageWidth;
        var canvasHeight = background.Height > 0 ? background.Height : detection.ImageHeight;
        var sx = canvasWidth / detection.ImageWidth;
        var sy = canvasHeight / detection.ImageHeight;
        var ox = background.X;
        var oy = background.Y;
        Windows.Foundation.Point Map(GlassPoint p) => new(ox + p.X * sx, oy + p.Y * sy);
        var result = new CanvasPanel { IsHitTestVisible = false };
        foreach (var panel in detection.Panels)
        {
            // Fewer than three hull points enclose no area, so such panels draw nothing.
            if (panel.Hull.Count < 3) continue;
            var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = Map(panel.Hull[0]), IsClosed = true };
            for (var k = 1; k < panel.Hull.Count; k++)
                figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = Map(panel.Hull[k]) });
            var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
            geometry.Figures.Add(figure);
            // The vertical centre is the mean of the mapped hull Y values, while the horizontal
            // centre comes from the panel's own CentreX.
            var centreY = panel.Hull.Average(p => oy + p.Y * sy);
            var centreX = ox + panel.CentreX * sx;
            // The highlight is a soft bar across the glass, at the detected angle
            // — never a hard line drawn over the image.
            var half = panel.Width * sx * 0.5;
            // The gradient spans the scaled panel width along the detected angle. For example, at
            // 0° with width 100 and sx 1, it runs from centreX - 50 to centreX + 50. Absolute
            // mapping puts these points in canvas coordinates.
            var theta = panel.AngleDegrees * Math.PI / 180.0;
            var dx = Math.Cos(theta) * half;
            var dy = Math.Sin(theta) * half;
            var brush = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Windows.Foundation.Point(centreX - dx, centreY - dy),
                EndPoint = new Windows.Foundation.Point(centreX + dx, centreY + dy),
            };
            AddStreakStops(brush, intensity);
            result.Children.Add(new CanvasPath { Data = geometry, Fill = brush, IsHitTestVisible = false });
        }
        // If every hull was skipped, the result is null rather than an empty canvas.
        return result.Children.Count > 0 ? result : null;
    }

    private static void AddStreakStops(LinearGradientBrush brush, double intensity)
    {
        // Alpha is clamped, so strong intensities saturate. For example, the 0.80 stop gives 204
        // at intensity 1, but 2 × 0.80 × 255 = 408 becomes 255.
        byte Alpha(double value) => (byte)Math.Clamp(value * intensity * 255, 0, 255);
        void Stop(double offset, double alpha) => brush.GradientStops.Add(new GradientStop
        {
            Offset = offset,
            Color = Windows.UI.Color.FromArgb(Alpha(alpha), 255, 255, 255),
        });
        // The streak is asymmetric: a faint band near 0.26, the bright core at 0.50, and fully
        // transparent from 0.72 onward.
        Stop(0.00, 0.00);
        Stop(0.26, 0.30);
        Stop(0.34, 0.08);
        Stop(0.50, 0.80);
        Stop(0.58, 0.14);
        Stop(0.72, 0.00);
        Stop(1.00, 0.00);
    }

    /// <summary>
    /// The brush maps relative to the rectangle's bounding box, from top-left to bottom-right. It
    /// is returned through the out parameter so the caller can restyle it with UpdateLegacyStops.
    /// </summary>
    internal static UIElement BuildLegacyGloss(double canvasWidth, double canvasHeight, double intensity, out LinearGradientBrush brush)
    {
        brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
        };
        UpdateLegacyStops(brush, intensity);
        var rect = new CanvasRectangle
        {
            Fill = brush,
            Width = canvasWidth,
            Height = canvasHeight,
        };
        return rect;
    }

    internal static void UpdateLegacyStops(LinearGradientBrush brush, double intensity)
    {
        // The alpha is scaled without clamping. At intensity 0.5, the stops 64/112/64 become
        // 32/56/32.
        byte Scale(byte alpha) => (byte)(alpha * intensity);
        // Clearing first lets repeated calls replace the stops instead of adding to them.
        brush.GradientStops.Clear();
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, 255, 255, 255), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(Scale(64), 255, 255, 255), Offset = 0.35 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(Scale(112), 255, 255, 255), Offset = 0.5 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(Scale(64), 255, 255, 255), Offset = 0.65 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, 255, 255, 255), Offset = 1 });
    }

    internal static UIElement BuildImageOverlay(Microsoft.UI.Xaml.Media.ImageSource source, double width, double height, double opacity, ImageFit fit = ImageFit.Fill)
    {
        return new Microsoft.UI.Xaml.Controls.Image
        {
            Source = source,
            Stretch = CabinetRenderHelpers.ToStretch(fit),
            Width = width,
            Height = height,
            Opacity = opacity,
        };
    }
}
