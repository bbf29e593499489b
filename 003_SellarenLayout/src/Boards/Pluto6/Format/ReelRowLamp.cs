using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// One lamp on a reel row's border, at a position around the tile.
///
/// The layout owns <i>where</i> a lamp is - a position and an ordered list of artwork -
/// and nothing about which of those is active.
///
/// <para>
/// A lamp's <see cref="Lamp"/> is an ordered list of asset IDs. <see cref="LitColour"/>
/// and <see cref="Blend"/> are optional, and <see cref="Grid"/> replaces the single bulb
/// with a matrix of cells.
/// </para>
/// </summary>
public sealed record ReelRowLamp
{
    /// <summary>Where the lamp sits around the tile. Defaults to 0.</summary>
    public double Position { get; init; }

    /// <summary>
    /// The lamp's artwork, as an ordered list of asset IDs.
    /// </summary>
    public string Lamp { get; init; } = "";

    /// <summary>
    /// The tint the lamp is lit with, when one is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitColour { get; init; }

    /// <summary>
    /// The blend bindings of the lamp, when any are set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LampBlendBinding>? Blend { get; init; }

    /// <summary>
    /// A matrix of lamps replacing the single bulb, composited by the row into one image.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReelRowLampGrid? Grid { get; init; }

    /// <summary>
    /// Whether the lamp is a classic one: it sits at position 0, 1 or -1, has artwork,
    /// and carries no colour, no blend and no grid.
    /// </summary>
    [JsonIgnore]
    public bool IsClassic =>
        Position is 0 or 1 or -1
            && Lamp.Length > 0
            && LitColour is null
            && Blend is null
            && Grid is null;
}
