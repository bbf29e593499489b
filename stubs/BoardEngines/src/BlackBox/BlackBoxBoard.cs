// Stand-in: the BLACKBOX board's emulation (its CPU and program) is an engine this project does not
// rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;

namespace Sellaren.Core.Boards.BlackBox;

/// <summary>A BLACKBOX board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class BlackBoxBoard : StandInReelBoard<BlackBoxConfiguration>
{
    /// <summary>Device times count in milliseconds of the board's 1 MHz clock.</summary>
    private static readonly DeviceTiming Timing = new(1_000_000, 1_000);

    public BlackBoxBoard(BlackBoxConfiguration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 1_000_000,
            RamBytes = 192,
            SwitchColumns = 6,
            Reels = configuration.Reels,
            StepsPerTurn = configuration.ReelSteps,
            InitialRam = configuration.NvramFitted ? configuration.InitialRam : null,
            Switches = configuration.Switches,
            Fitment = Fitment(configuration),
            SampleRate = configuration.SampleRate,
        })
    {
        Slides = [.. configuration.Payouts.Select((p, i) => (p.Triac, Hoppers[i]))];
        Reels = [.. base.Reels.Select(r => new BlackBoxReel(r))];
    }

    /// <summary>Steps a turn of each reel.</summary>
    public int ReelSteps => Configuration.ReelSteps;

    /// <summary>The coins the board takes and the inputs they arrive on.</summary>
    public IReadOnlyList<(int Pence, int Input)> Coins => Configuration.Coins;

    /// <summary>The coin slots, as the cabinet counts coins off them.</summary>
    public ICoinAcceptor? CoinSlots => CoinMech;

    /// <summary>The payout slides: each one's triac and the hopper it drives.</summary>
    public IReadOnlyList<(int Triac, Hopper Hopper)> Slides { get; }

    /// <summary>The reels, with their travel in stops.</summary>
    public new IReadOnlyList<BlackBoxReel> Reels { get; }

    /// <summary>Puts the battery RAM back from a saved image.</summary>
    public void LoadBattery(ReadOnlySpan<byte> image) => LoadRam(image);

    // The coin slots and the payout slides the configuration names.
    private static BoardFitment Fitment(BlackBoxConfiguration configuration) => new([
        .. configuration.Payouts.Select(p => BoardDevices.Hopper($"slide{p.Triac}", p.Pence, Timing, DeviceConnection.Of("slide", ("motor", $"triac{p.Triac}")))),
        BoardDevices.CoinMech("coins", configuration.Coins.Select(c => (BoardDevices.Input(c.Input), c.Pence)), Timing, DeviceConnection.Of("coinLines")),
    ]);
}

/// <summary>A BLACKBOX reel: its travel, in stops of its strip.</summary>
public sealed class BlackBoxReel(StandInReel reel)
{
    /// <summary>The stops on the reel's strip.</summary>
    public int Stops { get; } = 20;

    /// <summary>How far round the reel is, in stops.</summary>
    public double Travel => reel.Position * (double)Stops / reel.PositionsPerRevolution;
}
