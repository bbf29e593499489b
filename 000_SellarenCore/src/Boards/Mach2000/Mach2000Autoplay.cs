namespace Sellaren.Core.Boards.Mach2000;

/// <summary>Seats a player at the Mach 2000 board, playing by the game's autoplay map.</summary>
public static class Mach2000Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Mach2000AutoplayMap map, ulong seed, bool countCredit = false)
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
            Credit = () => Mach2000RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => Mach2000RamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
