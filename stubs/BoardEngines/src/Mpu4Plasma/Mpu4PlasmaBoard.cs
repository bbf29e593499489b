// Stand-in: an MPU4 main board with its plasma card (see StandInMainBoard); the card's program is
// not rebuilt, so its picture stays black.
using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Core.Boards.Mpu4Plasma;

/// <summary>An MPU4 plasma cabinet: the MPU4 main board and the plasma display card.</summary>
public sealed class Mpu4PlasmaBoard(Mpu4Configuration main, Mpu4PlasmaConfiguration plasma) : StandInMainBoard<Mpu4Board>(new Mpu4Board(main))
{
    public Mpu4PlasmaConfiguration Plasma { get; } = plasma ?? throw new ArgumentNullException(nameof(plasma));

    /// <summary>The picture the card last drew: black, since no program draws.</summary>
    public VideoFrame CurrentFrame() => _frame;

    private readonly VideoFrame _frame = VideoFrame.Black(256, 64, 0);
}
