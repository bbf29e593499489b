namespace Sellaren.Core.Boards.Splus;

/// <summary>Seats a player at the S+ board: it bets a coin and spins, keeping a coin's worth on the credit.</summary>
public static class SplusAutoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, SplusAutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Spin,
            OtherButtons = [map.BetOne],
            Collect = map.CashOut,
            Coins = BoardAutoplay.Coins(board, [map.CoinPence]),
            Credit = () => SplusRamCell.Sum(map.Credit, board.Nvram),
            PriceOfPlayPence = map.CoinPence,
            CountCredit = countCredit,
        }, seed);
    }
}
