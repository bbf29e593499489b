// Replaces SixLabors.ImageSharp.Drawing (not served): the solid brushes and pens the 001 painters
// fill and stroke with.
namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>What a shape or a run of text is filled with.</summary>
public abstract class Brush
{
    /// <summary>The colour the brush lays down.</summary>
    public abstract Color Color { get; }
}

/// <summary>A brush of one colour.</summary>
public sealed class SolidBrush(Color color) : Brush
{
    /// <inheritdoc />
    public override Color Color { get; } = color;
}

/// <summary>The brushes the painters ask for.</summary>
public static class Brushes
{
    /// <summary>A brush of one colour.</summary>
    public static SolidBrush Solid(Color color) => new(color);
}

/// <summary>What an outline is stroked with: a colour and a width centred on the path.</summary>
public sealed class Pen(Color color, float width)
{
    /// <summary>The stroke colour.</summary>
    public Color Color { get; } = color;

    /// <summary>The stroke width in pixels.</summary>
    public float Width { get; } = width;
}

/// <summary>The pens the painters ask for.</summary>
public static class Pens
{
    /// <summary>A pen of one colour and width.</summary>
    public static Pen Solid(Color color, float width) => new(color, width);
}
