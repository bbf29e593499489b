namespace Sellaren.Core.Boards.Sys83;

/// <summary>Where a System 83 game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record Sys83AutoplayMap
{
    public required IReadOnlyList<AutoplayRamCell> Credit { get; init; }
    public IReadOnlyList<AutoplayRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Mask, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
