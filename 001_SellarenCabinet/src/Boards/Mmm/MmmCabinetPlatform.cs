using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mmm;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mmm;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Mmm;

/// <summary>How the Mmm is driven: its controls by numbered keys, its reels,
/// sound and display, and its battery RAM. It takes no coins through the cabinet.</summary>
public sealed class MmmCabinetPlatform : ICabinetPlatform
{
    public string Board => "mmm";
    /// <summary>There are no views of the Mmm.</summary>
    public IReadOnlySet<string> Views { get; } = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);

    public const int LedChannel = 0;
    /// <summary>The board's single display.</summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 8)
    });

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // Throws InvalidCastException if given another board's set.
        var mmm = (MmmBoardSet)set;
        string? notice = null;
        // A saved battery of the wrong size is dropped, with a notice.
        if (battery is not null && battery.Length != 256)
        {
            notice = $"The saved battery is {battery.Length} bytes, not the board's 256; starting from the set's own.";
            battery = null;
        }
        // The second argument is true when a saved battery survived the size check or the set
        // carries its own image.
        return new CabinetBoot(mmm.CreateMmmBoard(audio: true, battery, sampleRate),
            battery is not null || mmm.Battery is not null, BatteryNotice: notice);
    }

    /// <summary>
    /// The board's own wiring is built first, then passed through CabinetMoney.Apply with this
    /// platform.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((MmmBoardSet)set, (MmmBoard)board), this, set, board);

    /// <summary>Wires a created Mmm: its controls by numbered keys below 64; it
    /// has no device buttons and takes no coins.</summary>
    public static CabinetWiring WireBoard(MmmBoardSet set, MmmBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // Control keys must be plain digits. NumberStyles.None rejects signs and spaces, so "-1"
        // or " 5" map to nothing, as do 64 and above; 0 to 63 pass. The 256-byte RamBattery
        // matches the only size Boot keeps.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), symbols: 24,
                                                         stepsPerSymbol: 4),
            StripBands = (theme, reelCount, reel) => Layout.Import.ReelStripTheme.BandsFor(theme, reelCount, reel, 96),

            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var control) && control < 64 ? control : null,
            ButtonInput = _ => null,
            CoinPence = _ => null,
            InsertCoin = _ => false,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,

            Battery = new RamBattery(board, 256, board.LoadRam)
            {
                SetImage = set.Battery
            }
        };
    }
}
