namespace Sellaren.Core.Boards.Pluto5;

/// <summary>Where a Pluto 5 game keeps its money, its plays and its wins, which inputs play it, its coins and its price of play.</summary>
public sealed record Pluto5AutoplayMap
{
    /// <summary>The cells of the money the player has on the machine.</summary>
    public required IReadOnlyList<Pluto5RamCell> Money { get; init; }

    /// <summary>The cells of the money staked on the game in play.</summary>
    public IReadOnlyList<Pluto5RamCell> Play { get; init; } = [];

    /// <summary>The cells of the money won, waiting to be collected or transferred.</summary>
    public IReadOnlyList<Pluto5RamCell> Win { get; init; } = [];

    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int Collect { get; init; } = -1;
    /// <summary>The button that moves a win onto the money, or -1.</summary>
    public int Transfer { get; init; }

    public int HopperCoinPence { get; init; }
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];
    public required int PriceOfPlayPence { get; init; }
}
