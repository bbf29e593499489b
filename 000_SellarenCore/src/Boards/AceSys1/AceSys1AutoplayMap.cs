namespace Sellaren.Core.Boards.AceSys1;

/// <summary>Where an ACE System 1 game keeps its money, which inputs play it, its coins and its price of play.</summary>
public sealed record AceSys1AutoplayMap
{
    public required IReadOnlyList<AceSys1RamCell> Credit { get; init; }
    public IReadOnlyList<AceSys1RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> TubePence { get; init; } = [];
    /// <summary>The coins the player can put in: the coin line mask and what the coin is worth.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
