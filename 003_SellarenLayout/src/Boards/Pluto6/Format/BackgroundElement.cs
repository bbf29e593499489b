using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A layout background - a fill or an image.
/// </summary>
/// <remarks>
/// <see cref="Colour"/> is the canvas fill drawn by the layout editor when no image is set.
/// </remarks>
public sealed record BackgroundElement : LayoutElement
{
    /// <summary>
    /// Gets the canvas fill colour.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Colour { get; init; }

    /// <summary>
    /// Null images are omitted from the JSON, as the colour is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Image { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitImage { get; init; }

    /// <summary>
    /// Fit has no ignore condition, so it is always written, including its default value.
    /// </summary>
    public ImageFit Fit { get; init; }
}
