namespace Sellaren.Core.Boards.Space;

/// <summary>Seats a player at the Space board, playing by the game's autoplay map.</summary>
public static class SpaceAutoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, SpaceAutoplayMap map, ulong seed, bool countCredit = false)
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
            Credit = () => SpaceRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => SpaceRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
