// Stand-in: the System 85 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Sys85;

/// <summary>A System 85 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Sys85Board : StandInReelBoard<Sys85Configuration>
{
    public Sys85Board(Sys85Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 2_000_000,
            RamBytes = 0x2000,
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

    /// <summary>The payout slides, in triac order.</summary>
    public IReadOnlyList<Hopper> Slides => Hoppers;

    /// <summary>The switch column and bit an input number closes; a negative column for an input the board lacks.</summary>
    public static (int Index, byte Bit) InputSwitch(int input) => input is >= 0 and < 40 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);
}
