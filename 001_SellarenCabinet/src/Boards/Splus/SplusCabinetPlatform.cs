using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Splus;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Splus;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Splus;

/// <summary>
/// The S&amp;PLUS2G wiring — the part of the old `CabinetWiring.Splus` that reached for the demo
/// class by name (`_demo.InsertCoin`, a scan of the game's RAM) now lives behind
/// <see cref="ICabinetPlatform"/> (PLATFORM.md §5.5). Its only view is the autoplay.
/// </summary>
public sealed class SplusCabinetPlatform : ICabinetPlatform
{
    /// <summary>The S&amp;PLUS2G glasses — segment source 0.</summary>
    private static readonly DisplayMap Digits = new(
        new Dictionary<int, SegmentSource> { [0] = new(0, 48) },
        null);

    private static readonly FrozenSet<string> AllViews =
        FrozenSet.ToFrozenSet<string>(["autoplay"], StringComparer.Ordinal);

    public string Board => "igtsplus";

    public IReadOnlySet<string> Views => AllViews;

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // The set must be a SplusBoardSet; any other set throws InvalidCastException here.
        var splus = (SplusBoardSet)set;
        string? why = null;

        // A saved battery of any length but 8192 is dropped, so the board is created with no saved
        // image.
        if (battery is not null && battery.Length != 8192)
        {
            why = $"The saved battery is {battery.Length} bytes, not the board's {8192}; starting from the set's own.";
            battery = null;
        }

        // Restored is also true when the set carries its own battery, even if the saved one was
        // just rejected.
        return new CabinetBoot(
            splus.CreateSplusBoard(audio: true, battery, sampleRate),
            Restored: battery is not null || splus.Battery is not null,
            why);
    }

    /// <summary>
    /// Both casts throw if the set and board are not the S&amp;PLUS2G concretes.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((SplusBoardSet)set, (SplusBoard)board), this, set, board);

    /// <summary>
    /// The S&amp;PLUS2G overlay: nothing concrete, no subsystem reached for — the hopper reading
    /// shows only while a hopper is bound.
    /// </summary>
    public static CabinetWiring WireBoard(SplusBoardSet set, SplusBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Without an autoplay map there is no money reading and no autoplay.
        var map = profile.Autoplay?.ToMap();

        // Credit is cast to int, and Bank is always null. The placeholder bands cover at least
        // three reels.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, stepsPerSymbol: 6),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, stepsPerTurn: 400),

            ControlInput = element => SplusPanel.Input(element, profile),
            ButtonInput = button => SplusPanel.Input(button, profile),

            // A coin the panel prices at nothing is refused.
            CoinPence = coin =>
            {
                int pence = SplusPanel.Pence(coin);
                return pence <= 0 ? null : pence;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,

            Money = map is null ? null : () => (Credit: SplusRamCell.Sum(map.Credit, board), Bank: null),
            CreateAutoplay = map is null ? null : seed => SplusAutoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 16_666, // CPU cycles

            ReadAudio = board.Audio.ReadAudio,
            ReelTravel = () => [.. board.Reels.Select(reel => reel.Position)],

            // One view, the glasses.
            Displays = _ => Digits,

            Meters = board.Meters,

            // The hopper's reading — empty without a hopper bound.
            Hoppers = () => board.Hopper is { } hp1
                ? [new HopperReading(hp1.CoinsPaid, hp1.MotorRunning, hp1.Settings.PencePerCoin)]
                : [],

            Battery = new RamBattery(board, 8192, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
