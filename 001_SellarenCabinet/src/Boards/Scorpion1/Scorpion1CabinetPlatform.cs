/*
 * Adapts a Scorpion1 board set to the cabinet on the RamBatteryCabinetPlatform base, which
 * receives the 8192-byte RAM size, the set's battery image and the board factory from the
 * overrides. Wire delegates to the static WireBoard. WireBoard maps panel inputs and coins through
 * Scorpion1Panel, and sets money reading and autoplay only when the profile has an autoplay map.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion1;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Scorpion1;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Scorpion1;

public sealed class Scorpion1CabinetPlatform :
    RamBatteryCabinetPlatform<Scorpion1BoardSet, Scorpion1Board>
{
    /// <summary>
    /// Inputs of the service buttons flagged Latched, computed once and handed to the wiring as
    /// LatchedInputs.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched = Scorpion1Panel.ServiceButtons
        .Where(b => b.Latched)
        .Select(b => b.Input)
        .ToFrozenSet();

    public override string Board => "scorpion1";

    protected override int RamSize => 8192;

    protected override Scorpion1Board CreateBoard(Scorpion1BoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateScorpion1Board(true, battery, sampleRate);

    protected override byte[] SetRam(Scorpion1BoardSet set) => set.Battery;

    protected override CabinetWiring Wire(Scorpion1BoardSet set, Scorpion1Board board) => WireBoard(set, board);

    public static CabinetWiring WireBoard(Scorpion1BoardSet set, Scorpion1Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // Null when the profile has no autoplay section, which leaves Money and CreateAutoplay
        // null.
        var map = set.Profile.Autoplay?.ToMap();

        // The placeholder reel count comes from the profile rather than the board and is at least
        // 3. Inputs unknown to Scorpion1Panel map to null. Hoppers yields one reading per slide,
        // so a board without slides reports an empty array.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 16, 6),
            StripBands = ReelStripTheme.BandsFor,

            ControlInput = element => Scorpion1Panel.TryGetInput(element, out var input) ? input : null,
            ButtonInput = button => Scorpion1Panel.TryGetInput(button, out var input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = Scorpion1Panel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null :
                () => (AutoplayRamCell.Sum(map.Credit, board.Ram), AutoplayRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map is null ? null : seed => Scorpion1Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 20_000,

            ReadAudio = buffer => board.Audio.ReadAudio(buffer),

            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),

            Meters = board.Meters,

            Hoppers = () => board.Slides
                .Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin))
                .ToArray(),

            Battery = new RamBattery(board, 8192, board.LoadRam)
            {
                SetImage = set.Battery
            }
        };
    }
}
