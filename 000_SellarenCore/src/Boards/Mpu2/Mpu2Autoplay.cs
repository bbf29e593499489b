namespace Sellaren.Core.Boards.Mpu2;

/// <summary>Seats a player at the MPU2 board, playing by the game's autoplay map.</summary>
public static class Mpu2Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Mpu2AutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            Collect = map.Collect,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => AutoplayRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => AutoplayRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
