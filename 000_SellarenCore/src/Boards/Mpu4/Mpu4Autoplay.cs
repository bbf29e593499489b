namespace Sellaren.Core.Boards.Mpu4;

/// <summary>Seats a player at the MPU4 board, playing by the game's autoplay map.</summary>
public static class Mpu4Autoplay
{
    /// <summary>Cycles between the player's steps: 20 ms of the 1 MHz board.</summary>
    public const long TickCycles = 20_000;

    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Mpu4AutoplayMap map, ulong seed)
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
            Credit = () => Mpu4RamCell.Sum(map.Credit, board.Nvram),
            Bank = map.Bank.Count > 0 ? () => Mpu4RamCell.Sum(map.Bank, board.Nvram) : null,
            PaidOut = () => Mpu4RamCell.Sum(map.CashOut, board.Nvram),
            PriceOfPlayPence = map.PriceOfPlayPence,
        }, seed);
    }
}
