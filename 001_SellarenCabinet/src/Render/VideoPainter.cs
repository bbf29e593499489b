using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Core.Boards;
using Sellaren.Core.Video;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// A machine's picture: its screen box, the board's render drawn into it, and the bezel that
/// hid where that picture ended.
/// </summary>
internal sealed class VideoPainter : IElementPainter
{
    private static readonly Rgba32 Screen = new(0x05, 0x06, 0x08);
    private static readonly Rgba32 Bezel = new(0x2A, 0x2A, 0x2E);

    private RenderContext render;

    public VideoPainter(RenderContext context)
    {
        render = context;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not VideoScreenElement screen)
        {
            return;
        }

        var box = render.Box(screen);
        var glass = RenderDraw.RoundedRect(box, render.Px(screen.CornerRadius));

        // The glass is filled first, so it shows wherever no frame is drawn or the fitted picture
        // leaves space.
        RenderDraw.Fill(canvas, glass, RenderColour.Parse(screen.ScreenColour, Screen));

        var thickness = render.Px(screen.BezelThickness);

        var video = FrameFor(screen, frame);
        if (video is not null && video.Width > 0 && video.Height > 0)
        {
            // The picture sits inside the bezel and is clamped to at least 1 pixel each way, so a
            // thick bezel on a small box still leaves somewhere to draw.
            var inset = new RectangleF(
                box.X + thickness,
                box.Y + thickness,
                Math.Max(1f, box.Width - (thickness * 2f)),
                Math.Max(1f, box.Height - (thickness * 2f)));

            // A layout that asks for its picture turned gets the frame turned before it is drawn;
            // where it says nothing the picture is drawn unrotated.
            if (screen.Rotation != VideoRotation.None)
            {
                var (width, height) = VideoTurn.TurnedSize(video.Width, video.Height, screen.Rotation);
                // The turned frame keeps the original frame number.
                video = new VideoFrame(width, height, VideoTurn.Turn(video.Pixels, video.Width, video.Height, screen.Rotation), video.Number);
            }

            using var frameImage = VideoFrameImage.ToImage(video);
            RenderDraw.Picture(canvas, frameImage, inset, screen.Fit, 1f, true);
        }

        // The bezel is drawn last so that it covers the edges of the picture. A stroke is centred
        // on its path, so insetting the path by half the thickness keeps the whole stroke inside
        // the box.
        if (thickness > 0f)
        {
            var ring = Inset(box, thickness / 2f);
            var stroke = RenderDraw.RoundedRect(ring, render.Px(screen.CornerRadius));
            RenderDraw.Stroke(canvas, stroke, RenderColour.Parse(screen.BezelColour, Bezel), thickness);
        }
    }

    /// <summary>
    /// This machine's picture: the platform's own answer where it gives one; otherwise a frame
    /// carrying a single picture answers for source 0, and a frame carrying a list of pictures
    /// answers with the one at the index <see cref="VideoScreenElement.Source"/> names.
    /// </summary>
    private VideoFrame? FrameFor(VideoScreenElement screen, CabinetFrame frame) =>
        render.Platform?.VideoFor(frame, screen.Source)
        ?? frame.BoardState switch
        {
            VideoFrame single when screen.Source == 0 => single,
            IReadOnlyList<VideoFrame> pictures when screen.Source >= 0 && screen.Source < pictures.Count => pictures[screen.Source],
            _ => null
        };

    /// <summary>
    /// Width and height are clamped at zero, so an over-large inset cannot give a negative box.
    /// </summary>
    private static RectangleF Inset(RectangleF r, float by) =>
        new(r.X + by, r.Y + by, Math.Max(0f, r.Width - (by * 2f)), Math.Max(0f, r.Height - (by * 2f)));
}
