// Stand-in: a board built of a main board and a card beside it (a video or plasma card) whose
// emulation this project does not rebuild. The main board keeps its state and runs no program; the
// card's picture stays black.
namespace Sellaren.Core.Boards;

/// <summary>A main board with a card beside it: the main board stands for the whole.</summary>
public abstract class StandInMainBoard<TMain>(TMain main) : ICoinBoard where TMain : class, ICoinBoard
{
    /// <summary>The main board.</summary>
    public TMain Main { get; } = main ?? throw new ArgumentNullException(nameof(main));

    public long ClockHz => Main.ClockHz;
    public long Cycles => Main.Cycles;
    public int SwitchColumns => Main.SwitchColumns;
    public bool CoinLockout => Main.CoinLockout;
    public long HopperCoinsPaid => Main.HopperCoinsPaid;
    public ReadOnlySpan<byte> Nvram => Main.Nvram;
    public virtual int Step() => Main.Step();
    public virtual void Run(long cycles) => Main.Run(cycles);
    public virtual void Reset() => Main.Reset();
    public CabinetSnapshot Snapshot() => Main.Snapshot();
    public byte Switches(int column) => Main.Switches(column);
    public void SetSwitches(int column, byte levels) => Main.SetSwitches(column, levels);
    public bool InsertCoin(int pence) => Main.InsertCoin(pence);
}
