// Stand-in: the System 80 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Sys80;

/// <summary>A System 80 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Sys80Board : StandInReelBoard<Sys80Configuration>
{
    public Sys80Board(Sys80Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 3_000_000,
            RamBytes = 4096,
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
}
