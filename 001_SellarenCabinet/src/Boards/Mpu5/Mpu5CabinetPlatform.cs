using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Core.Buttons;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.Mpu6;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Mpu5;

/// <summary>
/// The MPU5 (<c>Sellaren.Core.Boards.Mpu5</c>) as one cabinet platform. This file wires: its input-line numbers as
/// button ids (<see cref="Input"/>), its coins by value, its serial coin mech and note validator, its hoppers,
/// its reel strips, its LED displays at eight digits per mux board (up to eight boards), the start button on the
/// set's start line, autoplay (<see cref="Views"/>) and its ram via <see cref="Mpu5Battery"/>.
/// </summary>
public sealed class Mpu5CabinetPlatform : ICabinetPlatform
{
    /// <summary>
    /// Ordinal, so view names match case-sensitively.
    /// </summary>
    private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet(["autoplay"], StringComparer.Ordinal);
    private const int ReelPositionsPerTurn = 16;
    private const int StepsPerPosition = 6;
    private const int MaxMuxBoards = 8;
    private const int LedDigits = 8;
    /// <summary>
    /// One map per mux board count, 0 to 8 (nine entries), indexed by that count.
    /// </summary>
    private static readonly DisplayMap[] MapsByBoards = Enumerable.Range(0, MaxMuxBoards + 1).Select(BuildMap).ToArray();

    /// <summary>The logic ram window's base address on the MPU5's address bus.</summary>
    public const long RamBaseAddress = 0xFFFF_0000L;

    public string Board => "mpu5";

    /// <summary>
    /// The money window on this address bus: the MPU5's logic ram window at 0xFFFF0000.
    /// </summary>
    public long MoneyRamBase => RamBaseAddress;

    public IReadOnlySet<string> Views => AllViews;

    public string? SettingsPage => null;

    /// <summary>The LED displays for a snapshot's LED count: the main display and eight digits per mux board
    /// beyond it, up to <see cref="MaxMuxBoards"/> boards.</summary>
    public static DisplayMap DisplaysFor(int ledCount) => MapsByBoards[Math.Clamp(ledCount / LedDigits - 1, 0, MaxMuxBoards)];

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var loaded = (Mpu5BoardSet)set;
        string? notice = null;
        // The ram fitting follows the image the board will seat (the saved file, else the set's own ram); a saved
        // file that doesn't fit is dropped with a notice.
        var image = battery ?? loaded.Battery;
        // Only an image of exactly 128 KiB picks the large size; any other length, or no image,
        // picks 64 KiB. A saved file therefore fits only at 64 or 128 KiB, whatever size the set's
        // own ram is.
        var fitting = image != null && image.Length == 128 * 1024 ? 128 * 1024 : 64 * 1024;
        if (battery != null && battery.Length != fitting)
        {
            notice = $"The saved battery is {battery.Length} bytes, not the board's {fitting}; "
                + (loaded.Battery == null ? "starting cold." : "starting from the set's own.");
            // Dropped so the board seats the set's own ram, or none.
            battery = null;
        }

