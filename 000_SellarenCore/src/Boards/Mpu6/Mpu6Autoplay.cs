namespace Sellaren.Core.Boards.Mpu6;

/// <summary>
/// A player at an MPU6: the board player, putting its coins in through the coin mech on ccTalk
/// bus 1 by their codes and reading the money off chip-select 1 memory.
/// </summary>
public sealed class Mpu6Autoplay : IAutoplay, IAutoplayAccount
{
    /// <summary>The ccTalk bus the coin mech is on.</summary>
    public const int CoinBus = 1;

    private readonly BoardAutoplaySeat<BoardAutoplayer> _seat;

    public Mpu6Autoplay(IMpu6Board board, Mpu6AutoplayMap map, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        _seat = BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = map.Start,
            Holds = map.Holds,
            Collect = map.Collect ?? -1,
            OtherButtons = map.OtherButtons,
            Coins = [.. map.Coins.Select(c => ((Func<bool>)(() => board.CcTalkBuses.Count > CoinBus
                && board.CcTalkBuses[CoinBus]?.CoinMech?.InsertCoin(c.Code, board.Cycles) == true), c.Pence))],
            Credit = () => Mpu6RamCell.Sum(map.Credit, board),
            Bank = map.Bank.Count > 0 ? () => Mpu6RamCell.Sum(map.Bank, board) : null,
            PaidOut = () => 0,
            PriceOfPlayPence = map.PriceOfPlayPence,
        }, seed);
    }

    public bool IsEngaged => _seat.IsEngaged;
    public int GamesPlayed => _seat.GamesPlayed;
    public int? StopAfterGames { get => _seat.StopAfterGames; set => _seat.StopAfterGames = value; }
    public string Status => _seat.Status;
    public AutoplayLedger Ledger => _seat.Player.Ledger;
    public bool BooksKnown => _seat.Player.BooksKnown;
    public bool CountsWhenLetGo => _seat.Player.CountsWhenLetGo;
    public void Engage() => _seat.Engage();
    public void Disengage() => _seat.Disengage();
    public void Tick() => _seat.Tick();
}

/// <summary>A one-wire device an MPU6's FPGA reads, such as the hopper top-up key.</summary>
public interface IMpu6OneWireDevice
{
    /// <summary>The device's 64-bit identity.</summary>
    ulong Identity { get; }
}
