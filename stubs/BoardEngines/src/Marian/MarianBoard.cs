// Stand-in: the Marian board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
namespace Sellaren.Core.Boards.Marian;

/// <summary>An Marian board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class MarianBoard : StandInReelBoard<MarianConfiguration>
{
    public MarianBoard(MarianConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 1024,
            SwitchColumns = 5,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = MarianFitment(configuration),
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>What each coin is worth and its input.</summary>
    public static IReadOnlyList<(int Pence, int Input)> Coins { get; } = [(10, 24), (20, 25), (50, 26), (100, 27)];

    /// <summary>The coin slots, as the cabinet counts coins off them.</summary>
    public ICoinAcceptor? CoinSlots => CoinMech;

    public Hopper TokenTube => Hoppers[0];
    public Hopper Tube10p => Hoppers[1];
    public Hopper Tube20p => Hoppers[2];

    // The coin slots and the three payout tubes every Marian cabinet carries.
    private static BoardFitment MarianFitment(MarianConfiguration configuration)
    {
        var timing = new DeviceTiming(1_000_000, 1_000);
        return new BoardFitment([
            BoardDevices.Hopper("tokenTube", configuration.TokenPence, timing, DeviceConnection.Of("tube", ("motor", "token"))),
            BoardDevices.Hopper("tube10p", 10, timing, DeviceConnection.Of("tube", ("motor", "10p"))),
            BoardDevices.Hopper("tube20p", 20, timing, DeviceConnection.Of("tube", ("motor", "20p"))),
            BoardDevices.CoinMech("coins", Coins.Select(c => (BoardDevices.Input(c.Input), c.Pence)), timing, DeviceConnection.Of("coinLines")),
        ]);
    }
}
