/*
 * Describes a win plan panel tied to one reel by index, holding rows that each list symbols with
 * an optional award text, plus caption and colour settings. Null strings are left out of the
 * written JSON.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

public sealed record WinPlanElement : LayoutElement
{
    public int ReelIndex { get; init; }

    /// <summary>
    /// Starts as an empty array, so a layout without a Rows property reads back empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<WinPlanRow> Rows { get; init; } = Array.Empty<WinPlanRow>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Caption { get; init; }

    /// <summary>
    /// Defaults to true and has no ignore condition, so it is always written.
    /// </summary>
    public bool ShowCaption { get; init; } = true;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PanelColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AwardColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptionColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColour { get; init; }

    public double CornerRadius { get; init; } = 10;
}

public sealed record WinPlanRow
{
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A row without an award keeps Award null, and the property is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Award { get; init; }
}
