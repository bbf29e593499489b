namespace Sellaren.Core.Boards;

/// <summary>
/// One emulated machine board as a cabinet drives it: a clock and its cycle count, the switch
/// matrix the cabinet closes, the NVRAM a battery keeps, and snapshots of what the board shows.
/// </summary>
/// <remarks>
/// Input <c>n</c> of a board is bit <c>n % 8</c> of switch column <c>n / 8</c>; a set bit is a
/// closed switch.
/// </remarks>
public interface IBoard
{
    /// <summary>The board's CPU clock, in cycles a second.</summary>
    long ClockHz { get; }

    /// <summary>Cycles run since power-on.</summary>
    long Cycles { get; }

    /// <summary>How many eight-switch columns the board reads.</summary>
    int SwitchColumns { get; }

    /// <summary>Whether the board holds its coin mech locked out, refusing coins.</summary>
    bool CoinLockout { get; }

    /// <summary>Coins the board's hoppers have paid out since power-on.</summary>
    long HopperCoinsPaid { get; }

    /// <summary>The battery-backed memory a battery saves and restores.</summary>
    ReadOnlySpan<byte> Nvram { get; }

    /// <summary>Runs one instruction; returns the cycles it took.</summary>
    int Step();

    /// <summary>Runs for at least <paramref name="cycles"/> cycles.</summary>
    void Run(long cycles);

    /// <summary>Resets the board as its reset line would, keeping NVRAM.</summary>
    void Reset();

    /// <summary>What the board shows now: lamps, segments, alpha text and reel positions.</summary>
    CabinetSnapshot Snapshot();

    /// <summary>The closed switches of one column.</summary>
    byte Switches(int column);

    /// <summary>Sets which switches of one column are closed.</summary>
    void SetSwitches(int column, byte levels);
}
