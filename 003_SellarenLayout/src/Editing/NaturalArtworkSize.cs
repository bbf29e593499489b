namespace Sellaren.Layout.Editing;

/// <summary>
/// Reads a picture element as its own art, by the resolution the art is actually at.
///
/// A rectangle can be any aspect it likes, so the design had to be able to say what shape its
/// picture was drawn at - that is what <c>PhotoAnchorGeometry</c> works out from the anchor. This is
/// the part that asks the opposite question: the book already knows what size each picture's pixels
/// are, so the element's own scale follows <c>scale = canvas pixels per book pixel</c>, and the shape
/// is decided by comparing those two numbers rather than by dragging a handle until it looks right.
/// </summary>
public static class NaturalArtworkSize
{
    /// <summary>
    /// The smallest width or height a fitted element is given, so it never shrinks to a sliver.
    /// </summary>
    public const double MinimumSize = 8;

    /// <summary>
    /// How closely a fitted size must match an element's current box to read as already fitted, so
    /// a repeated pass stops rather than moving the box again.
    /// </summary>
    private const double Tolerance = 0.015;

    /// <summary>
    /// How far two per-axis scales may disagree, as a fraction, before the picture counts as
    /// stretched rather than true to its shape.
    /// </summary>
    private const double ShapeTolerance = 0.02;

    /// <summary>
    /// Whether a picture is true to the shape it was drawn at: both scales are finite and positive
    /// and agree within <see cref="ShapeTolerance"/>.
    /// </summary>
    public static bool IsTrueToShape(double scaleX, double scaleY)
    {
        // The checks run left to right, so scaleY is known to be positive before it is divided by,
        // and NaN fails the finite test first. For example, 2.0 against 2.03 differ by about 1.5%
        // and pass; 2.0 against 2.1 differ by about 4.8% and fail.
        return double.IsFinite(scaleX)
               && double.IsFinite(scaleY)
               && scaleX > 0
               && scaleY > 0
               && Math.Abs(scaleX / scaleY - 1) <= ShapeTolerance;
    }

    /// <summary>
    /// Whether <paramref name="inner"/> fits inside <paramref name="outer"/>, within the same rounding
    /// the fit itself is allowed to make.
    /// </summary>
    public static bool Covers(ElementBounds outer, ElementBounds inner)
    {
        // One canvas unit of slack on every side, so a box that overhangs by a rounding pixel
        // still counts as covered.
        return inner.X >= outer.X - 1
               && inner.Y >= outer.Y - 1
               && inner.X + inner.Width <= outer.X + outer.Width + 1
               && inner.Y + inner.Height <= outer.Y + outer.Height + 1;
    }

    /// <summary>
    /// The canvas pixels one book pixel spans for this picture, from the artwork rather than from a
    /// bounding box.
    ///
    /// The picture is the backdrop bound to this board: it anchors the board, the way the backdrop
    /// always has. A board with no usable picture has no art to read a scale from and gets
    /// <c>(1, 1)</c>, which is what a shape-only board has always been.
    /// </summary>
    public static (double X, double Y) PhotoScale(
        IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize, int board = 0, ElementBounds? boardBox = null)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(pixelSize);

        var pictures = new List<(BackgroundElement Element, PhotoFrame Frame)>();
        foreach (var element in elements)
        {
            // Only backdrops count, and only those that name an image and have a positive width
            // and height.
            if (element is not BackgroundElement { Image: { Length: > 0 } image } picture || picture.Width <= 0 || picture.Height <= 0)
            {
                continue;
            }

            var size = pixelSize(image);
            // An image whose pixel size cannot be read is dropped rather than guessed at.
            if (size is { } pixels)
            {
                var frame = PhotoAnchorGeometry.Frame(
                    picture.X, picture.Y, picture.Width, picture.Height,
                    picture.Fit, pixels.Width, pixels.Height);
                if (frame.IsUsable)
                {
                    pictures.Add((picture, frame));
                }
            }
        }

        // The first backdrop bound to this board anchors it.
        PhotoFrame? reading = null;
        // Element order decides: the earliest backdrop on this board wins, even if a later one is
        // also usable.
        foreach (var (element, frame) in pictures)
        {
            if (element.BoardIndex == board)
            {
                reading = frame;
                break;
            }
        }

