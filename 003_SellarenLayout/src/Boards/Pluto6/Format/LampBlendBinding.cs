using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>A further lamp blended into a lamp: the lamp, by name, and the colour it lights in.</summary>
public sealed record LampBlendBinding
{
    public string Lamp { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitColour { get; init; }
}
