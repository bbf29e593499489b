// Stand-in: the ACE System 1 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.AceSys1;

/// <summary>An ACE System 1 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class AceSys1Board : StandInReelBoard<AceSys1Configuration>
{
    public AceSys1Board(AceSys1Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 2_500_000,
            RamBytes = 2048,
            SwitchColumns = 7,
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

    /// <summary>The payout tubes, in tube order.</summary>
    public IReadOnlyList<Hopper> Tubes => Hoppers;

    /// <summary>Starts the board again after its RAM has been cleared.</summary>
    public void RestartAfterClearedRam() => Reset();
}
