/*
 * Adapts the Sys85 board to the RAM-battery cabinet platform by overriding its hooks: the board is
 * created with audio, a given battery image and sample rate, the set's own battery image is handed
 * back from SetRam, and wiring is delegated to WireBoard. WireBoard is static, so a cabinet's
 * wiring can be built from any set and board pair without a platform instance.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Core.Storage;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Sys85;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Sys85;

/// <summary>A running cabinet's console: whatever the program's own board gives.</summary>
public sealed class Sys85CabinetPlatform : RamBatteryCabinetPlatform<Sys85BoardSet, Sys85Board>
{
    /// <summary>
    /// Input numbers of the service buttons marked as latched, built once for the type and shared
    /// by every wiring as LatchedInputs.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched =
        Sys85Panel.ServiceButtons.Where(b => b.Latched).Select(b => b.Input).ToFrozenSet();

    /// <inheritdoc />
    public override string Board => "sys85";

    /// <inheritdoc />
    protected override int RamSize => 0x2000;

    /// <inheritdoc />
    protected override Sys85Board CreateBoard(Sys85BoardSet set, byte[]? battery, int sampleRate)
        => set.CreateSys85Board(audio: true, battery, sampleRate);

    /// <inheritdoc />
    protected override byte[] SetRam(Sys85BoardSet set) => set.Battery;

    /// <inheritdoc />
    protected override CabinetWiring Wire(Sys85BoardSet set, Sys85Board board) => WireBoard(set, board);

    /// <summary>Wires the console a board set builds its cabinets with - one seat or a room.</summary>
    public static CabinetWiring WireBoard(Sys85BoardSet set, Sys85Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Null when the profile has no autoplay, which leaves both Money and CreateAutoplay null.
        var map = profile.Autoplay?.ToMap();

        // Reel bands get at least three reels even when the profile reports fewer. Money re-reads
        // the credit and bank RAM cells on each call, and Hoppers builds a fresh array of slide
        // readings each time. The battery covers 0x2000 bytes, matching RamSize.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, profile.Reels), 16, 6),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => Sys85Panel.TryGetInput(element, out var input) ? input : null,
            ButtonInput = button => Sys85Panel.TryGetInput(button, out var input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = Sys85Panel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map == null ? null
                : () => (AutoplayRamCell.Sum(map.Credit, board.Ram), AutoplayRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map == null ? null
                : seed => Sys85Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 20_000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Meters = board.Meters,
            Hoppers = () => board.Slides
                .Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin))
                .ToArray(),
            Battery = new RamBattery(board, 0x2000, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
