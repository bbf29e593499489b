/*
 * Describes a cash readout for layout: Source picks which amount appears, and the other properties
 * set the text style (centred unless Align says otherwise) and an optional background and border.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// A cash display, showing the amount its source gives.
/// </summary>
public sealed record MoneyReadoutElement : LayoutElement
{
    public MoneyReadoutSource Source { get; init; }

    public double FontSize { get; init; } = 24;
    public string? FontFamily { get; init; }
    public string? Colour { get; init; }
    public TextAlign Align { get; init; } = TextAlign.Center;

    public string? BackgroundColour { get; init; }
    public string? BorderColour { get; init; }

    /// <summary>
    /// WhenWritingDefault leaves this and CornerRadius out of the written JSON while they are 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double BorderThickness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }
}
