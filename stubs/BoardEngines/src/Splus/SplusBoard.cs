// Stand-in: the S+ board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Splus;

/// <summary>An S+ board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class SplusBoard : StandInReelBoard<SplusConfiguration>
{
    public SplusBoard(SplusConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 10_000_000,
            RamBytes = 8192,
            SwitchColumns = 4,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The hopper, where one is fitted.</summary>
    public Hopper? Hopper => Hoppers.Count > 0 ? Hoppers[0] : null;
}
