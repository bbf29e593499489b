/*
 * Boots and wires a Phoenix2 board for the cabinet. Boot checks a saved battery's size and builds
 * the board from the set. Wire casts to the Phoenix2 types, builds the wiring in WireBoard, then
 * passes it through CabinetMoney.Apply. WireBoard maps layout inputs, the START button, coins,
 * audio, reel positions, the display and the RAM battery onto the board.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Phoenix2;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Phoenix2;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Phoenix2;

/// <summary>The Phoenix2 cabinet: the START button is input 38.</summary>
public sealed class Phoenix2CabinetPlatform : ICabinetPlatform
{
    /// <summary>/START's input.</summary>
    public const int StartInput = 38;
    public string Board => "phoenix2";

    /// <summary>Phoenix2 has no cabinet view yet.</summary>
    public IReadOnlySet<string> Views => NoViews;

    public string? SettingsPage => null;

    private static readonly FrozenSet<string> NoViews = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>Phoenix2's battery is its 8 KiB RAM image; a differently-sized save is refused, not
    /// misread.</summary>
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var typed = (Phoenix2BoardSet)set;
        string? refusal = null;
        // Any length other than 8192 is dropped. For example, a 4096-byte save sets the refusal
        // text and nulls the battery, so the board boots from the set's own battery.
        if (battery is not null && battery.Length != 8192)
        {
            refusal = $"The saved battery is {battery.Length} bytes, not the board's {8192}; " +
                "starting from the set's own.";
            battery = null;
        }
        // The second argument is true when a saved image survived the check or the set carries its
        // own battery.
        return new CabinetBoot(typed.CreatePhoenix2Board(true, battery, sampleRate), battery is not null || typed.Battery is not null, refusal);
    }

    /// <summary>
    /// The casts throw if a set or board of another kind is passed in.
    /// </summary>
    public CabinetWiring Wire(IBoardSet set, IBoard board) => CabinetMoney.Apply(WireBoard((Phoenix2BoardSet)set, (Phoenix2Board)board), this, set, board);

    public static CabinetWiring WireBoard(Phoenix2BoardSet set, Phoenix2Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // The ring's positions come from the first reel, or 400 without reels. With 400 positions
        // and 16 bands, each band spans 25 positions. Math.Max keeps that at least 1 when a reel
        // has fewer than 16 positions.
        int retainingRingPositions = board.Reels.Count > 0 ? board.Reels[0].PositionsPerRevolution : 400;
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, Math.Max(1, retainingRingPositions / 16)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),
            // An element's input= is a plain decimal line number below 64; anything else names no line.
            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n < 64 ? n : null,
            ButtonInput = button => button is CabinetButton.Start ? StartInput : null,
            CoinPence = coin => board.CoinMech?.ChannelForPence(CoinDenominations.Pence(coin))?.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            // Phoenix2's own seven-segment display.
            Displays = _ => Displays,
            Battery = new RamBattery(board, 8192, board.LoadRam) { SetImage = set.Battery },
        };
    }

    /// <summary>
    /// There is a single segment source, keyed at 0.
    /// </summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource> { [0] = new(0, 2) }, null);
}
