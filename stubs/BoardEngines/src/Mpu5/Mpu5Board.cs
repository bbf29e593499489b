// Stand-in: the MPU5 board's emulation (its 68340 CPU, ASIC and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.Hoppers;

namespace Sellaren.Core.Boards.Mpu5;

/// <summary>An MPU5 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Mpu5Board : StandInReelBoard<Mpu5Configuration>
{
    public Mpu5Board(Mpu5Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 16_000_000,
            RamBytes = configuration.RamBytes,
            SwitchColumns = 16,
            Reels = configuration.ReelSteps?.Count ?? 4,
            InitialRam = configuration.InitialRam,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
        })
    {
        // A board whose DUART channel B talks ccTalk carries the bus; the stock board has none.
        CcTalk = configuration.ChannelBDevice != 0 ? new CcTalkBus(new CcTalkBusConfiguration(), new Dictionary<int, int>()) : null;
    }

    /// <summary>The ccTalk bus on channel B, where the cabinet has one.</summary>
    public CcTalkBus? CcTalk { get; }

    public Hopper? Hopper => HopperById("hopper");
    public Hopper? SecondHopper => HopperById("hopper2");

    /// <summary>The Mux5 lamp and display boards.</summary>
    public Mpu5Mux5 Mux5 { get; } = new();

    /// <summary>Steps a turn of reel <paramref name="reel"/>; 96 for a reel the board lacks.</summary>
    public int ReelStepsPerTurn(int reel) => (uint)reel < Reels.Count ? Reels[reel].PositionsPerRevolution : 96;

    /// <summary>Each reel's position.</summary>
    public int[] ReelTravels() => [.. Reels.Select(r => r.Position)];
}

/// <summary>The MPU5's Mux5 boards: the alpha display they drive.</summary>
public sealed class Mpu5Mux5
{
    public Mpu5Alpha Alpha { get; } = new();
}

/// <summary>An alpha display and the message it shows.</summary>
public sealed class Mpu5Alpha
{
    public string Text { get; internal set; } = string.Empty;
}
