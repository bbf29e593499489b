namespace Sellaren.Layout.Boards.Pluto6.Format;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>How one cabinet position reads.</summary>
/// <remarks>
///   Each <see cref="SkinElementOverride" /> names the tag of a control in the host's layout, and says what to draw in its place - or nothing.
///   Keyed by the control's tag, not its kind: two of a kind are the normal case, and a kind key could not say which one moved.
/// </remarks>
public sealed record CabinetSkin
{
    /// <summary>Stable identity.</summary>
    public required Guid Id { get; init; }

    /// <summary>What the skin settings panel lists it as.</summary>
    public required string Name { get; init; } = "Untitled style";

    /// <summary>
    /// Because this is required, JSON without an Overrides property is refused rather than given
    /// the empty default.
    /// </summary>
    public required IReadOnlyList<SkinElementOverride> Overrides { get; init; } = [];

    /// <summary>The panel sitting behind the controls - the colour moves with the skin.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackgroundColour { get; init; }

    /// <summary>
    /// Unknown JSON properties are kept here on read and written back out, so fields this type
    /// lacks survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
