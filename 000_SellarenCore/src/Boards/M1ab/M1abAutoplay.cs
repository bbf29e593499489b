namespace Sellaren.Core.Boards.M1ab;

/// <summary>Seats a player at the M1A/B board, playing by the game's autoplay map.</summary>
public static class M1abAutoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, M1abAutoplayMap map, ulong seed, bool countCredit = false)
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
            Credit = () => M1abRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => M1abRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
