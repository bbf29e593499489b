using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.BlackBox;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Boards.BlackBox;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.BlackBox;

/// <summary>
/// What the live host needs from the Black Box family: how a board boots from its set and battery,
/// and how the cabinet's reels, controls, coins, audio, displays, meters, hoppers and battery are
/// wired to it. The family has no views and no settings page of its own.
/// </summary>
public sealed class BlackBoxCabinetPlatform : ICabinetPlatform
{
    /// <summary>The size of the board's battery image, in bytes.</summary>
    public const int BatterySize = 192;

    /// <summary>
    /// One shared empty set serves every instance.
    /// </summary>
    private static readonly FrozenSet<string> NoViews = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);

    /// <summary>The board's one display: five cells from the start of the segment data.</summary>
    public static DisplayMap Displays { get; } =
        new(new Dictionary<int, SegmentSource> { [0] = new SegmentSource(0, 5) }, null);

    /// <inheritdoc />
    public string Board => "blackbox";

    /// <inheritdoc />
    public IReadOnlySet<string> Views => NoViews;

    /// <inheritdoc />
    public string? SettingsPage => null;

    /// <inheritdoc />
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // A set or board of another family fails these casts with an InvalidCastException.
        var boards = (BlackBoxBoardSet)set;
        string? verdict = null;
        // A battery of another size is a foreign image, said rather than loaded short.
        if (battery is not null && battery.Length != BatterySize)
        {
            // The wrong-sized battery is dropped and the board boots from the set's own image,
            // with the reason handed back as the verdict.
            verdict = $"The saved battery is {battery.Length} bytes, not the board's {BatterySize}; starting from the set's own.";
            battery = null;
        }
        // The flag is true when either a correctly sized saved battery or the set's own image is
        // present.
        return new CabinetBoot(boards.CreateBlackBoxBoard(realtime: true, battery, sampleRate),
                               battery != null || boards.Battery != null, verdict);
    }

    /// <inheritdoc />
    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((BlackBoxBoardSet)set, (BlackBoxBoard)board), this, set, board);

    /// <summary>Wires one board of this family the way its platform would.</summary>
    public static CabinetWiring WireBoard(BlackBoxBoardSet set, BlackBoxBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // Placeholder strips use 20 positions per reel, so 96 reel steps give 4 steps each, and
        // any count below 20 gives 1.
        const int Grid = 20;
        // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" carry no input, and
        // neither does any number of 48 or more. A coin with no slot on the board gives null.
        return new()
        {
            RomName = set.Name,
            ModelName = set.Name,
            // Placeholder strips, at least three reels, sized to the board's reel steps.
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), Grid, Math.Max(1, board.ReelSteps / Grid)),
            // The strip art comes from the theme, at the board's own step count.
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, board.ReelSteps),
            // A control's input is its plain number, below the board's 48 controls; anything else carries none.
            ControlInput = element => int.TryParse(element.Input,
                                                  System.Globalization.NumberStyles.None,
                                                  CultureInfo.InvariantCulture,
                                                  out int key) && key < 48
                ? key : null,
            // No cabinet button maps to an input on this family.
            ButtonInput = (CabinetButton button) => null,
            // Only a coin the board has a slot for.
            CoinPence = coin => board.Coins.Any(c => c.Item1 == CoinDenominations.Pence(coin)) ? CoinDenominations.Pence(coin) : null,
            InsertCoin = board.InsertCoin,
            CoinAcceptors = [board.CoinSlots],
            ReadAudio = (Span<short> buffer) => board.Audio.ReadAudio(buffer),
            // Each reel's travel, scaled from its own stops to the board's reel steps.
            ReelTravel = () => board.Reels.Select(r => (int)Math.Round(r.Travel * board.ReelSteps / r.Stops)).ToArray(),
            Displays = _ => Displays,
            Meters = board.Meters,
            // The prize slides' hoppers, each read back in pence.
            Hoppers = () => board.Slides.Select(s => new HopperReading(s.Item2.CoinsPaid, s.Item2.MotorRunning, s.Item2.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, BatterySize, board.LoadBattery) { SetImage = set.Battery },
        };
    }
}
