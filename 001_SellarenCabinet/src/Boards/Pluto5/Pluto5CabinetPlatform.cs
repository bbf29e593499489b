using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pluto5;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Pluto5;

/// <summary>The <b>real</b> Pluto5: a button/reel cabinet that takes coins. Its wiring is the set's:
/// the logic inputs, the coin(s), the notes, the reels (placeholder bands), the games' own
/// seven-segment display, the audio, the hopper and the battery-backed RAM.</summary>
public sealed class Pluto5CabinetPlatform : ICabinetPlatform
{
    public string Board => "pluto5";

    public IReadOnlySet<string> Views => AllViews;

    public string? SettingsPage => null;

    /// <summary>The door switch's input.</summary>
    public const int DoorInput = 7;

    /// <summary>The note line's hold, in CPU cycles: 100 ms.</summary>
    public const long NotePulseCycles = 1677721;

    /// <summary>
    /// Each placeholder reel turn is 16 positions of 6 steps, which is 96 steps.
    /// </summary>
    private const int ReelPositionsPerTurn = 16;
    private const int StepsPerPosition = 6;

    /// <summary>The inputs held latched: the door switch.</summary>
    private static readonly IReadOnlySet<int> Latched = new[] { 7 }.ToFrozenSet();

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // The cast throws if the set is not a Pluto5 set.
        var typed = (Pluto5BoardSet)set;
        string? refusal = null;
        // Only a save of exactly 65536 bytes is used. Any other size is dropped with a refusal
        // message, and the boot falls back as described below.
        if (battery is not null && battery.Length != 65536)
        {
            refusal = $"The saved battery is {battery.Length} bytes, not the board's {65536}; " +
                (typed.Battery is null ? "starting cold." : "starting from the set's own.");
            battery = null;
        }
        // The save, else the set's own battery blob, else a cold start.
        return new CabinetBoot(typed.CreatePluto5Board(battery, true, sampleRate), battery is not null || typed.Battery is not null, refusal);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((Pluto5BoardSet)set, (Pluto5Board)board), this, set, board);

    public static CabinetWiring WireBoard(Pluto5BoardSet set, Pluto5Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        var profile = set.Profile;
        var map = profile.Autoplay?.ToMap();
        // A negative StartInput means the profile names no start line, so input 37 is used.
        var start = profile.StartInput >= 0 ? profile.StartInput : 37;
        var collect = profile.Autoplay?.Collect;

        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(1, profile.Reels), ReelPositionsPerTurn, StepsPerPosition),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => Input(element, start),
            ButtonInput = button => button switch { CabinetButton.Start => start, CabinetButton.Collect => collect, _ => null },
            LatchedInputs = Latched,
            // A COIN's value is the coin mech's channel for its pence, if it has one.
            CoinPence = coin => board.CoinMech?.ChannelForPence(CoinDenominations.Pence(coin))?.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            // A NOTE raises a pulse on the line the note is bound to.
            InsertNoteInput = note => PulseNote(board, Pluto5FmlBinding.LineFor(note)),
            // The games' own money: credit and stake summed from the RAM cells the autoplay map names.
            Money = map is null ? null : () => (Pluto5RamCell.Sum(map.Money, board.Ram), Pluto5RamCell.Sum(map.Play, board.Ram)),
            CreateAutoplay = map is null ? null : seed => Pluto5Autoplay.Seat(board, map, seed),
            AutoplayTickCycles = 335544,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Leds,
            Hoppers = () => board.Hopper is { } hopper ? [new HopperReading(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin)] : [],
            Battery = new RamBattery(board, 65536, board.LoadRam) { SetImage = set.Battery },
        };
    }

    /// <summary>An element's wiring number: none for a coin or note element; its own input= read as
    /// a switch number below 96; else the START input for the start button.</summary>
    private static int? Input(ButtonElement element, int start)
    {
        // Coin and note elements reach the board through the coin and note paths, never as a
        // switch.
        if (element.Coin is not null || element.CoinPence is not null || element.Note is not null || element.NotePence is not null) return null;
        // A number outside 0–95 names no input. Text that is not a number falls through to the
        // start-button check.
        if (int.TryParse(element.Input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n is < 0 or >= 96 ? null : n;
        return element.Button == CabinetButton.Start ? start : null;
    }

    /// <summary>A NOTE reaches Pluto5 by its line, held HIGH for 100 ms. Nothing without the line.</summary>
    private static bool PulseNote(Pluto5Board board, byte line)
    {
        if (line == 0) return false;
        board.PulseCoinLines(line, NotePulseCycles);
        return true;
    }

    /// <summary>Pluto5 has no cabinet views beyond the autoplay one.</summary>
    private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet(new[] { "autoplay" }, StringComparer.Ordinal);

    /// <summary>The games' own display: one segment source at digit 1.</summary>
    private static readonly DisplayMap Leds = new(new Dictionary<int, SegmentSource> { [1] = new(0, 16) }, null);
}
