// Stand-in: the Mach 2000 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mach2000;

/// <summary>An Mach 2000 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mach2000Board : StandInReelBoard<Mach2000Configuration>
{
    public Mach2000Board(Mach2000Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 8192,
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
    public static (int Bank, byte Mask) InputSwitch(int input) => input is >= 0 and < 40 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);
}
