// Stand-in: the Mach 2000 Revolution board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Mach2000;

/// <summary>An Mach 2000 Revolution board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mach2000RevolutionBoard : StandInReelBoard<Mach2000RevolutionConfiguration>
{
    public Mach2000RevolutionBoard(Mach2000RevolutionConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 4_000_000,
            RamBytes = 2368,
            SwitchColumns = 5,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = new([Binding.Mach2000Fitment.CoinMech(configuration.Coins, Binding.Mach2000Fitment.Timing.ClockHz / 20)]),
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The payout slides, in triac order.</summary>
    public IReadOnlyList<Hopper> Slides => Hoppers;
}
