/*
 * Adapts the Ace 100 board to the cabinet. Boot checks a saved battery and builds the board. Wire
 * casts the generic set and board back to their Ace 100 types, builds the wiring in WireBoard and
 * passes it to CabinetMoney.Apply. Coin acceptance and coin insertion both go through CoinInput,
 * so they take the same two values.
 */
using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Ace100;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Boards.Ace100;

namespace Sellaren.Cabinet.Boards.Ace100;

/// Wiring for the Ace 100 board.
public sealed class Ace100CabinetPlatform : ICabinetPlatform
{
    /// The single display channel every Ace 100 scheme uses.
    public const int LedChannel = 0;

    public string Board => "ace100";
    public IReadOnlySet<string> Views => NoViews;
    public string? SettingsPage => null;

    /// <summary>
    /// Views is empty, so this board offers no optional views.
    /// </summary>
    private static readonly FrozenSet<string> NoViews = FrozenSet.ToFrozenSet<string>([], StringComparer.Ordinal);

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var a = (Ace100BoardSet)set;
        string? note = null;
        // A battery of any size but 256 bytes is thrown away whole, not trimmed or padded. A null
        // battery passes through untouched.
        if (battery is not null && battery.Length != 256)
        {
            note = $"The saved battery is {battery.Length} bytes, not the board's 256; starting from the set's own.";
            battery = null;
        }
        // Restored is true when the caller's battery passed the size check or the set has its own
        // image. A rejected save with no set image gives false and the notice.
        return new CabinetBoot(a.CreateAce100Board(audio: true, battery, sampleRate),
            Restored: battery is not null || a.Battery is not null, BatteryNotice: note);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((Ace100BoardSet)set, (Ace100Board)board), this, set, board);

    /// <summary>The one place an Ace 100 cabinet is put together, for the cabinet and for its tests alike.</summary>
    public static CabinetWiring WireBoard(Ace100BoardSet set, Ace100Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // ControlInput takes only plain decimal digits below 64: a sign, whitespace or 64 and
        // above gives null. ButtonInput maps nothing.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            // Placeholders, one per reel.
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(board.Reels.Count, 20, 8),
            // The imported strips.
            StripBands = (theme, reelCount, reel) => Sellaren.Layout.Import.ReelStripTheme.BandsFor(theme, reelCount, reel, 160),
            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var code) && code < 64
                ? code : null,
            ButtonInput = _ => null,
            CoinPence = coin => CoinInput(CoinDenominations.Pence(coin)) is not null && !CoinDenominations.IsForeign(coin)
                ? CoinDenominations.Pence(coin) : null,
            InsertCoin = pence =>
            {
                // A value CoinInput does not map, such as 20, returns false and pulses nothing.
                if (CoinInput(pence) is not { } code)
                {
                    return false;
                }
                // The mapped input is 35 for 10 and 34 for 50.
                board.PulseInput(code, 7_407);
                return true;
            },
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,
            Battery = new RamBattery(board, 256, board.LoadRam) { SetImage = set.Battery },
        };
    }

    /// The input a coin of the given value pulses, or null for a coin the mech does not take.
    public static int? CoinInput(int pence) => pence switch
    {
        10 => 35,
        50 => 34,
        _ => null,
    };

    /// <summary>
    /// The wiring returns this same map for every display index asked for.
    /// </summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 4),
    });
}
