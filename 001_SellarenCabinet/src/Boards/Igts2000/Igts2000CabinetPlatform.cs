using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Igts2000;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Igts2000;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Igts2000;

/// <summary>
/// The IGT 2000 board's cabinet platform: it boots the board from a battery of RAM and EEPROM, and wires its panel, its single coin drop,
/// its hopper, its audio and its segment display.
/// </summary>
public sealed class Igts2000CabinetPlatform : ICabinetPlatform
{
    private static readonly FrozenSet<string> NoViews = FrozenSet<string>.Empty;

    /// <summary>One 7-segment digit, read from RAM offset $38.</summary>
    private static readonly DisplayMap Digits = new(
        new Dictionary<int, SegmentSource>
        {
            [0] = new(Offset: 0x38, Count: 1)
        });

    public string Board => "igts2000";
    public IReadOnlySet<string> Views => NoViews;
    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        Igts2000BoardSet igts = (Igts2000BoardSet)set;
        string? batteryNote = null;
        // A saved battery of any other length is dropped with a note, and the board starts from
        // the set's own memory.
        if (battery is not null && !Igts2000Battery.Fits(battery.Length))
        {
            batteryNote = $"The saved battery is {battery.Length} bytes, not the board's {Igts2000Battery.ImageSize}; starting from the set's own.";
            battery = null;
        }
        (byte[]? ram, byte[]? eeprom) = battery is null ? (null, null) : Igts2000Battery.Split(battery);
        Igts2000Board board = igts.CreateIgts2000Board(true, ram, eeprom, sampleRate);
        // This is true when there is a saved battery or the set's own RAM image. A set EEPROM on
        // its own does not count.
        return new CabinetBoot(board, battery is not null || igts.Battery is not null, batteryNote);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((Igts2000BoardSet)set, (Igts2000Board)board), this, set, board);

    /// <summary>
    /// The IGT 2000 pinout: <see cref="Sellaren.Layout.Boards.Igts2000.Igts2000Panel"/>'s inputs, the single coin drop of the set's coin size
    /// (25p when the set names none), the board's hopper and its one 7-segment digit. <paramref name="board"/> is what the gesture runs on.
    /// </summary>
    public static CabinetWiring WireBoard(Igts2000BoardSet set, Igts2000Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // A coin size of zero or less falls back to 25p.
        int coin = set.Profile.CoinPence > 0 ? set.Profile.CoinPence : 25;
        // The same drop serves both InsertCoin and CoinAcceptors, so CoinAccepted fires whichever
        // path a coin takes.
        Igts2000CoinDrop drop = new(board, coin);

        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 16, 6),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),
            ControlInput = Igts2000Panel.Input,
            ButtonInput = Igts2000Panel.Input,
            CoinPence = static _ => null,
            InsertCoin = drop.Insert,
            CoinAcceptors = [drop],
            ReadAudio = board.Audio.ReadAudio,
            Displays = static _ => Digits,
            Hoppers = () => [new HopperReading(board.Hopper.CoinsPaid, board.Hopper.MotorRunning, board.Hopper.Settings.PencePerCoin)],
            // The RAM image, then the EEPROM image.
            Battery = new Igts2000Battery(board) { SetImage = Igts2000Battery.Image(set.Battery, set.Eeprom) },
        };
    }
}
