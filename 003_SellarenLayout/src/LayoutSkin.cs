using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// <para>An alternative artwork skin for a machine: its own optional canvas size and
/// background, and its own element list.</para>
/// </summary>
public sealed record LayoutSkin
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// A null size or background means the skin declares none of its own.
    /// </summary>
    public double? CanvasWidth { get; init; }
    public double? CanvasHeight { get; init; }
    public string? BackgroundColour { get; init; }
    /// <summary>
    /// An absent list leaves this empty rather than null.
    /// </summary>
    public IReadOnlyList<LayoutElement> Elements { get; init; } = [];

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
