namespace Sellaren.Core.Boards.Space;

/// <summary>Where a Space game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record SpaceAutoplayMap
{
    public required IReadOnlyList<SpaceRamCell> Credit { get; init; }
    public IReadOnlyList<SpaceRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> TubePence { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
