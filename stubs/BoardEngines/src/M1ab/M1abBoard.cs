// Stand-in: the M1A/B board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.M1ab;

/// <summary>An M1A/B board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class M1abBoard : StandInReelBoard<M1abConfiguration>
{
    public M1abBoard(M1abConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 2_000_000,
            RamBytes = 8 << 10,
            SwitchColumns = 8,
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
    public static (int Bank, byte Mask) InputSwitch(int input) => input is >= 0 and < 64 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);
}
