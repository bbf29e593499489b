// Stand-in: a link of boards (a club's stations on one cable) whose link protocol is part of the
// emulation this project does not rebuild. The link runs every unit side by side on one clock and
// shows the seated unit as the board; it passes nothing between them.
namespace Sellaren.Core.Boards;

/// <summary>Linked boards run together, the seated unit standing for the link.</summary>
public abstract class StandInLinkBoard<TBoard> : ICoinBoard where TBoard : class, ICoinBoard
{
    protected StandInLinkBoard(IReadOnlyList<TBoard> units, int seat)
    {
        ArgumentNullException.ThrowIfNull(units);
        if (units.Count == 0) throw new ArgumentException("A link needs at least one unit.", nameof(units));
        Units = units;
        Seat = units[Math.Clamp(seat, 0, units.Count - 1)];
    }

    /// <summary>Every unit on the link.</summary>
    public IReadOnlyList<TBoard> Units { get; }

    /// <summary>The unit the player sits at.</summary>
    public TBoard Seat { get; }

    public long ClockHz => Seat.ClockHz;
    public long Cycles => Seat.Cycles;
    public int SwitchColumns => Seat.SwitchColumns;
    public bool CoinLockout => Seat.CoinLockout;
    public long HopperCoinsPaid => Seat.HopperCoinsPaid;
    public ReadOnlySpan<byte> Nvram => Seat.Nvram;

    public int Step()
    {
        var cycles = Seat.Step();
        foreach (var unit in Units)
            if (!ReferenceEquals(unit, Seat)) unit.Run(cycles);
        return cycles;
    }

    public void Run(long cycles)
    {
        foreach (var unit in Units) unit.Run(cycles);
    }

    public void Reset()
    {
        foreach (var unit in Units) unit.Reset();
    }

    public CabinetSnapshot Snapshot() => Seat.Snapshot();
    public byte Switches(int column) => Seat.Switches(column);
    public void SetSwitches(int column, byte levels) => Seat.SetSwitches(column, levels);
    public bool InsertCoin(int pence) => Seat.InsertCoin(pence);
}
