// Stand-in: the Epoch board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
namespace Sellaren.Core.Boards.Epoch;

/// <summary>An Epoch board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class EpochBoard : StandInReelBoard<EpochConfiguration>
{
    public EpochBoard(EpochConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 12_000_000,
            RamBytes = 0x10000,
            SwitchColumns = 8,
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

    /// <summary>Signals coin code <paramref name="code"/> on the coin lines; false for a code past them.</summary>
    public bool InsertCoinCode(int code)
    {
        if (code is < 1 or > 255) return false;
        Pulse(CoinColumn, (byte)code, ClockHz / 20);
        return true;
    }

    /// <summary>The switch column the coin codes are read on.</summary>
    public const int CoinColumn = 3;
}
