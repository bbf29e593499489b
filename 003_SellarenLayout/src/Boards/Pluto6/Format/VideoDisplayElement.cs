/*
 * Carries a video display element's settings for JSON layout files: which card, how the image
 * fits, screen and bezel colours, and bezel and corner sizes.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

public sealed record VideoDisplayElement : LayoutElement
{
    /// <summary>
    /// Card 0 is omitted on write and comes back as 0 on read, because int defaults to 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Card { get; init; }

    public ImageFit Fit { get; init; } = ImageFit.Uniform;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScreenColour { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BezelColour { get; init; }

    public double BezelThickness { get; init; } = 2;

    public double CornerRadius { get; init; } = 4;
}
