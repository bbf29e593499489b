// Stand-in: the Astra board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Astra;

/// <summary>An Astra board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class AstraBoard : StandInReelBoard<AstraConfiguration>
{
    public AstraBoard(AstraConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 16_777_216,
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
}
