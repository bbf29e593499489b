// Stand-in: the ACE 100 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.Ace100;

/// <summary>An ACE 100 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Ace100Board : StandInReelBoard<Ace100Configuration>
{
    public Ace100Board(Ace100Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 256,
            SwitchColumns = 8,
            Reels = configuration.Wiring == Ace100Wiring.Five ? 3 : 4,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = null,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }
}
