using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.Layout.Import;
using Sellaren.Core.Reels;
using Sellaren.Core.Sound;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Electromech;

/// <summary>
/// Everything that makes an electromechanical set a running cabinet: its netlist board, its
/// battery (the reels' positions) and the editor that rebuilds it.
/// </summary>
public sealed class ElectromechCabinetPlatform : ICabinetPlatform
{
    /// <summary>The editor's page, the only view an electromech board has.</summary>
    private static readonly FrozenSet<string> OwnViews = FrozenSet.ToFrozenSet(
        new[] { "circuit-editor" }, StringComparer.Ordinal);

    /// <inheritdoc />
    public string Board => "electromech";

    /// <inheritdoc />
    public IReadOnlySet<string> Views => OwnViews;

    /// <inheritdoc />
    public string? SettingsPage => null;

    /// <inheritdoc />
    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        // The board is forged first and starts from its own reset state; a refused image leaves it
        // there.
        var board = ((ElectromechBoardSet)set).CreateElectromechBoard(true, sampleRate);

        // The battery is the reels' positions; however far the board got, its own
        // reset is the safe state after a refused image.
        string? notice = null;
        bool restored = false;
        // With no image there is no notice, and restored stays false.
        if (battery != null)
        {
            // LoadState returns null on success and otherwise the reason it refused.
            var refusal = board.LoadState(battery);
            restored = refusal == null;
            notice = refusal == null ? null : "The saved reels and meters could not be used: " + refusal;
        }

        // Restored is true only when the image was accepted.
        return new CabinetBoot(board, restored, notice);
    }

    /// <inheritdoc />
    public CabinetWiring Wire(IBoardSet set, Core.Boards.IBoard board) =>
        CabinetMoney.Apply(WireBoard((ElectromechBoardSet)set, (ElectromechBoard)board), this, set, board);

    /// <summary>Wires a forged electromech board, without the default money.</summary>
    public static CabinetWiring WireBoard(ElectromechBoardSet set, ElectromechBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // Stops are taken from the first reel, or 20 when the circuit has no reels. With 20 stops
        // that is 360/20 = 18 degrees a stop. Math.Max keeps it at least 1 past 360 stops.
        static int stops(ElectromechBoard b) =>
            b.Circuit.Reels.Count > 0 ? b.Circuit.Reels[0].Reel.Stops : 20;

        // ControlInput takes only digit ids below the switch count. CoinPence values only coins
        // the board accepts, else null. ReelTravel turns travel into degrees; for example, travel
        // 5 of 20 stops gives 90.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,

            ReelBands = ReelBands.Placeholder(
                Math.Max(3, board.Circuit.Reels.Count), stops(board), Math.Max(1, 360 / stops(board))),

            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, 360),

            // Switch and lamp ids are dense array indices, so they read off directly.
            ControlInput = element =>
                int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
                id < board.Circuit.Switches.Count ? id : null,

            // An electromech has no keypad; Start is the cabinet's start button, routed
            // by the set's own switch id rather than presumed.
            ButtonInput = button => button == CabinetButton.Start ? set.Profile.StartSwitch : null,

            CoinPence = coin => board.Coins.Any(c => c.Pence == Core.Money.CoinDenominations.Pence(coin))
                ? Core.Money.CoinDenominations.Pence(coin) : null,
            InsertCoin = pence => board.InsertCoin(pence),

            ReelTravel = () => board.Circuit.Reels
                .Select(r => (int)Math.Round(r.Reel.Travel * 360d / r.Reel.Stops)).ToArray(),

            Meters = board.Meters,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            CoinAcceptors = [board.CoinSlots],
            Hoppers = () => board.Slides
                .Select(s => new HopperReading(s.Item2.CoinsPaid, s.Item2.MotorRunning, s.Item1.Pence))
                .ToArray(),
            ChangePaidPence = () => board.ChangePaidPence,
            Battery = new ElectromechBattery(board),
            AttractLightsLamps = false,
        };
    }

}
