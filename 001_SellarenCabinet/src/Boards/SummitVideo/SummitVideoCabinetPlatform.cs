using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.SummitVideo;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.SummitVideo;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.SummitVideo;

/// <summary>
/// The Summit Video cabinet wiring — the part of the old `CabinetWiring.SummitVideo` that reached
/// for concretes by name (`_demo.PulseSwitch`, `_demo.CurrentFrame`, the RAM battery on the board's
/// own arrays) now lives behind <see cref="ICabinetPlatform"/> (PLATFORM.md §5.5).
/// </summary>
public sealed class SummitVideoCabinetPlatform : ICabinetPlatform
{
    /// Board switch 26 — the 50p coin.
    public const int FiftyPenceInput = 26;

    private static readonly FrozenSet<string> NoViews =
        FrozenSet.ToFrozenSet<string>([], StringComparer.Ordinal);

    public string Board => "summitvideo";

    public IReadOnlySet<string> Views => NoViews;

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // The set must be a SummitVideoBoardSet; any other set throws InvalidCastException here.
        var demo = (SummitVideoBoardSet)set;
        string? why = null;

        // A missing battery starts cleared with no reason given. A battery of any length but 512
        // is dropped, and why says so.
        if (battery is not null && battery.Length != 512)
        {
            why = $"The saved battery is {battery.Length} bytes, not the board's {512}; starting cleared.";
            battery = null;
        }

        // Restored holds only when a 512-byte image reached the board.
        return new CabinetBoot(demo.CreateSummitVideoBoard(battery), Restored: battery is not null, why);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((SummitVideoBoardSet)set, (SummitVideoBoard)board), this, set, board);

    /// <summary>
    /// The Summit overlay. It reaches for nothing concrete: the cabinet buttons map to no input. The 50p
    /// stays, and the battery — the board's 512 — is the RAM image the machine gave the cabinet, not
    /// two arrays reached for.
    /// </summary>
    public static CabinetWiring WireBoard(SummitVideoBoardSet set, SummitVideoBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // ControlInput takes only plain digits (NumberStyles.None: no sign, spaces or separators)
        // below 32, so "7" maps to 7, while "32" and "-1" map to no input.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(reels: 3, symbols: 16, stepsPerSymbol: 6),

            ControlInput = element => int.TryParse(
                element.Input,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int input) && input < 32
                    ? input
                    : null,
            ButtonInput = _ => null,

            CoinPence = coin => coin switch
            {
                CoinDenomination.FiftyPence => 50,
                _ => null,
            },
            InsertCoin = pence =>
            {
                // Only 50p is taken. False tells the caller the coin was refused.
                if (pence != 50)
                {
                    return false;
                }

                board.PulseSwitch(FiftyPenceInput, 400_000L);
                return true;
            },

            BoardState = board.CurrentFrame,
            Battery = new RamBattery(board, 512, board.LoadRam),
        };
    }
}
