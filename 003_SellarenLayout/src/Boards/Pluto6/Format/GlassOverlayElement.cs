using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>A picture of the cabinet's glass laid over everything else.</summary>
public sealed record GlassOverlayElement : LayoutElement
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Image { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImageFit? Fit { get; init; }

    /// <summary>The glass's opacity; null is fully opaque.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Opacity { get; init; }
}
