// Stand-in: the System 5 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Sys5;

/// <summary>A System 5 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Sys5Board : StandInReelBoard<Sys5Configuration>
{
    public Sys5Board(Sys5Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 8_000_000,
            RamBytes = 16384,
            SwitchColumns = 8,
            CoinColumnOffset = 7,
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
