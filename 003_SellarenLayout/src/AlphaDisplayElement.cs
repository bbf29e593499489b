namespace Sellaren.Layout;

using System.Text.Json.Serialization;

/// <summary>
/// A row of 16-segment alphanumeric cells as a layout element. <see cref="Segments"/> sets how each
/// cell's segments are shaped and placed.
/// </summary>
public sealed record AlphaDisplayElement : LayoutElement
{
    /// <summary>How many cells show.</summary>
    public int Cells { get; init; } = 16;

    /// <summary>
    /// A CellOffset of 0 is left out of the written JSON, so only nonzero offsets appear.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CellOffset { get; init; }

    public double FontSize { get; init; } = 22d;

    /// <summary>The display font's name.</summary>
    public string FontFamily { get; init; } = "InputMonoNerdFont-Regular";

    public int CharacterSpacing { get; init; } = 90;

    public string GlassColour { get; init; } = "#ffef00";
    public string BorderColour { get; init; } = "#ffef00";
    public string GlowColour { get; init; } = "#ffef00";

    public double CornerRadius { get; init; } = 4d;

    /// <summary>
    /// Each element starts with its own default style: sixteen segments, charset 1, 14-pixel pitch.
    /// </summary>
    public AlphaSegmentStyle Segments { get; init; } = new();
}