        // A backdrop's own index can point past the boards that have frames. The only backdrop then
        // stands for the board, as long as it covers the board's box when one is given: a layout with
        // more than one backdrop is ambiguous, so the board keeps its own shape.
        if (reading is null && pictures.Count == 1 && (boardBox is not { } box || Covers(ElementBounds.Of(pictures[0].Element), box)))
        {
            reading = pictures[0].Frame;
        }

        // A stretched backdrop gives no scale at all, rather than one scale per axis, so the board
        // falls back to (1, 1).
        if (reading is { } use && IsTrueToShape(use.ScaleX, use.ScaleY))
        {
            return (use.ScaleX, use.ScaleY);
        }

        return (1, 1);
    }

    /// <summary>
    /// The size an element should be set to so its source pixels are drawn at the given scales,
    /// centred on where it already is.
    ///
    /// Returns <c>null</c> when no change is called for: an unknown size, a nonsense scale, a
    /// nonsense canvas, or a box that already fits. A size larger than
    /// <paramref name="canvasWidth"/> by <paramref name="canvasHeight"/> is shrunk to fit the canvas,
    /// and neither side goes below <see cref="MinimumSize"/>.
    /// </summary>
    public static ElementBounds? Fit(
        ElementBounds box,
        int pixelWidth,
        int pixelHeight,
        double scaleX,
        double scaleY,
        double canvasWidth,
        double canvasHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0
            || !double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0
            || canvasWidth <= 0 || canvasHeight <= 0)
        {
            return null;
        }

        // Rounding is not applied here; the fitted size stays fractional.
        var width = pixelWidth * scaleX;
        var height = pixelHeight * scaleY;
        // One ratio for both axes, so the shape stays what the element is drawn as. Applying a cap
        // per axis would squeeze a board drawn wider than the canvas.
        var cap = Math.Min(1, Math.Min(canvasWidth / width, canvasHeight / height));
        // The minimum is applied after the cap, so tiny art still gets 8 units, and can lose its
        // aspect ratio doing so. For example, 2000×1000 pixels at scale 1 on a 1600×1200 canvas
        // gives a cap of min(1, 0.8, 1.2) = 0.8, so the size is 1600×800.
        width = Math.Max(MinimumSize, width * cap);
        height = Math.Max(MinimumSize, height * cap);

        // The tolerance is relative to the current box, so a 400-wide box accepts up to 6 units of
        // difference. Math.Max makes a zero-sized box use an absolute 0.015.
        if (Math.Abs(width - box.Width) <= Math.Max(1, box.Width) * Tolerance
            && Math.Abs(height - box.Height) <= Math.Max(1, box.Height) * Tolerance)
        {
            return null;
        }

        // The centre stays put: widening a 100-wide box to 160 moves X left by 30.
        return new ElementBounds(
            box.X + (box.Width - width) / 2,
            box.Y + (box.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// The size a palette symbol is placed at: its art's size at <paramref name="scaleX"/> and
    /// <paramref name="scaleY"/>, fitted as <see cref="Fit"/> does, with the element's own default
    /// as the fallback when no fit can be made.
    /// </summary>
    public static (double Width, double Height) SpriteStartSize(
        double defaultWidth,
        double defaultHeight,
        int pixelWidth,
        int pixelHeight,
        double scaleX,
        double scaleY,
        double canvasWidth,
        double canvasHeight)
    {
        // A fitted side is never below 8, so it can never match this 0×0 box within tolerance. Fit
        // is therefore null here only when its inputs are unusable, and only then does the default
        // size apply.
        var fit = Fit(new ElementBounds(0, 0, 0, 0), pixelWidth, pixelHeight, scaleX, scaleY, canvasWidth, canvasHeight);
        return fit is { } bounds ? (bounds.Width, bounds.Height) : (defaultWidth, defaultHeight);
    }

    /// <summary>
    /// The file a picture element draws, in whichever state it draws: a static image's own picture,
    /// a lamp's unlit or lit picture, a button's released or pressed one. <c>null</c> for the
    /// elements that draw no picture at all, or name an empty one.
    /// </summary>
    public static string? ArtworkOf(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // The unlit or released picture is preferred; the lit or pressed one is used only when
        // that is null.
        var artwork = element switch
        {
            StaticImageElement x => x.Image,
            LampElement x => x.OffImage ?? x.OnImage,
            ButtonElement x => x.OffImage ?? x.OnImage,
            _ => null,
        };

        return artwork is { Length: > 0 } ? artwork : null;
    }
}
