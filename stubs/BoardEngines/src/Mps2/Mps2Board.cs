// Stand-in: the MPS2 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mps2;

/// <summary>An MPS2 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mps2Board : StandInReelBoard<Mps2Configuration>
{
    public Mps2Board(Mps2Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 3_000_000,
            RamBytes = 2048,
            SwitchColumns = 4,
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

    /// <summary>Coins tube <paramref name="tube"/> has paid; the tubes are the hoppers fitted.</summary>
    public long TubeCoins(int tube) => tube >= 0 && tube < Hoppers.Count ? Hoppers[tube].CoinsPaid : 0;

    /// <summary>Whether tube <paramref name="tube"/> is firing.</summary>
    public bool TubeFiring(int tube) => tube >= 0 && tube < Hoppers.Count && Hoppers[tube].MotorRunning;
}
