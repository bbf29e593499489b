// Stand-in: the MPU1 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
namespace Sellaren.Core.Boards.Mpu1;

/// <summary>An MPU1 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu1Board : StandInReelBoard<Mpu1Configuration>
{
    public Mpu1Board(Mpu1Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 128,
            SwitchColumns = 4,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = [configuration.Switches],
            Fitment = Mpu1Fitment(),
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The coin slots, as the cabinet counts coins off them.</summary>
    public IReadOnlyList<ICoinAcceptor> CoinSlots => CoinMech is { } mech ? [mech] : [];

    public Hopper CashSlide => Hoppers[0];
    public Hopper TokenSlide => Hoppers[1];

    // The cash and token slides and the coin slots every MPU1 cabinet carries.
    private static BoardFitment Mpu1Fitment()
    {
        var timing = new DeviceTiming(1_000_000, 1_000);
        return new BoardFitment([
            BoardDevices.Hopper("cashSlide", 10, timing, DeviceConnection.Of("slide", ("motor", "cash"))),
            BoardDevices.Hopper("tokenSlide", 20, timing, DeviceConnection.Of("slide", ("motor", "token"))),
            BoardDevices.CoinMech("coins", [(BoardDevices.Input(8), 5), (BoardDevices.Input(9), 10), (BoardDevices.Input(11), 50)], timing, DeviceConnection.Of("coinLines")),
        ]);
    }
}
