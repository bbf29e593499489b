namespace Sellaren.Core.Boards.Astra;

/// <summary>Seats a player at the Astra board, playing by the game's autoplay map.</summary>
public static class AstraAutoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, AstraAutoplayMap map, ulong seed, bool countCredit = false)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            Collect = map.Collect,
            OtherButtons = map.OtherButtons,
            Coins = BoardAutoplay.Coins(board, map.CoinsPence),
            Credit = () => (int)AstraRamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => (int)AstraRamCell.Sum(map.Bank, board.Nvram) : null,
            PriceOfPlayPence = map.PriceOfPlayPence,
            CountCredit = countCredit,
        }, seed);
    }
}
