// Stand-in: the ACE video board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.AceVideo;

/// <summary>An ACE video board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class AceVideoBoard : StandInReelBoard<AceVideoConfiguration>
{
    public AceVideoBoard(AceVideoConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 256,
            SwitchColumns = 8,
            Reels = 0,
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

    /// <summary>The picture the video board last drew; black, since no program draws.</summary>
    public VideoFrame CurrentFrame() => _frame;

    private readonly VideoFrame _frame = VideoFrame.Black(256, 224, 0);
}