        // The flag is true when the board starts from any image, saved or the set's own.
        return new CabinetBoot(loaded.CreateMpu5Board(battery, sampleRate), battery != null || loaded.Battery != null, notice);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((Mpu5BoardSet)set, (Mpu5Board)board), this, set, board);

    public static CabinetWiring WireBoard(Mpu5BoardSet set, Mpu5Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        var profile = set.Profile;
        // Null when the profile has no autoplay; Money and CreateAutoplay are then null as well.
        var map = profile.Autoplay?.ToMap(profile.HopperCoinPence, profile.SecondHopperCoinPence);
        // Copied once, so the Money reader reuses the same cells on every call.
        var credit = map?.Credit.ToArray() ?? [];
        var bank = map?.Bank.ToArray() ?? [];
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(10, ReelPositionsPerTurn, StepsPerPosition),
            StripBands = (theme, reelCount, reel) =>
                Mpu6ReelStrips.BandsFor(theme, reelCount, reel, board.ReelStepsPerTurn(reel)),
            ControlInput = element => Input(element, profile.StartInput),
            ButtonInput = button => button == CabinetButton.Start ? profile.StartInput : null,
            CoinPence = coin => Mpu5FmlBinding.Pence(coin),
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            CoinAcceptors = [.. SerialAcceptors(board)],
            InsertNoteInput = board.CcTalk?.NoteValidator is { } validator
                ? note => validator.InsertNote(CcTalkNoteCashIn.Code(note))
                : null,
            Money = map == null ? null : () => (Mpu5RamCell.Sum(credit, board.Ram), Mpu5RamCell.Sum(bank, board.Ram)),
            CreateAutoplay = map == null ? null : seed => Mpu5Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 330_301L,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = board.ReelTravels,
            Displays = snapshot => DisplaysFor(snapshot.Leds.Length),
            Hoppers = () => Hoppers(board, profile.HopperCoinPence),
            Battery = new Mpu5Battery(board) { SetImage = set.FactoryRam },
        };
    }

    /// <summary>A control's input line: a numbered input within the board's inputs, else the start button on the
    /// set's start line; coin and note controls have none.</summary>
    private static int? Input(ButtonElement element, int start)
    {
        // Coin and note controls never take an input line, even when they name one.
        if (element.Coin != null || element.CoinPence != null || element.Note != null || element.NotePence != null)
        {
            return null;
        }

        if (int.TryParse(element.Input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var line))
        {
            // A numeric input outside 0..127 has no line and does not fall back to the start line.
            return line is >= 0 and < 128 ? line : null;
        }

        // Only a non-numeric input falls back, and then only for the start button.
        return element.Button == CabinetButton.Start ? start : null;
    }

    /// <summary>The serial acceptors the cabinet can draw on: the serial coin mech, and the note validator as a
    /// cash-in acceptor.</summary>
    private static IEnumerable<ICoinAcceptor> SerialAcceptors(Mpu5Board board)
    {
        // The serial coin mech is yielded before the note validator.
        if (board.CcTalk?.CoinMech is { } mech)
        {
            yield return mech;
        }

        if (board.CcTalk?.NoteValidator is { } validator)
        {
            // The validator is wrapped so notes count as cash in.
            yield return new CcTalkNoteCashIn(validator);
        }
    }

    /// <summary>The board's payout hoppers: the logical ones at their own pence per coin, and the serial ones
    /// (once they have handled a command) at the set's hopper pence per coin.</summary>
    private static IReadOnlyList<HopperReading> Hoppers(Mpu5Board board, int pencePerCoin)
    {
        var readings = new List<HopperReading>(2);
        // Logical hoppers come first, the first before the second; absent ones are skipped.
        foreach (var logical in new Hopper?[] { board.Hopper, board.SecondHopper })
        {
            if (logical != null)
            {
                readings.Add(new HopperReading(logical.CoinsPaid, logical.MotorRunning,
                    logical.Settings.PencePerCoin));
            }
        }

        foreach (var serial in new CcTalkHopper?[] { board.CcTalk?.Hopper1, board.CcTalk?.Hopper2 })
        {
            // A serial hopper that has never handled a command is left out of the readings.
            if (serial is { CommandsHandled: > 0 })
            {
                // Serial hoppers take the set's pence per coin, not a value of their own.
                readings.Add(new HopperReading(serial.CoinsPaid, serial.PayoutRunning, pencePerCoin));
            }
        }

        return readings;
    }

    private static DisplayMap BuildMap(int muxBoards)
    {
        // The main display on the first eight digits, then eight digits per mux board.
        var sources = new Dictionary<int, SegmentSource> { [1] = new(0, LedDigits) };
        for (var board = 0; board < muxBoards; board++)
        {
            // Mux board b is key 2 + b, starting at digit 8 × (b + 1): board 0 is key 2 on digits
            // 8 to 15, and board 7 is key 9 on digits 64 to 71.
            sources[2 + board] = new SegmentSource(LedDigits * (board + 1), LedDigits);
        }

        return new DisplayMap(sources);
    }
}

/// <summary>The MPU5 link set (<see cref="Mpu5LinkBoardSet"/>, a <see cref="Mpu5LinkBoard"/>) as a separate
/// cabinet: battery files of 64 KiB or 128 KiB fit, and everything else wires over the primary board's seat.</summary>
public sealed class Mpu5LinkCabinetPlatform : RamBatteryCabinetPlatform<Mpu5LinkBoardSet, Mpu5LinkBoard>
{
    /// <summary>The larger ram size: 128 KiB.</summary>
    private const int LargeRamBytes = 128 * 1024;

    public override string Board => "mpu5-link";

    public override long MoneyRamBase => Mpu5CabinetPlatform.RamBaseAddress;

    protected override int RamSize => 64 * 1024;

    /// <summary>
    /// Both 64 KiB and 128 KiB battery files are accepted, while 64 KiB is the default size.
    /// </summary>
    protected override bool FitsBattery(int length) => length is 64 * 1024 or LargeRamBytes;

    protected override Mpu5LinkBoard CreateBoard(Mpu5LinkBoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateLinkBoard(battery, sampleRate);

    protected override byte[] SetRam(Mpu5LinkBoardSet set) => set.Seat.Battery;

    /// <summary>
    /// Wiring, money and battery all act on the seat's set and board, so the link set wires the
    /// same as a single MPU5.
    /// </summary>
    protected override CabinetWiring Wire(Mpu5LinkBoardSet set, Mpu5LinkBoard board) => Mpu5CabinetPlatform.WireBoard(set.Seat, board.Seat);
}
