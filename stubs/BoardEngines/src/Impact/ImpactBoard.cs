// Stand-in: the Impact board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Impact;

/// <summary>An Impact board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class ImpactBoard : StandInReelBoard<ImpactConfiguration>
{
    public ImpactBoard(ImpactConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 16 << 10,
            SwitchColumns = 10,
            CoinColumnOffset = 9,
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
