// Stand-in: the MPU3 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mpu3;

/// <summary>An MPU3 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu3Board : StandInReelBoard<Mpu3Configuration>
{
    public Mpu3Board(Mpu3Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 2048,
            SwitchColumns = 6,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = 48_000,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The payout slides, in triac order.</summary>
    public IReadOnlyList<Hopper> Slides => Hoppers;

    /// <summary>The switch column and bit an input number closes; a negative column for an input the board lacks.</summary>
    public static (int Input, byte Mask) InputSwitch(int input) => input is >= 0 and < 48 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);

    /// <summary>The coin inputs of a game that names none.</summary>
    public static IReadOnlyList<int> DefaultCoinInputs { get; } = [24, 25, 26, 27];
}
