namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>Seats a player at the Scorpion 4 board, playing by the game's autoplay map.</summary>
public static class Scorpion4Autoplay
{
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Scorpion4AutoplayMap map, ulong seed)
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
            Credit = () => (int)Scorpion4RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => (int)Scorpion4RamCell.Sum(map.Bank, board.Nvram) : null,
            // The stake the game holds, where it keeps one, prices the next game.
            PriceOfPlayPence = map.Stake is { } stake && stake.Read(board.Nvram) is > 0 and var pence ? (int)pence : map.PriceOfPlayPence,
        }, seed);
    }
}
