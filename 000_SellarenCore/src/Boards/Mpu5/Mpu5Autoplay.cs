namespace Sellaren.Core.Boards.Mpu5;

/// <summary>Seats a player at the MPU5 board, playing by the game's autoplay map.</summary>
public static class Mpu5Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Mpu5AutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            Collect = map.Collect ?? -1,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => Mpu5RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => Mpu5RamCell.Sum(map.Bank, board.Nvram) : null,
            PaidOut = () => board.HopperCoinsPaid * Math.Max(map.HopperCoinPence, 0),
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
