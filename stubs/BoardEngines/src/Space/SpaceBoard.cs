// Stand-in: the Space board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Space;

/// <summary>A Space board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class SpaceBoard : StandInReelBoard<SpaceConfiguration>
{
    public SpaceBoard(SpaceConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 8 * 1024,
            SwitchColumns = 5,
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
}
