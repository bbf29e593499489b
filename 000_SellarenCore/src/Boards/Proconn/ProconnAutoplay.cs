namespace Sellaren.Core.Boards.Proconn;

/// <summary>Seats a player at the Proconn board, playing by the game's autoplay map.</summary>
public static class ProconnAutoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, ProconnAutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => ProconnRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => ProconnRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
