namespace Sellaren.Core.Boards.Impact;

/// <summary>Where an Impact game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record ImpactAutoplayMap
{
    public required IReadOnlyList<ImpactRamCell> Credit { get; init; }
    public IReadOnlyList<ImpactRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
