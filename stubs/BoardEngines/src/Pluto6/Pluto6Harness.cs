// Stand-in: the harness around a running Pluto 6 machine - the boot gate read off its devices,
// the operator commissioning a fresh board is walked through, the wall configurator of a linked
// station, and the station count a master's program suggests - rests on what the program does and
// on tables mined from programs, both part of the emulation this project does not rebuild. The
// boot gate reads the stand-in machine's devices as they are; the drivers answer no prompt, since
// no program puts one up; no station count is mined.
using Sellaren.Core.Boards.Pluto6.Devices;

namespace Sellaren.Core.Boards.Pluto6;

/// <summary>Reads whether a board has come up far enough to play.</summary>
public static class CabinetBootGate
{
    /// <summary>Whether a reel is a real mechanism: it has stops and steps to drive.</summary>
    public static bool IsMechanism(PlutoReel reel) => reel.SymbolCount > 0 && reel.StepsPerSymbol > 0;

    /// <summary>The mechanisms the board drives.</summary>
    public static int DrivenReelCount(Pluto6Machine machine) => machine.Bus.Fpga.Reels.Count(IsMechanism);

    /// <summary>The mechanisms that have found home.</summary>
    public static int HomedReelCount(Pluto6Machine machine) => machine.Bus.Fpga.Reels.Count(reel => IsMechanism(reel) && reel.HomingComplete);

    /// <summary>Whether every mechanism has found home.</summary>
    public static bool ReelsHomed(Pluto6Machine machine) => HomedReelCount(machine) >= DrivenReelCount(machine);

    /// <summary>Whether a video card has been drawn to.</summary>
    public static bool VideoDrawing(Pluto6Machine machine) => machine.Bus.VideoCards.Any(card => card.Touched);
}

/// <summary>Walks a fresh board through its operator commissioning.</summary>
public sealed class CommissioningDriver
{
    /// <summary>Board time after which the driver stands down whatever the display says.</summary>
    private const long GiveUpMs = 120_000;

    private readonly List<string> _actions = [];
    private bool _sawRestart;

    /// <summary>What the driver did, in order.</summary>
    public IReadOnlyList<string> Actions => _actions;

    /// <summary>Looks at the board once a pass; <paramref name="restarted"/> is whether it has come back through its reset vector.</summary>
    public void Tick(Pluto6Machine machine, long boardMs, bool restarted)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (restarted && !_sawRestart)
        {
            _sawRestart = true;
            _actions.Add($"saw the board restart at {boardMs} ms");
        }
    }

    /// <summary>Whether the driver has nothing left to do: the display shows no prompt once the board has run its give-up time.</summary>
    public bool CanRetire(string? displayText, long boardMs) => boardMs >= GiveUpMs;
}

/// <summary>The wall configurator a linked station is set up by.</summary>
public sealed class WallConfiguratorSchedule
{
    /// <summary>The station configured.</summary>
    public Pluto6Machine? Machine { get; private set; }

    /// <summary>Takes the station on.</summary>
    public void Attach(Pluto6Machine machine) => Machine = machine ?? throw new ArgumentNullException(nameof(machine));

    /// <summary>Looks at the station once a pass; no program puts up a configuration to answer.</summary>
    public void Tick()
    {
    }
}

/// <summary>The station count a master's program suggests, and where it came from.</summary>
/// <param name="Derived">Whether the count was read off the program rather than assumed.</param>
public sealed record CommunitySeating(int Stations, string Authority, bool Derived)
{
    /// <summary>The count a master's program file suggests: three, the house pattern, as no count is mined.</summary>
    public static CommunitySeating ForProgramFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return new CommunitySeating(3, string.Empty, false);
    }
}
