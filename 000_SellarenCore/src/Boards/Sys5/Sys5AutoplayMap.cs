namespace Sellaren.Core.Boards.Sys5;

/// <summary>Where a System 5 game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record Sys5AutoplayMap
{
    public required IReadOnlyList<Sys5RamCell> Credit { get; init; }
    public IReadOnlyList<Sys5RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];

    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> TriacPence { get; init; } = [];
    public required int PriceOfPlayPence { get; init; }
}
