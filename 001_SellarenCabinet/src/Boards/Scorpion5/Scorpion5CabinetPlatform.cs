/*
 * Adapts the Scorpion-5 board to the cabinet. Boot builds the board from its set, accepting a
 * saved battery image only at 65536 bytes, and Wire passes WireBoard's wiring through
 * CabinetMoney.Apply. WireBoard maps panel controls, coin and note insertion, reel strips, money
 * readings, autoplay, audio, LEDs and hoppers onto lambdas that read the live board when the
 * cabinet calls them. The battery it builds is layered: the 64 KB RAM battery, wrapped for CC-Talk
 * device memory, wrapped again for the X1227 clock's EEPROM.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion5;
using Sellaren.Core.Chips;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Scorpion5;

/// <summary>The Scorpion-5 board's cabinet platform: the cabinet RAM seen from 0x1000000, a CC-Talk coin
/// mech, note validator and two hoppers, and a battery that also keeps the X1227 clock's EEPROM.</summary>
public sealed class Scorpion5CabinetPlatform : ICabinetPlatform
{
    /// <summary>
    /// Reported through MoneyRamBase.
    /// </summary>
    public const long RamBaseAddress = 0x1000000;

    /// <summary>
    /// Built once at type initialisation from the service buttons flagged Latched and shared by
    /// every wiring this class returns.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched = Scorpion5Panel.ServiceButtons
        .Where(b => b.Latched).Select(b => b.Input).ToFrozenSet();

    public string Board => "scorpion5";

    public IReadOnlySet<string> Views => AllViews;

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var scorpion = (Scorpion5BoardSet)set;
        string? remark = null;
        // An image of any other length is dropped whole rather than partly applied; the board is
        // then created with a null battery and the remark explains why.
        if (battery is not null && battery.Length != 65536)
        {
            remark = $"The saved battery is {battery.Length} bytes, not the board's {65536}; starting from the set's own.";
            battery = null;
        }

        // Restored is true if the saved image survived or the set has its own. Example: a
        // 1000-byte image with no set battery gives Restored false.
        return new CabinetBoot(scorpion.CreateScorpion5Board(audio: true, battery, sampleRate),
            Restored: battery is not null || scorpion.Battery is not null, remark);
    }

    /// <summary>
    /// The casts throw InvalidCastException if the set or board is of another platform's type.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board)
        => CabinetMoney.Apply(WireBoard((Scorpion5BoardSet)set, (Scorpion5Board)board), this, set, board);

    public long MoneyRamBase => RamBaseAddress;

    /// <summary>The platform's wiring, on its own so the cabinet's tests can aim probes at it directly.</summary>
    public static CabinetWiring WireBoard(Scorpion5BoardSet set, Scorpion5Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The set's battery goes through as setRam, so it becomes the RAM battery's SetImage.
        return WireBoard(set.Name, set.Profile, board, set.Battery);
    }

    public static CabinetWiring WireBoard(string name, Scorpion5Profile profile, Scorpion5Board board,
        byte[]? setRam = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(board);
        // Null when the profile has no autoplay, which leaves Money and CreateAutoplay null.
        var autoplay = profile.Autoplay?.ToMap(profile.HopperCoinPence);
        var start = profile.StartInput;
        // InsertCoin is false if the pence has no coin code or there is no coin mech, and
        // otherwise returns the mech's own result, stamped with the board's cycle count at the
        // moment of the call. Notes follow the same pattern. ReelBands always holds at least three
        // reels, so a profile reporting 0 reels still gets 3. Autoplay ticks every 800000 cycles.
        return new CabinetWiring
        {
            RomName = name,
            ModelName = name,
            AttractLightsLamps = true,
            ReelBands = ReelBands.Placeholder(Math.Max(3, profile.Reels)),
            // Each reel's table decides its strip size (StepsPerTurn).
            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, StepsPerTurn(board, reel)),
            ControlInput = element => Scorpion5Panel.TryGetInput(element, start, out var input) ? input : null,
            ButtonInput = button => Scorpion5Panel.TryGetInput(button, start, out var input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = Scorpion5Panel.Pence,
            InsertCoin = pence => Scorpion5Panel.CodeOfPence(pence) is { } code
                                  && board.CcTalk.CoinMech is { } coinMech
                                  && coinMech.InsertCoin(code, board.Cycles),
            CoinAcceptors = Acceptors(board),
            InsertNoteInput = note => Scorpion5Panel.NoteCode((int)note) is { } code
                                      && board.CcTalk.NoteValidator is { } validator
                                      && validator.InsertNote(code),
            Money = autoplay is null
                ? null
                : () => (Scorpion5RamCell.Sum(autoplay.Credit, board.Ram),
                        Scorpion5RamCell.Sum(autoplay.Bank, board.Ram)),
            CreateAutoplay = autoplay is null
                ? null
                : seed => Scorpion5Autoplay.Seat(board, autoplay, seed),
            AutoplayTickCycles = 800000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => [.. board.Reels.Select(r => r.Position)],
            Displays = _ => Leds,
            Hoppers = () => Hoppers(board, profile.HopperCoinPence),
            Battery = new Scorpion5EepromBattery(
                new CcTalkMemoryBattery(new RamBattery(board, 65536, board.LoadRam) { SetImage = setRam }, board.CcTalk.Devices),
                board.Clock),
        };
    }

    /// <summary>The reel's tooth count — the strip its table moves.</summary>
    public static int StepsPerTurn(Scorpion5Board board, int reel)
    {
        ArgumentNullException.ThrowIfNull(board);
        // The uint cast turns a negative index into a huge value, so one comparison rejects both
        // negative and too-large indexes. Example: reel -1 becomes 4294967295 and falls back to
        // 96. A reel reporting zero positions also gets 96.
        return (uint)reel < board.Reels.Count && board.Reels[reel].PositionsPerRevolution > 0
            ? board.Reels[reel].PositionsPerRevolution
            : 96;
    }

    /// <summary>The board's LED display.</summary>
    private static readonly DisplayMap Leds = new(
        new Dictionary<int, SegmentSource> { [1] = new(0, 32, null) });

    /// <summary>The views the platform offers.</summary>
    private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet(["autoplay"], StringComparer.Ordinal);

    /// <summary>The live accept lines.</summary>
    private static IReadOnlyList<ICoinAcceptor> Acceptors(Scorpion5Board board)
    {
        // Capacity 2 covers the coin mech and the note validator. A device that is absent is
        // skipped, so the list can be empty. The validator is wrapped as a CcTalkNoteCashIn.
        var accepting = new List<ICoinAcceptor>(2);
        if (board.CcTalk.CoinMech is { } mech)
            accepting.Add(mech);
        if (board.CcTalk.NoteValidator is { } validator)
            accepting.Add(new CcTalkNoteCashIn(validator));
        return accepting;
    }

    /// <summary>The board's CC-Talk hoppers, each payment a whole coin.</summary>
    private static IReadOnlyList<HopperReading> Hoppers(Scorpion5Board board, int pence)
    {
        var readings = new List<HopperReading>(2);
        // Hopper1 is read before Hopper2, and a missing hopper adds no reading. Both hoppers are
        // reported with the profile's single coin value.
        foreach (var hopper in new[] { board.CcTalk.Hopper1, board.CcTalk.Hopper2 })
        {
            if (hopper is not null)
                readings.Add(new HopperReading(hopper.CoinsPaid, hopper.PayoutRunning, pence));
        }

        return readings;
    }
}
