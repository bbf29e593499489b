// Stand-in: the Proconn board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Proconn;

/// <summary>A Proconn board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class ProconnBoard : StandInReelBoard<ProconnConfiguration>
{
    public ProconnBoard(ProconnConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 2048,
            SwitchColumns = 8,
            CoinColumnOffset = 6,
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

    /// <summary>The hopper, where one is fitted.</summary>
    public Hopper? Hopper => Hoppers.Count > 0 ? Hoppers[0] : null;

    /// <summary>The switch column and bit an input number closes; a negative column for an input the board lacks.</summary>
    public static (int Unit, byte Bit) InputSwitch(int input) => input is >= 0 and < 64 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);
}
