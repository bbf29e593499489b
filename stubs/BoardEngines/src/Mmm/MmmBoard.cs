// Stand-in: the MMM board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.Mmm;

/// <summary>An MMM board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class MmmBoard : StandInReelBoard<MmmConfiguration>
{
    public MmmBoard(MmmConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 256,
            SwitchColumns = 8,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
    }
}
