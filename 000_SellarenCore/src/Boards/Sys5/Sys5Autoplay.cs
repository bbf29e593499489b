namespace Sellaren.Core.Boards.Sys5;

/// <summary>Seats a player at the System 5 board, playing by the game's autoplay map.</summary>
public static class Sys5Autoplay
{
    /// <summary>Cycles between the player's steps: 10 ms of the 8 MHz board.</summary>
    public const long TickCycles = 80_000;

    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Sys5AutoplayMap map, ulong seed, bool countCredit = false)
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
            Credit = () => Sys5RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => Sys5RamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
