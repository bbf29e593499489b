/*
 * A backdrop layout element: an image and its fit, plus an optional lit image and colour.
 */
namespace Sellaren.Layout;

using System.Text.Json.Serialization;

public sealed record BackgroundElement : LayoutElement
{
    public string? Image { get; init; }
    public ImageFit Fit { get; init; }

    /// <summary>
    /// Left out of written JSON while null, as Colour is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitImage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Colour { get; init; }
}
