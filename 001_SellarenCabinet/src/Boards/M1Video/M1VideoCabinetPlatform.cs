using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;

using Sellaren.Core.Boards;
using Sellaren.Core.Boards.M1Video;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Layout;
using Sellaren.Layout.Boards.M1Video;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;

namespace Sellaren.Cabinet.Boards.M1Video;

/// <summary>
/// The M1 video slot on the cabinet, with its 128 KiB battery-backed RAM.
/// </summary>
public sealed class M1VideoCabinetPlatform : ICabinetPlatform
{
    // This board offers no views.
    private static readonly FrozenSet<string> NoViews = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);

    /// <inheritdoc/>
    public string Board => "m1video";

    /// <inheritdoc/>
    public IReadOnlySet<string> Views => NoViews;

    /// <inheritdoc/>
    public string? SettingsPage => null;

    /// <inheritdoc/>
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // Throws InvalidCastException when set is not an M1 video set.
        var m1 = (M1VideoBoardSet)set;
        string? diagnosis = null;
        // Only a non-null battery of the wrong length is dropped, e.g. an 8192-byte save; the
        // board is then built with no saved battery.
        if (battery is not null && battery.Length != 131072)
        {
            diagnosis = $"The saved battery is {battery.Length} bytes, not the board's {131072}; starting from the set's own.";
            battery = null;
        }
        // The flag is true when a correct-length save survived or the set carries its own battery;
        // diagnosis stays null unless a save was dropped.
        return new CabinetBoot(m1.CreateM1VideoBoard(audio: true, battery: battery, sampleRate: sampleRate), battery is not null || m1.Battery is not null, diagnosis);
    }

    /// <inheritdoc/>
    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((M1VideoBoardSet)set, (M1VideoBoard)board), this, set, board);

    /// <summary>
    /// The cabinet's wiring for an M1 video <paramref name="board"/>: the layout's controls by their own input numbers, the reels from the board's
    /// drum, the coins through the board's own coin inputs, and no coin mechanism or hopper (the board keeps the count itself). The cabinet's
    /// buttons fire nothing.
    /// </summary>
    /// <param name="set">The image set and its parsed label.</param>
    /// <param name="board">The board built from them.</param>
    /// <returns>The wiring; its strip bands are an empty band set for a first-light set.</returns>
    public static CabinetWiring WireBoard(M1VideoBoardSet set, M1VideoBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // Controls parse only plain digits below 72. A coin is offered only when the board has a
        // coin input for its pence and the coin is not foreign; InsertCoin returns false without
        // touching the board when the pence have no input. The 131072 here is the length Boot
        // accepts.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 96),
            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var code) && code < 72 ? code : null,
            ButtonInput = _ => null,
            CoinPence = coin => M1VideoBoard.CoinInput(CoinDenominations.Pence(coin)) is not null && !CoinDenominations.IsForeign(coin) ? CoinDenominations.Pence(coin) : null,
            InsertCoin = pence => M1VideoBoard.CoinInput(pence) is { } input && board.InsertCoin(input),
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            BoardState = board.CurrentFrame,
            // The RAM saved at the last close carries to the next boot; the set's own battery stands in until then.
            Battery = new RamBattery(board, 131072, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
