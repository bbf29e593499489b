using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Splus;

namespace Sellaren.Layout.Boards.Splus;

/// Where an S+ program keeps what autoplay needs: its credit cells, the inputs it presses and the
/// meters it reads, turned into the board's autoplay map.
public sealed record SplusAutoplayProfile
{
    public required IReadOnlyList<ushort> Credit { get; init; }
    public bool Internal { get; init; }
    public int CellBytes { get; init; } = 2;
    public bool Bcd { get; init; }
    public int CreditUnitPence { get; init; } = 1;
    public required int Spin { get; init; }
    public required int BetOne { get; init; }
    public int? MaxBet { get; init; }
    public int? CashOut { get; init; }
    public required int CoinPence { get; init; }
    public int MaxCoinsBet { get; init; } = 1;
    public int GamesMeter { get; init; } = 3;
    public int CoinsAcceptedMeter { get; init; } = 5;
    public int CoinsPlayedMeter { get; init; } = 7;

    /// <summary>
    /// Every credit address becomes a cell with the same unit, width, BCD and internal settings. An
    /// absent MaxBet or CashOut becomes -1.
    /// </summary>
    public SplusAutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(a => new SplusRamCell(a, CreditUnitPence, CellBytes, Bcd, Internal))
            .ToArray(),
        Spin = Spin, BetOne = BetOne, MaxBet = MaxBet ?? -1, CashOut = CashOut ?? -1,
        CoinPence = CoinPence, MaxCoinsBet = MaxCoinsBet,
        GamesMeter = GamesMeter, CoinsAcceptedMeter = CoinsAcceptedMeter,
        CoinsPlayedMeter = CoinsPlayedMeter,
    };
}
