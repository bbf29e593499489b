using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;

using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;

namespace Sellaren.Cabinet.Boards.Mach2000;

/// <summary>
/// The MACH2000E / Revolution on the cabinet. It offers no views, and a saved RAM battery is the board's own RAM,
/// loaded back with <see cref="Mach2000RevolutionBoard.LoadRam"/>.
/// </summary>
public sealed class Mach2000RevolutionCabinetPlatform : RamBatteryCabinetPlatform<Mach2000RevolutionBoardSet, Mach2000RevolutionBoard>
{
    // This board offers no views.
    private static readonly FrozenSet<string> NoViews = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);

    /// <inheritdoc/>
    public override string Board => "mach2000e";

    /// <inheritdoc/>
    public override IReadOnlySet<string> Views => NoViews;

    /// <inheritdoc/>
    protected override int RamSize => 2368;

    /// <inheritdoc/>
    protected override Mach2000RevolutionBoard CreateBoard(Mach2000RevolutionBoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateRevolutionBoard(audio: true, battery: battery, sampleRate: sampleRate);

    /// <inheritdoc/>
    protected override CabinetWiring Wire(Mach2000RevolutionBoardSet set, Mach2000RevolutionBoard board) => WireBoard(set, board);

    /// <summary>
    /// The cabinet's wiring for a MACH2000E / Revolution <paramref name="board"/>: the layout's controls by their own input numbers, START from
    /// <see cref="Mach2000RevolutionProfile.StartInput"/>, the coins as on the MACH2000 panel, the reels from the board's drum, and the meters and
    /// hoppers the board drives itself.
    /// </summary>
    /// <param name="set">The image set and its parsed profile.</param>
    /// <param name="board">The board built from them.</param>
    /// <returns>The wiring; its strip bands are an empty band set for a first-light set and its buttons fire nothing where the cabinet's switch is unknown.</returns>
    public static CabinetWiring WireBoard(Mach2000RevolutionBoardSet set, Mach2000RevolutionBoard board)
    {
        // Both arguments are dereferenced or captured below, so a null fails here with its name.
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // Read once; the START mapping below captures it.
        var profile = set.Profile;
        // ControlInput parses with NumberStyles.None, so only plain digits are accepted: "-1", "
        // 7" or "+3" give null, as does any input of 40 or above. A negative StartInput sends
        // START to input 0. The RamBattery size, 2368, matches RamSize.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),
            // The panel's controls already name their input numbers, so they read here as their own input.
            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var input) && input < 40
                ? input
                : null,
            // START is the game's own start input; the other buttons go as on the MACH2000 panel, without a profile.
            ButtonInput = button => button == CabinetButton.Start ? profile.StartInput >= 0 ? profile.StartInput : 0 : Mach2000Panel.Input(button, null),
            CoinPence = coin =>
            {
                // A coin priced at zero or less maps to null, not to a zero-pence coin.
                var pence = Mach2000Panel.Pence(coin);
                return pence > 0 ? pence : null;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Meters = board.Meters,
            Hoppers = () => board.Slides.Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin)).ToArray(),
            // The whole RAM is saved; the Revolution keeps no save buffer.
            Battery = new RamBattery(board, 2368, board.LoadRam),
        };
    }
}
