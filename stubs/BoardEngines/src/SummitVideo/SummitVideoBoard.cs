// Stand-in: the Summit video board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.SummitVideo;

/// <summary>A Summit video board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class SummitVideoBoard : StandInReelBoard<SummitVideoConfiguration>
{
    public SummitVideoBoard(SummitVideoConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 512,
            SwitchColumns = 4,
            Reels = 0,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The picture the video board last drew; black, since no program draws.</summary>
    public VideoFrame CurrentFrame() => _frame;

    private readonly VideoFrame _frame = VideoFrame.Black(256, 256, 0);

    /// <summary>Closes input <paramref name="input"/> for <paramref name="cycles"/> cycles.</summary>
    public void PulseSwitch(int input, long cycles) => PulseInput(input, cycles);
}
