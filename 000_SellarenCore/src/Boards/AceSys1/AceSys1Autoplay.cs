namespace Sellaren.Core.Boards.AceSys1;

/// <summary>Seats a player at the ACE System 1 board, playing by the game's autoplay map.</summary>
public static class AceSys1Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, AceSys1AutoplayMap map, ulong seed, bool countCredit = false)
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
            Credit = () => AceSys1RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => AceSys1RamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
