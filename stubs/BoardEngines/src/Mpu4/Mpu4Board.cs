// Stand-in: the MPU4 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mpu4;

/// <summary>An MPU4 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu4Board : StandInReelBoard<Mpu4Configuration>
{
    public Mpu4Board(Mpu4Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 2048,
            SwitchColumns = 8,
            CoinColumnOffset = 3,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = null,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The hopper, where one is fitted.</summary>
    public Hopper? Hopper => Hoppers.Count > 0 ? Hoppers[0] : null;
}
