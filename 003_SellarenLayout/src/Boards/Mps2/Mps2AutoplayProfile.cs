using Sellaren.Core.Boards.Mps2;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// How an autoplay drives one MPS2 game: the RAM cells holding its credit and bank, the inputs of its
/// start, collect, hold and other buttons, its coins and tubes, and its price of play.
/// </summary>
public sealed record Mps2AutoplayProfile
{
    /// <summary>The RAM addresses of the credit meter.</summary>
    public required IReadOnlyList<ushort> Credit { get; init; }

    /// <summary>The RAM addresses of the bank meter.</summary>
    public required IReadOnlyList<ushort> Bank { get; init; }

    /// <summary>The pence one credit unit is worth.</summary>
    public int CreditUnitPence { get; init; } = 1;

    /// <summary>The pence one bank unit is worth.</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>Whether the meter cells are words rather than single bytes.</summary>
    public bool WordCells { get; init; } = true;

    /// <summary>The input the start button drives.</summary>
    public required int Start { get; init; }

    /// <summary>The input the collect button drives; <c>null</c> when there is none.</summary>
    public int? Collect { get; init; }

    /// <summary>The inputs the hold buttons drive.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>The inputs of any other buttons.</summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>The coins the machine takes.</summary>
    public required IReadOnlyList<Mps2CoinProfile> Coins { get; init; }

    /// <summary>The coin tubes' value in pence.</summary>
    public IReadOnlyList<int>? TubePence { get; init; }

    /// <summary>The stake in pence per play.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The autoplay map the core drives the machine with.</summary>
    public Mps2AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(a => new Mps2RamCell(a, CreditUnitPence, WordCells)).ToArray(),
        Bank = Bank.Select(a => new Mps2RamCell(a, BankUnitPence, WordCells)).ToArray(),
        Start = Start,
        Collect = Collect ?? -1,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
        Coins = Coins.Select(c => (c.Input, c.Pence)).ToArray(),
        TubePence = (TubePence ?? Array.Empty<int>()).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}
