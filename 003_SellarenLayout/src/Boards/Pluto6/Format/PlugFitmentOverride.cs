using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// What a layout sets of one board's plugs, switches and fitted devices over the program's own
/// defaults. Every field is optional: null leaves the program's default in place.
/// </summary>
public sealed record PlugFitmentOverride
{
    /// <summary>The percentage key plugged in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PercentageKey { get; init; }

    /// <summary>The stake key plugged in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StakeKey { get; init; }

    /// <summary>The jackpot key plugged in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? JackpotKey { get; init; }

    /// <summary>Both DIL switch banks as one bit set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DilBits { get; init; }

    /// <summary>How the cabinet strap is driven: "low", "high" or "undriven".</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CabinetStrap { get; init; }

    /// <summary>The coin acceptor fitted, by its catalogue id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CoinAcceptor { get; init; }

    /// <summary>The note acceptor fitted, by its catalogue id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NoteAcceptor { get; init; }

    /// <summary>The terminal number the board takes on a link.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Terminal { get; init; }

    /// <summary>Input lines held closed, by name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? HeldLines { get; init; }

    /// <summary>Input lines held open, by name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ReleasedLines { get; init; }

    /// <summary>Whether the override sets nothing at all.</summary>
    [JsonIgnore]
    public bool IsEmpty => PercentageKey is null && StakeKey is null && JackpotKey is null && DilBits is null
        && CabinetStrap is null && CoinAcceptor is null && NoteAcceptor is null && Terminal is null
        && HeldLines is not { Count: > 0 } && ReleasedLines is not { Count: > 0 };
}
