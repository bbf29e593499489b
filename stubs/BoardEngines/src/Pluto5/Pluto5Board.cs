// Stand-in: the Pluto 5 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Pluto5;

/// <summary>A Pluto 5 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Pluto5Board : StandInReelBoard<Pluto5Configuration>
{
    public Pluto5Board(Pluto5Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 16_000_000,
            RamBytes = 65536,
            SwitchColumns = 12,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
    }

    /// <summary>The hopper, where one is fitted.</summary>
    public Hopper? Hopper => Hoppers.Count > 0 ? Hoppers[0] : null;

    /// <summary>Closes coin lines <paramref name="lines"/> for <paramref name="cycles"/> cycles.</summary>
    public void PulseCoinLines(byte lines, long cycles) => Pulse(CoinColumn, lines, cycles);

    /// <summary>The switch column the coin lines are read on.</summary>
    public const int CoinColumn = 3;
}
