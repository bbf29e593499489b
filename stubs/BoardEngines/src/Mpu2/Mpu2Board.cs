// Stand-in: the MPU2 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mpu2;

/// <summary>An MPU2 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu2Board : StandInReelBoard<Mpu2Configuration>
{
    public Mpu2Board(Mpu2Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 128,
            SwitchColumns = 4,
            CoinColumnOffset = 2,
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
    public static (int Byte, byte Mask) InputSwitch(int input) => input is >= 0 and < 32 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);
}
