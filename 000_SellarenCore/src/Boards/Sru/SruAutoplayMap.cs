namespace Sellaren.Core.Boards.Sru;

/// <summary>Where an SRU game keeps its credit, which inputs play it, its coins, payouts and price of play.</summary>
public sealed record SruAutoplayMap
{
    public required IReadOnlyList<SruRamCell> Credit { get; init; }

    /// <summary>Where the game keeps its bank; none where it keeps no bank.</summary>
    public IReadOnlyList<SruRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];
    public int CashPayoutPence { get; init; }
    public int TokenPayoutPence { get; init; }
    public required int PriceOfPlayPence { get; init; }
}
