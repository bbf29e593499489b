using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards.Epoch;
using Sellaren.Core.Buttons;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Epoch;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Epoch;

/// <summary>
/// Everything that makes a <see cref="EpochBoardSet"/> a running cabinet: the forging
/// of its board, its RAM battery and its default-money NVRAM placement. Those stay
/// together here so the start-up, the save slot and the money can never disagree.
/// </summary>
public sealed class EpochCabinetPlatform : ICabinetPlatform
{
    /// <summary>The size of the board's battery-backed RAM, in bytes.</summary>
    private const int RamSize = 65536;

    /// <summary>The single seven-segment window the displays report.</summary>
    public static DisplayMap Displays { get; } = new(
        new Dictionary<int, SegmentSource> { [0] = new(0, 16) },
        null);

    /// <summary>No tool of its own — Epoch has no circuit to edit.</summary>
    private static readonly FrozenSet<string> NoViews = FrozenSet.ToFrozenSet(
        Array.Empty<string>(), StringComparer.Ordinal);

    /// <inheritdoc />
    public string Board => "epoch";

    /// <summary>Epoch carries its reels and change on the platform.</summary>
    public IBoardReadouts? Readouts { get; } = new EpochReadouts();

    /// <inheritdoc />
    public IReadOnlySet<string> Views => NoViews;

    /// <inheritdoc />
    public string? SettingsPage => null;

    /// <inheritdoc />
    public long MoneyRamBase => 0xFE0000L;

    /// <inheritdoc />
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var epoch = (EpochBoardSet)set;
        string? notice = null;
        // A missing image is accepted as-is; only an image whose length is not RamSize is
        // declined, and an empty array is declined too.
        if (battery != null && battery.Length != RamSize)
        {
            notice = $"The saved battery is {battery.Length} bytes, not the board's {RamSize}; " +
                     "starting from the set's own.";
            // The board starts from the set's frame and the slot's next save writes a board-sized
            // image either way — nothing is lost by declining it.
            battery = null;
        }

        // A declined image arrives here as null, so the board starts from the set's own frame.
        var board = epoch.CreateEpochBoard(true, battery, sampleRate);
        // Reported as restored when either the slot's image or the set's own battery seeded the
        // RAM; only a board started from neither counts as fresh.
        return new CabinetBoot(board, battery != null || epoch.Battery != null, notice);
    }

    /// <inheritdoc />
    public CabinetWiring Wire(IBoardSet set, Core.Boards.IBoard board) =>
        CabinetMoney.Apply(WireBoard((EpochBoardSet)set, (EpochBoard)board), this, set, board);

    /// <summary>Wires a forged Epoch machine, without the default money.</summary>
    public static CabinetWiring WireBoard(EpochBoardSet set, EpochBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // The same slot serves InsertMoneyInput and CoinAcceptors, so CoinAccepted is raised for
        // either route.
        var coins = new EpochCoinSlot(board);

        // The placeholder reels are at least three, with 16 stops of 96/16 = 6 steps each.
        // NumberStyles.None admits digits only, so inputs 0 to 63 map and signs or spaces do not.
        // Money enters only through the slot, never through CoinPence or InsertCoin.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,

            ReelBands = ReelBands.Placeholder(
                Math.Max(3, board.Reels.Count), 16,
                Math.Max(1, 96 / 16)),

            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, 96),

            ControlInput = element =>
                int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
                id < 64 ? id : null,

            // The one button is routed by the set's own start switch.
            ButtonInput = button => button == CabinetButton.Start ? set.Profile.StartSwitch : null,

            CoinPence = coin => null,
            InsertCoin = _ => false,
            InsertMoneyInput = coins.Insert,
            CoinAcceptors = [coins],

            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),

            Displays = _ => Displays,
            Meters = board.MeterBank,
            Battery = new RamBattery(board, RamSize, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
