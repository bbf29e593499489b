// Stand-in: the Pyramid board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.Pyramid;

/// <summary>A Pyramid board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class PyramidBoard : StandInReelBoard<PyramidConfiguration>
{
    public PyramidBoard(PyramidConfiguration configuration)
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
