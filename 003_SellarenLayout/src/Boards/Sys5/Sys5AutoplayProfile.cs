using Sellaren.Core.Boards.Sys5;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// Where a System 5 game set keeps each autoplay input and count, and the units those
/// counts are in. <see cref="ToMap"/> turns it into the map the core's autoplay reads.
/// </summary>
public sealed record Sys5AutoplayProfile
{
    /// <summary>The memories holding each line's credit, one entry per line.</summary>
    public required IReadOnlyList<uint> Credit { get; init; }

    /// <summary>The memories holding each line's bank.</summary>
    public required IReadOnlyList<uint> Bank { get; init; }

    /// <summary>How many bytes each memory holds. Two by default.</summary>
    public int CellBytes { get; init; } = 2;

    /// <summary>How many pence each unit of <see cref="Credit"/>'s memories is worth.
    /// One by default.</summary>
    public int CreditUnitPence { get; init; } = 1;

    /// <summary>How many pence each unit of <see cref="Bank"/>'s memories is worth.
    /// One by default.</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>The game's start input.</summary>
    public required int Start { get; init; }

    /// <summary>The game's hold inputs, one per reel, in reel order.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>The set's other button inputs, or nothing where it has none.</summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>The set's coin lines, each with the pence it is worth.</summary>
    public required IReadOnlyList<Sys5CoinProfile> Coins { get; init; }

    /// <summary>The game's collect input, or nothing where the game has none.</summary>
    public int? Collect { get; init; }

    /// <summary>The pence in each triac, in the order the set gives them.</summary>
    public IReadOnlyList<int>? TriacPence { get; init; }

    /// <summary>The pence a game charges to play it once.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The map the core's autoplay reads, built from the memories and inputs
    /// the profile names.</summary>
    public Sys5AutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new Sys5RamCell(a, CellBytes, CreditUnitPence))],
        Bank = [.. Bank.Select(a => new Sys5RamCell(a, CellBytes, BankUnitPence))],
        Start = Start,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Coins = [.. Coins.Select(c => ((byte)c.Line, c.Pence))],
        Collect = Collect ?? -1,
        TriacPence = [.. TriacPence ?? []],
        PriceOfPlayPence = PriceOfPlay,
    };
}
