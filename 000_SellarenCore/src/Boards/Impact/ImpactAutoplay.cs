namespace Sellaren.Core.Boards.Impact;

/// <summary>Seats a player at the Impact board, playing by the game's autoplay map.</summary>
public static class ImpactAutoplay
{
    /// <summary>Cycles between the player's steps: 10 ms of the 4 MHz board.</summary>
    public const long TickCycles = 40_000;

    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, ImpactAutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => ImpactRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => ImpactRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
