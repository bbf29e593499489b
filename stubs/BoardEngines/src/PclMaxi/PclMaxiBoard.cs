// Stand-in: the PCL Maxi board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.PclMaxi;

/// <summary>A PCL Maxi board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class PclMaxiBoard : StandInReelBoard<PclMaxiConfiguration>
{
    public PclMaxiBoard(PclMaxiConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 64,
            SwitchColumns = 7,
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

    /// <summary>The switch column and bit an input number closes; a negative column for an input the board lacks.</summary>
    public static (int Column, byte Mask) InputSwitch(int input) => input is >= 0 and < 56 ? (input / 8, (byte)(1 << (input % 8))) : (-1, (byte)0);

    /// <summary>Puts the NVRAM back from a saved image.</summary>
    public void LoadNvram(ReadOnlySpan<byte> image) => LoadRam(image);
}
