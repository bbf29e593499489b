namespace Sellaren.Core.Boards.Sys80;

/// <summary>Where a System 80 game keeps its credit, which inputs play it, its coins and its price of play.</summary>
public sealed record Sys80AutoplayMap
{
    public required IReadOnlyList<Sys80RamCell> Credit { get; init; }

    /// <summary>Where the game keeps its bank; none where it keeps no bank.</summary>
    public IReadOnlyList<Sys80RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];
    public required int PriceOfPlayPence { get; init; }
}
