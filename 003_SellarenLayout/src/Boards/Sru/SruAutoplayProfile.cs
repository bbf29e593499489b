using Sellaren.Core.Boards.Sru;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>
/// The RAM cells and inputs an SRU game's autoplay works with: where its credit is kept, its buttons,
/// its coin inputs and its payouts, turned into the board's autoplay map.
/// </summary>
public sealed record SruAutoplayProfile
{
    /// <summary>
    /// Every credit address becomes a cell with the same unit and width. A 2p unit with a value of
    /// 5 reads as 10p.
    /// </summary>
    public required IReadOnlyList<ushort> Credit { get; init; }
    /// <summary>
    /// With the default of 1, a cell counts pence directly.
    /// </summary>
    public int CreditUnitPence { get; init; } = 1;
    public bool WordCells { get; init; }
    public required int Start { get; init; }
    /// <summary>The collect button, if the game has one; without it the map carries <c>-1</c>.</summary>
    public int? Collect { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public required IReadOnlyList<SruCoinProfile> Coins { get; init; }
    public int CashPayoutPence { get; init; } = 10;
    public int TokenPayoutPence { get; init; } = 10;
    /// <summary>The price of one play, in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>
    /// The lists are copied into the map. A null Other becomes empty, and a null Collect becomes
    /// -1.
    /// </summary>
    public SruAutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new SruRamCell(a, CreditUnitPence, WordCells))],
        Start = Start,
        Collect = Collect ?? -1,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Coins = [.. Coins.Select(c => (c.Input, c.Pence))],
        CashPayoutPence = CashPayoutPence,
        TokenPayoutPence = TokenPayoutPence,
        PriceOfPlayPence = PriceOfPlay,
    };
}

public sealed record SruCoinProfile(int Input, int Pence);
