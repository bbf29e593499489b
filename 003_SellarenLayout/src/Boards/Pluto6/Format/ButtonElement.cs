namespace Sellaren.Layout.Boards.Pluto6.Format;

using System.Text.Json.Serialization;

/// <summary>A button as an element, with its own look.</summary>
/// <remarks>
///   The per-button style, extended. Every field is optional: null or absent means "the launcher's default", so the element that hasn't been restyled serialises to exactly what it did before this type had most of these fields - which is what the v3 layouts already on disk need.
/// </remarks>
public sealed record ButtonElement : LayoutElement
{
    /// <summary>Which button - the same locator <see cref="ButtonLayout" /> uses, written the same way: "player1_start", "coin2", "test".</summary>
    public string Input { get; init; } = "";

    // A coin's value. Both absent, or a switch's purpose rather than a credit.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CoinChannel { get; init; }
    /// <summary>
    /// Written only when set, like CoinChannel, so a non-coin button carries neither value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CoinPence { get; init; }

    /// <summary>A cash value for a note acceptor - a button that credits on release rather than press. The field is here so a layout complete to the SELLAREN v3.2.1 model isn't refused outright.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NotePence { get; init; }

    // The button's own faces - path forms, relative to the game folder - and captions. Null: standing in (the game's own, else a type default).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Image { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitImage { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Caption { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SubCaption { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Lamp { get; init; }

    /// <summary>A keyboard chord - "key": ["P1_START"] in the v3.2.1 composite, one entry its "key_single".</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public KeyChord? Key { get; init; }

    /// <summary>
    /// WhenWritingDefault drops 0, and an absent value reads back as 0, so 0 stands for the
    /// launcher's default size.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double FontSize { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitColour { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DimColour { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LitTextColour { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TextColour { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColour { get; init; }
    /// <summary>
    /// Like FontSize, a radius of exactly 0 is never written and cannot be told apart from absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }
    /// <summary>
    /// Nullable, so an explicit 0 is written and survives a round trip, unlike CornerRadius.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BloomRadius { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GlowColour { get; init; }
    /// <summary>
    /// Nullable for the same reason: 0 opacity stays distinct from unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HaloOpacity { get; init; }
}
