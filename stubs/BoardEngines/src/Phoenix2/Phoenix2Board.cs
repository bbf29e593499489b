// Stand-in: the Phoenix 2 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.Phoenix2;

/// <summary>A Phoenix 2 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Phoenix2Board : StandInReelBoard<Phoenix2Configuration>
{
    public Phoenix2Board(Phoenix2Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 8192,
            SwitchColumns = 8,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }
}
