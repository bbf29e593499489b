namespace Sellaren.Core.Boards.Sys80;

/// <summary>Seats a player at the System 80 board, playing by the game's autoplay map.</summary>
public static class Sys80Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Sys80AutoplayMap map, ulong seed)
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
            Credit = () => Sys80RamCell.Sum(map.Credit, board.Nvram),
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = false,
        }, seed);
    }
}
