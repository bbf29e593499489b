using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace Sellaren.Layout;
/// <summary>
/// A short line of text set at a normalised slot: a caption the cabinet's artwork
/// frames, a name, a rules line. It can read its words from the game through
/// <see cref="Lamp"/>.
/// </summary>
public sealed record TextLabelElement : LayoutElement
{
    /// <summary>The line to set, before any substitution from the game.</summary>
    public string Text { get; init; } = "";

    /// <summary>The cap height of the glyphs, in pixels.</summary>
    public double FontSize { get; init; } = 12;

    /// <summary>The colour of the glyphs.</summary>
    public string Colour { get; init; }

    /// <summary>The face to set them in, a font family name; null keeps the cabinet's own.</summary>
    public string FontFamily { get; init; }

    /// <summary>
    /// Sets the glyphs in a bold face. Weight's own rule reads a null Weight as the face's default
    /// or Bold, so this flag only decides the weight while Weight is null.
    /// </summary>
    public bool Bold { get; init; }

    /// <summary>Where the line sits within the width it was given.</summary>
    public TextAlign Align { get; init; }

    /// <summary>
    /// A variable face's weight; null sets no variation, and reads as a face's own
    /// default or Bold.
    /// </summary>
    public string Weight { get; init; }

    /// <summary>Where the line sits on the height the slot gave it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public VerticalTextAlign VerticalAlign { get; init; }

    /// <summary>Extra room after each letter, as a percentage of the cap height.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CharacterSpacing { get; init; }

    /// <summary>
    /// Soft-wrap the line to the slot's width instead of cutting it off at the edge.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Wrap { get; init; }

    /// <summary>Render the line slanted to the right.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Italic { get; init; }

    /// <summary>
    /// Where the line reads its words, when the cabinet's artwork leaves them to the
    /// game: the credit, bet or win readout, a line of a win's prize record, or a
    /// player's paytable line. Null keeps <see cref="Text"/>.
    /// </summary>
    public LampBinding Lamp { get; init; }

    /// <summary>The glyphs' colour while lit.</summary>
    public string LitColour { get; init; }

    /// <summary>A panel behind the glyphs, framing a readout the artwork left open.</summary>
    public string BackgroundColour { get; init; }

    /// <summary>A border round that panel.</summary>
    public string BorderColour { get; init; }

    /// <summary>
    /// The width of the border round the background panel. It is left out of the written file at
    /// zero, as is CornerRadius below, so a file that names no border reads back with none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double BorderThickness { get; init; }

    /// <summary>How far the panel's corners round off.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }
}
