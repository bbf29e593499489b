/*
 * Describes a Vfd display layout element for JSON layout files: cell count and offset, font,
 * character spacing, colours and corner radius. Property initializers supply the defaults when a
 * property is absent from the JSON being read.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

public sealed record VfdDisplayElement : LayoutElement
{
    public int Cells { get; init; } = 16;

    /// <summary>
    /// Left out of the JSON when it is 0, so a zero offset and a missing one read back the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CellOffset { get; init; }

    public double FontSize { get; init; } = 22;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FontFamily { get; init; }

    public int CharacterSpacing { get; init; } = 90;

    /// <summary>
    /// Each colour string is written only when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GlassColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GlowColour { get; init; }

    public double CornerRadius { get; init; } = 4;
}
