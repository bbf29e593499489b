namespace Sellaren.Core.Boards.Pluto5;

/// <summary>Seats a player at the Pluto 5 board, playing by the game's autoplay map.</summary>
public static class Pluto5Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Pluto5AutoplayMap map, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            Collect = map.Collect >= 0 ? map.Collect : map.Transfer,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => Pluto5RamCell.Sum(map.Money, board.Nvram),
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = false,
            Bank = map.Win.Count > 0 ? () => Pluto5RamCell.Sum(map.Win, board.Nvram) : null,
        }, seed);
    }
}
