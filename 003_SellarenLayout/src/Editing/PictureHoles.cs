namespace Sellaren.Layout.Editing;

/// <summary>
/// One region a picture must be transparent over - a reel's window, or a reel disc - as the box it
/// occupies plus whether that region is the round part drawn inside it rather than the box itself.
/// </summary>
/// <param name="Round"><c>true</c> for a disc, which is a circle inscribed in <paramref name="Bounds"/>.</param>
public readonly record struct PictureHole(ElementBounds Bounds, bool Round);

/// <summary>
/// Cuts reel positions out of a picture that sits behind them.
///
/// The player draws the reels above every backdrop, so the art must already be transparent where a
/// window is - leaving it opaque drew the glass and the full background picture on top of each
/// other. The cut is applied when the picture is decoded for use rather than baked into the file,
/// because moving the glass has to reveal the scan again: a hole in the file could only ever open
/// where it was struck, and any other placement would leave art behind as a ghost.
///
/// A window's opening is its outer rectangle. A disc's is the circle inscribed in that rectangle,
/// centred on it with half the smaller side as its radius.
/// </summary>
public static class PictureHoles
{
    /// <summary>
    /// Clears <c>bgra</c> to fully transparent wherever a hole's rectangle falls on the picture, and
    /// returns the number of pixels it cleared.
    ///
    /// The holes are given in canvas coordinates and measured against the picture's own placement,
    /// as <see cref="ImagePlacement.Of"/> gives it; a picture with no placement is left alone.
    /// Only the pixels under each hole's box are visited, and a pixel that is already transparent is
    /// left alone.
    /// </summary>
    public static int Punch(
        byte[] bgra,
        int width,
        int height,
        ImageFit fit,
        ElementBounds picture,
        IEnumerable<ElementBounds> holes)
    {
        ArgumentNullException.ThrowIfNull(holes);
        // Every region here is cut as its whole rectangle.
        return Punch(bgra, width, height, fit, picture, holes.Select(box => new PictureHole(box, false)));
    }

    /// <summary>
    /// <see cref="Punch(byte[], int, int, ImageFit, ElementBounds, IEnumerable{ElementBounds})"/> for
    /// discs: a circle inscribed in each box is cut, and the corners the box has around the circle
    /// stay opaque.
    ///
    /// A disc's corners are not part of what is drawn over the picture, so clearing them would show
    /// a block of empty space around every disc.
    /// </summary>
    public static int PunchRound(
        byte[] bgra,
        int width,
        int height,
        ImageFit fit,
        ElementBounds picture,
        IEnumerable<ElementBounds> circles)
    {
        ArgumentNullException.ThrowIfNull(circles);
        return Punch(bgra, width, height, fit, picture, circles.Select(box => new PictureHole(box, true)));
    }

    /// <summary>
    /// Clears <c>bgra</c> to fully transparent over each region's actual shape and returns the number
    /// of pixels it cleared. A window is cleared over its rectangle, a disc over the circle inscribed
    /// in its rectangle; nothing else is touched.
    /// </summary>
    public static int Punch(
        byte[] bgra,
        int width,
        int height,
        ImageFit fit,
        ElementBounds picture,
        IEnumerable<PictureHole> holes)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentNullException.ThrowIfNull(holes);
        // The array must be exactly four bytes per pixel, not merely large enough.
        if (bgra.Length != width * height * 4)
        {
            throw new ArgumentException("The pixel array does not match the picture's size.", nameof(bgra));
        }

        // No placement means nothing was drawn, and there is nothing to cut.
        if (ImagePlacement.Of(fit, picture.Width, picture.Height, width, height) is not { } placement)
        {
            return 0;
        }

        var (scaleX, scaleY, offsetX, offsetY) = placement;
        // This is where the picture's first pixel lands on the canvas once the fit has placed it.
        var originX = picture.X + offsetX;
        var originY = picture.Y + offsetY;
        var cleared = 0;

        foreach (var (box, round) in holes)
        {
            // A circle fits its own box, so one radius - the smaller side's half - centred on the
            // middle of the box. A glass is wider than it is tall and a disc a circle, but the
            // general case costs nothing.
            var radius = Math.Min(box.Width, box.Height) / 2;
            var centreX = box.X + (box.Width / 2);
            var centreY = box.Y + (box.Height / 2);

            // The pixel columns and rows whose centres can fall inside the box, floored and ceiled
            // and then kept within the picture.
            var left = Math.Max(0, (int)Math.Floor(((box.X - originX) / scaleX) - 0.5));
            var right = Math.Min(width - 1, (int)Math.Ceiling(((box.X + box.Width - originX) / scaleX) - 0.5));
            var top = Math.Max(0, (int)Math.Floor(((box.Y - originY) / scaleY) - 0.5));
            var bottom = Math.Min(height - 1, (int)Math.Ceiling(((box.Y + box.Height - originY) / scaleY) - 0.5));

            for (var y = top; y <= bottom; y++)
            {
                var pointY = originY + ((y + 0.5) * scaleY);
                // The box is half-open, so a pixel centre lying exactly on its right or bottom
                // edge is outside.
                if (pointY < box.Y || pointY >= box.Y + box.Height)
                {
                    continue;
                }

                for (var x = left; x <= right; x++)
                {
                    var pointX = originX + ((x + 0.5) * scaleX);
                    if (pointX < box.X || pointX >= box.X + box.Width)
                    {
                        continue;
                    }

                    if (round)
                    {
                        var dx = pointX - centreX;
                        var dy = pointY - centreY;
                        // A centre exactly on the circle stays opaque.
                        if (dx * dx + dy * dy >= radius * radius)
                        {
                            continue;
                        }
                    }

                    var offset = ((y * width) + x) * 4;
                    // Pixels that are already transparent are not counted, so a pixel under two
                    // overlapping holes is counted once, and the count is only what this call
                    // changed.
                    if (bgra[offset + 3] is not 0)
                    {
                        // The colour is cleared along with the alpha, leaving fully transparent
                        // black.
                        bgra[offset] = 0;
                        bgra[offset + 1] = 0;
                        bgra[offset + 2] = 0;
                        bgra[offset + 3] = 0;
                        cleared++;
                    }
                }
            }
        }

        return cleared;
    }

    /// <summary>
    /// The box of every reel the picture draws over, in canvas coordinates.
    /// </summary>
    public static IReadOnlyList<ElementBounds> ReelWindowsUnder(IEnumerable<LayoutElement> elements, LayoutElement picture)
    {
        var windows = new List<ElementBounds>();
        // The disc flag is dropped here, so callers of this list see every reel as a box.
        windows.AddRange(ReelHolesUnder(elements, picture).Select(hole => hole.Bounds));
        return windows.AsReadOnly();
    }

    /// <summary>
    /// Every reel region the picture draws over, by its box and whether it is a disc, in canvas
    /// coordinates.
    /// </summary>
    public static IReadOnlyList<PictureHole> ReelHolesUnder(IEnumerable<LayoutElement> elements, LayoutElement picture)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(picture);

        var pictureBox = ElementBounds.Of(picture);
        // A reel counts when its box meets the picture's box, and it is round only for the disc
        // style.
        return elements.OfType<ReelElement>()
            .Where(reel => pictureBox.Intersects(ElementBounds.Of(reel)))
            .Select(reel => new PictureHole(ElementBounds.Of(reel), reel.Style is ReelStyle.Disc))
            .ToList();
    }
}
