using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// Which way the overlay's alpha is used when it is composited onto the lamp it overlays.
///
///   Tint — the figure contributes its colour with its opacity as the strength, so the lamp takes
///   on the figure's colour where the figure is opaque and shows through where it is not.
///
///   Mask — the figure is a stencil for the lamp, which keeps its own colour.
///
///   Multiply is Tint: the lamp's colour multiplied by the figure's.
/// </summary>
public enum LampOverlayMode
{
    Tint,
    Mask,
    Multiply = Tint,
}

/// <summary>
/// A lamp shown as a lit colour with an optional caption.
/// </summary>
public sealed record LampLight
{
    public LampBinding Lamp
    {
        get;
        init;
    } = new LampBinding(0, 0);

    public string OnColour
    {
        get;
        init;
    }

    public string Caption
    {
        get;
        init;
    }

    /// <summary>
    /// A zero size is left out of written JSON and reads back as zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double FontSize
    {
        get;
        init;
    }
}

/// <summary>
/// A picture laid over a lamp, used as a tint or a mask with the given opacity.
/// </summary>
public sealed record LampOverlay
{
    public string Image
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Tint is the enum's first member and so its default, so a Tint overlay is written without a
    /// Mode and reads back as Tint.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public LampOverlayMode Mode
    {
        get;
        init;
    }

    /// <summary>
    /// An overlay read without Opacity is fully opaque. A value outside 0 to 1 is stored as given
    /// and is clamped only by Strength.
    /// </summary>
    public double Opacity
    {
        get;
        init;
    } = 1d;

    [JsonIgnore]
    public bool HasImage => !string.IsNullOrEmpty(Image);

    /// <summary>
    /// The opacity kept between 0 and 1; a value that is not finite counts as 0.
    /// </summary>
    [JsonIgnore]
    public double Strength => double.IsFinite(Opacity) ? Math.Clamp(Opacity, 0d, 1d) : 0d;

    /// <summary>
    /// The overlay with its image renamed; null when the new name is empty.
    /// </summary>
    public LampOverlay Remap(Func<string, string> remap)
    {
        ArgumentNullException.ThrowIfNull(remap);

        var image = remap(Image);

        // An image that maps to null or empty drops the whole overlay rather than keeping one with
        // no picture.
        if (string.IsNullOrEmpty(image))
        {
            return null;
        }

        // The copy keeps Mode and Opacity unchanged.
        return this with { Image = image };
    }
}

/// <summary>
/// A display made of seven-segment digits, drawn on a panel with its own glass, border and glow
/// colours.
/// </summary>
public sealed record LampSegmentDisplayElement : LayoutElement
{
    public IReadOnlyList<LampSegmentDigit> Digits
    {
        get;
        init;
    } = Array.Empty<LampSegmentDigit>();

    /// <summary>
    /// The first digit of the board's digit channel this glass shows.
    /// </summary>
    public int ByteOffset
    {
        get;
        init;
    }

    /// <summary>
    /// The glass behind the display.
    /// </summary>
    public string GlassColour
    {
        get;
        init;
    }

    public string BorderColour
    {
        get;
        init;
    }

    public string GlowColour
    {
        get;
        init;
    }

    public double CornerRadius
    {
        get;
        init;
    } = 4d;
}

/// <summary>
/// The circle that crops a lamp's picture, as fractions of the picture centred in it —
/// (0.5, 0.5, 0.5) by default.
/// </summary>
public sealed record LampSpot
{
    public const double DefaultFeather = 0.5;

    /// <summary>
    /// Field initialisers set the defaults without going through the init clamps, so a spot read
    /// with a member missing keeps 0.5 for it.
    /// </summary>
    private readonly double _x = 0.5;
    private readonly double _y = 0.5;
    private readonly double _radius = 0.5;
    private readonly double _feather = DefaultFeather;

    // Keep the fraction fractional — a stray value must never throw inside the initialiser.
    private static double Fraction(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;

    public double X
    {
        get => _x;
        init => _x = Fraction(value);
    }

    public double Y
    {
        get => _y;
        init => _y = Fraction(value);
    }

    public double Radius
    {
        get => _radius;
        // Unlike the other fractions, Radius may reach 2, past the picture's edges. NaN or
        // infinity gives 0, which makes the spot empty.
        init => _radius = double.IsFinite(value) ? Math.Clamp(value, 0d, 2d) : 0d;
    }

    public double Feather
    {
        get => _feather;
        init => _feather = Fraction(value);
    }

    /// <summary>
    /// A spot with no radius draws nothing.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Radius <= 0d;
}

/// <summary>
/// One lamp as one picture line: the lit picture, the mask shared by lamps masked the same way,
/// and the spot circle.
/// </summary>
public sealed record LampPictureLine
{
    public LampBinding Lamp
    {
        get;
        init;
    } = LampBinding.Named(string.Empty);

    public string OnImage
    {
        get;
        init;
    }

    public string Mask
    {
        get;
        init;
    }

    public LampSpot Spot
    {
        get;
        init;
    }
}

/// <summary>
/// One digit of a seven-segment display, as the lamps of its segments.
/// </summary>
public sealed record LampSegmentDigit
{
    /// <summary>
    /// A digit carries its seven segments followed by its decimal point.
    /// </summary>
    public const int SegmentsPerDigit = 8;

    public IReadOnlyList<LampBinding> Segments
    {
        get;
        init;
    } = Array.Empty<LampBinding>();
}
