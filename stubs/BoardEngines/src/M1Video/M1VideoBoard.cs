// Stand-in: the M1 video board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.M1Video;

/// <summary>An M1 video board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class M1VideoBoard : StandInReelBoard<M1VideoConfiguration>
{
    public M1VideoBoard(M1VideoConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 8_000_000,
            RamBytes = 131072,
            SwitchColumns = 9,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
    }

    /// <summary>The picture the video board last drew; black, since no program draws.</summary>
    public VideoFrame CurrentFrame() => _frame;

    private readonly VideoFrame _frame = VideoFrame.Black(512, 384, 0);

    /// <summary>The coin input a coin of <paramref name="pence"/> is signalled on, or null for a coin the board does not take.</summary>
    public static int? CoinInput(int pence) => pence switch { 10 => 24, 20 => 25, 50 => 26, 100 => 27, 200 => 28, _ => null };
}
