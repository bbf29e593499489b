namespace Sellaren.Core.Boards.Proconn;

/// <summary>Where a Proconn game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record ProconnAutoplayMap
{
    public required IReadOnlyList<ProconnRamCell> Credit { get; init; }
    public IReadOnlyList<ProconnRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Code, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
