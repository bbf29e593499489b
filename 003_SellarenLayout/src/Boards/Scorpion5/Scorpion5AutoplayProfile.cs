using Sellaren.Core.Boards.Scorpion5;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>The RAM cells and inputs a Scorpion 5 autoplay routine uses, as held in a board profile.</summary>
public sealed record Scorpion5AutoplayProfile
{
    /// <summary>The RAM cells that hold the credit.</summary>
    public required IReadOnlyList<Scorpion5RamCellProfile> Credit { get; init; }
    /// <summary>The RAM cells that hold the bank.</summary>
    public required IReadOnlyList<Scorpion5RamCellProfile> Bank { get; init; }
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    /// <summary>
    /// Optional; a missing list becomes an empty OtherButtons array in the map.
    /// </summary>
    public IReadOnlyList<int>? Other { get; init; }
    /// <summary>
    /// Null leaves the map without a collect button.
    /// </summary>
    public int? Collect { get; init; }
    /// <summary>The coins the chassis accepts, each with the code it registers and its value in pence.</summary>
    public required IReadOnlyList<Scorpion5CoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }

    /// <summary>The autoplay map for the Scorpion 5 engine, with the given hopper coin value.</summary>
    public Scorpion5AutoplayMap ToMap(int hopperCoinPence) => new()
    {
        Credit = Credit.Select(c => c.ToCell()).ToArray(),
        Bank = Bank.Select(c => c.ToCell()).ToArray(),
        Start = Start,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Collect = Collect,
        Coins = Coins.Select(c => ((byte)c.Code, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
        HopperCoinPence = hopperCoinPence,
    };
}
