/*
 * Adapts the Marian board to the cabinet. Boot checks any saved battery image and creates the
 * board from its set. Wire then maps that board's numbered controls, accepted coins, three payout
 * tubes, meters, two displays and 1024-byte battery RAM into a CabinetWiring. CabinetMoney.Apply
 * receives that wiring before it is returned. The Displays map is static, so every wiring built
 * here shares it.
 */
using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Marian;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Marian;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Marian;

/// <summary>How the Marian is driven: its controls by numbered keys, its coin
/// slots, its three payout tubes, its meters and its battery RAM.</summary>
public sealed class MarianCabinetPlatform : ICabinetPlatform
{
    public string Board => "marian";
    /// <summary>There are no views of the Marian.</summary>
    public IReadOnlySet<string> Views { get; } = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>The board's two eight-segment displays.</summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 8),
        [1] = new(8, 8)
    });

    public string? SettingsPage => null;

    /// <summary>
    /// The second CabinetBoot argument is true when a correctly sized saved image was kept or the
    /// set carries its own battery. For example, a 512-byte saved image is dropped, so the flag
    /// then depends only on marian.Battery.
    /// </summary>
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var marian = (MarianBoardSet)set;
        string? notice = null;
        // A saved battery of the wrong size is dropped, with a notice.
        if (battery is not null && battery.Length != 1024)
        {
            notice = $"The saved battery is {battery.Length} bytes, not the board's 1024; starting from the set's own.";
            battery = null;
        }
        // After the size check, battery is either null or exactly 1024 bytes, so the board never
        // receives an image of another size.
        return new CabinetBoot(marian.CreateMarianBoard(audio: true, battery, sampleRate),
            battery is not null || marian.Battery is not null, BatteryNotice: notice);
    }

    /// <summary>
    /// The casts throw InvalidCastException if the set or board is not a Marian one.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((MarianBoardSet)set, (MarianBoard)board), this, set, board);

    /// <summary>Wires a created Marian: its controls by numbered keys below 40,
    /// its coins by the denominations the board accepts, its tubes and meters.</summary>
    public static CabinetWiring WireBoard(MarianBoardSet set, MarianBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // At 12 steps per symbol, the 20 placeholder symbols make a 240-step strip, which matches
        // the 240 passed to BandsFor. The placeholder bands cover at least three reels even if the
        // board has fewer.
        var strip = 12;
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), symbols: 20,
                                                         stepsPerSymbol: strip),
            StripBands = (theme, reelCount, reel) => Layout.Import.ReelStripTheme.BandsFor(theme, reelCount, reel, 240),

            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var control) && control < 40 ? control : null,
            ButtonInput = _ => null,
            CoinPence = coin =>
            {
                // A coin is accepted only if its pence value equals a positive first item in
                // MarianBoard.Coins. For example, a 20p coin yields 20 only when Coins lists 20;
                // any other coin yields null.
                return MarianBoard.Coins.Any(c => c.Item1 > 0 && c.Item1 == CoinDenominations.Pence(coin)) ? CoinDenominations.Pence(coin) : null;
            },
            InsertCoin = board.InsertCoin,
            CoinAcceptors = [board.CoinSlots],
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.WrappedPosition).ToArray(),
            Displays = _ => Displays,

            Meters = board.Meters,
            Hoppers = () => new[] {
                new HopperReading(board.TokenTube.CoinsPaid, board.TokenTube.MotorRunning, board.TokenTube.Settings.PencePerCoin),
                new HopperReading(board.Tube20p.CoinsPaid, board.Tube20p.MotorRunning, board.Tube20p.Settings.PencePerCoin),
                new HopperReading(board.Tube10p.CoinsPaid, board.Tube10p.MotorRunning, board.Tube10p.Settings.PencePerCoin)
            },
            Battery = new RamBattery(board, 1024, board.LoadRam)
            {
                SetImage = set.Battery
            }
        };
    }
}
