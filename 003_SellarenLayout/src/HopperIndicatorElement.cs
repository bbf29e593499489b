using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// A sprite that looks different while the game is driving coins out of one particular hopper,
// and idles otherwise. It is its own element type rather than a variant of a lamp indicator,
// because a dispensing hopper is a state rather than an edge.
public sealed record HopperIndicatorElement : LayoutElement
{
    // The sprite while the game is driving this hopper.
    public string? ActiveImage { get; init; }

    // The sprite while it is not.
    public string? IdleImage { get; init; }

    // "#rrggbb" fallbacks while each sprite is missing, so a ROM with no indicator art is never
    // a black rectangle.
    public string? ActiveColour { get; init; }
    /// <summary>
    /// Uses the same "#rrggbb" form as ActiveColour and stands in for IdleImage. Each state falls
    /// back on its own, so one state can show art while the other shows a colour.
    /// </summary>
    public string? IdleColour { get; init; }

    // The dispensing level's name, e.g. "hopper1". Omitted from JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Hopper { get; init; }

    // Which hopper this is, one-based. Omitted from JSON when zero.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int HopperIndex { get; init; }
}
