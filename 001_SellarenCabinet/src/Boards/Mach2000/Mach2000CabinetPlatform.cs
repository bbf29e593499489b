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
/// The MACH2000 on the cabinet.
/// A saved RAM battery is the board's whole 8 KiB RAM, loaded back with <see cref="Mach2000Board.LoadRam"/>.
/// </summary>
public sealed class Mach2000CabinetPlatform : RamBatteryCabinetPlatform<Mach2000BoardSet, Mach2000Board>
{
    /// <inheritdoc/>
    public override string Board => "mach2000";

    /// <inheritdoc/>
    protected override int RamSize => 8192;

    /// <inheritdoc/>
    protected override Mach2000Board CreateBoard(Mach2000BoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateMach2000Board(audio: true, battery: battery, sampleRate: sampleRate);

    /// <inheritdoc/>
    protected override byte[]? SetRam(Mach2000BoardSet set) => set.Battery;

    /// <inheritdoc/>
    protected override CabinetWiring Wire(Mach2000BoardSet set, Mach2000Board board) => WireBoard(set, board);

    /// <summary>
    /// The cabinet's wiring for a MACH2000 <paramref name="board"/>: the panel keys and coins from
    /// <paramref name="set"/>'s profile, the reels from the board's drum, and the meters and hoppers the board drives itself.
    /// </summary>
    /// <param name="set">The image set and its parsed profile.</param>
    /// <param name="board">The board built from them.</param>
    /// <returns>The wiring; its strip bands are an empty band set for a first-light set and its keys fire nothing where the cabinet's switch is unknown.</returns>
    public static CabinetWiring WireBoard(Mach2000BoardSet set, Mach2000Board board)
    {
        // Both arguments are dereferenced while the wiring is built and captured by its delegates,
        // so a null fails here with its name rather than later.
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // Read once and captured; every key lambda below maps through this same profile object.
        var profile = set.Profile;
        // The RAM cells that hold the credit and bank, where the profile names them.
        var map = profile.Autoplay?.ToMap();
        // Placeholder bands cover at least three reels, so a board whose drum reports two still
        // gets three bands. The 8192 given to RamBattery matches RamSize.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),
            ControlInput = element => Mach2000Panel.Input(element, profile),
            ButtonInput = button => Mach2000Panel.Input(button, profile),
            CoinPence = coin =>
            {
                // Zero or a negative value means the panel prices no such coin; it maps to null
                // rather than to a zero-pence coin.
                var pence = Mach2000Panel.Pence(coin);
                return pence > 0 ? pence : null;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            // The credit, and the bank where the game holds one, from the RAM cells the profile names.
            Money = map is not null
                ? () => (
                    Mach2000RamCell.Sum(map.Credit, board.Ram),
                    map.Bank.Count > 0 ? Mach2000RamCell.Sum(map.Bank, board.Ram) : null)
                : null,
            // Autoplay, seated on the same RAM cells.
            CreateAutoplay = map is not null
                ? seed => Mach2000Autoplay.Seat(board, map, seed, countCredit: false)
                : null,
            AutoplayTickCycles = 40000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Meters = board.Meters,
            Hoppers = () => board.Slides.Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin)).ToArray(),
            // The whole 8 KiB is saved; there is no bridged store beside it.
            Battery = new RamBattery(board, 8192, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
