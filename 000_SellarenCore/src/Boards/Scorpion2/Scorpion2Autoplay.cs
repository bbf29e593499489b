namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>Seats a player at the Scorpion 2 board, playing by the game's autoplay map.</summary>
public static class Scorpion2Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Scorpion2AutoplayMap map, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start.Input,
            Holds = [.. map.Holds.Select(h => h.Input)],
            Collect = map.Collect?.Input ?? -1,
            OtherButtons = [.. map.OtherButtons.Select(b => b.Input)],
            Coins = BoardAutoplay.Coins(board, map.CoinsPence),
            Credit = () => Scorpion2RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => Scorpion2RamCell.Sum(map.Bank, board.Nvram) : null,
            // A game that keeps its price in RAM is priced by what it holds there.
            PriceOfPlayPence = map.PriceAddress >= 0 && map.PriceAddress < board.Nvram.Length && board.Nvram[map.PriceAddress] > 0
                ? board.Nvram[map.PriceAddress] : map.PriceOfPlayPence,
        }, seed);
    }
}
