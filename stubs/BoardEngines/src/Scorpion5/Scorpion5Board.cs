// Stand-in: the Scorpion 5 board's emulation (its ColdFire CPU, chips and program) is an engine this
// project does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
// Its money devices are the real ccTalk devices of Sellaren.Core on the board's bus.
using Sellaren.Core.Chips;
using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Core.Boards.Scorpion5;

/// <summary>A Scorpion 5 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Scorpion5Board : StandInReelBoard<Scorpion5Configuration>
{
    /// <summary>What each ccTalk coin code is worth: code 1 is 100p, 2 50p, 3 20p, 4 10p, 6 200p and 7 5p.</summary>
    public static IReadOnlyDictionary<int, int> PenceByCode { get; } =
        new Dictionary<int, int> { [1] = 100, [2] = 50, [3] = 20, [4] = 10, [6] = 200, [7] = 5 };

    public Scorpion5Board(Scorpion5Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 40_000_000,
            RamBytes = 65536,
            SwitchColumns = 16,
            Reels = configuration.Reels,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
        CcTalk = new CcTalkBus(configuration.CcTalk ?? new CcTalkBusConfiguration(), PenceByCode);
        if (configuration.InitialE2Rom is { } e2)
            e2.AsSpan(0, Math.Min(e2.Length, Clock.Eeprom.Length)).CopyTo(Clock.Eeprom);
    }

    /// <summary>The board's ccTalk bus: coin mech, hoppers and note validator.</summary>
    public CcTalkBus CcTalk { get; }

    /// <summary>The real-time clock, whose EEPROM the battery keeps.</summary>
    public X1227 Clock { get; } = new();

    /// <summary>Puts a coin in through the ccTalk coin mech, by the code its value has.</summary>
    public override bool InsertCoin(int pence)
    {
        foreach (var (code, value) in PenceByCode)
            if (value == pence) return CcTalk.CoinMech?.InsertCoin(code, Cycles) ?? false;
        return false;
    }
}
