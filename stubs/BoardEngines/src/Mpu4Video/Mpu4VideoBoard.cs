// Stand-in: an MPU4 main board with its video card (see StandInMainBoard); the card's 68000 and
// its program are not rebuilt, so its picture stays black.
using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>An MPU4 video cabinet: the MPU4 main board, the video card and, where fitted, the trackball.</summary>
public sealed class Mpu4VideoBoard : StandInMainBoard<Mpu4Board>
{
    public Mpu4VideoBoard(Mpu4Configuration main, Mpu4VideoConfiguration video, bool trackball)
        : base(new Mpu4Board(main))
    {
        ArgumentNullException.ThrowIfNull(video);
        Video = video;
        Trackball = trackball ? new Mpu4Trackball() : null;
        Audio = new BoardAudio(Main.ClockHz, main.SampleRate);
    }

    public Mpu4VideoConfiguration Video { get; }

    /// <summary>The trackball, where the game reads one.</summary>
    public Mpu4Trackball? Trackball { get; }

    /// <summary>The card's sound output.</summary>
    public BoardAudio Audio { get; }

    public IReadOnlyList<StandInReel> Reels => Main.Reels;

    /// <summary>The picture the card last drew: black, since no program draws.</summary>
    public VideoFrame CurrentFrame() => _frame;

    private readonly VideoFrame _frame = VideoFrame.Black(512, 288, 0);

    public override void Run(long cycles)
    {
        Main.Run(cycles);
        Audio.Advance(cycles);
    }
}

/// <summary>A trackball: the distance it has been rolled, and when.</summary>
public sealed class Mpu4Trackball
{
    public int X { get; private set; }
    public int Y { get; private set; }
    public long LastRolledAt { get; private set; }

    /// <summary>Rolls the ball by <paramref name="dx"/> and <paramref name="dy"/> at board cycle <paramref name="cycles"/>.</summary>
    public void Roll(long cycles, int dx, int dy)
    {
        X += dx;
        Y += dy;
        LastRolledAt = cycles;
    }
}
