/*
 * Builds the cabinet wiring for the scorpion2 board. It gives the base platform the board name, an
 * 8192-byte RAM size, a board factory and the set's battery image. Wire hands off to the public
 * WireBoard, which maps panel inputs, coins, audio, reels, meters, hoppers and battery onto one
 * CabinetWiring. Money reading and autoplay are offered only when the profile has an autoplay map,
 * and both work from cells in board RAM.
 */
using System.Collections.Frozen;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Core.Sound;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion2;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Scorpion2;

public sealed class Scorpion2CabinetPlatform : RamBatteryCabinetPlatform<Scorpion2BoardSet, Scorpion2Board>
{
    /// <summary>
    /// Input numbers of the service buttons marked as latched, frozen once and shared by every
    /// wiring this class builds.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched = Scorpion2Panel.ServiceButtons
        .Where(b => b.Latched).Select(b => b.Input).ToFrozenSet();

    public override string Board => "scorpion2";

    protected override int RamSize => 8192;

    protected override Scorpion2Board CreateBoard(Scorpion2BoardSet set, byte[] battery, int sampleRate) =>
        set.CreateScorpion2Board(true, battery, sampleRate);

    protected override byte[] SetRam(Scorpion2BoardSet set) => set.Battery;

    protected override CabinetWiring Wire(Scorpion2BoardSet set, Scorpion2Board board) => WireBoard(set, board);

    public static CabinetWiring WireBoard(Scorpion2BoardSet set, Scorpion2Board board)
    {
        // Both arguments are used directly below, so a null set or board fails here and not inside
        // a lambda later.
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // Null when the profile has no autoplay section. Money and CreateAutoplay are then null as
        // well, so the cabinet gets no credit or bank readout and no autoplay.
        var map = set.Profile.Autoplay?.ToMap();
        // Adds a log handler on every call. The level is in permille and cycles are divided by two
        // million for the seconds shown, so level 537 at 3,000,000 cycles logs "53.7%" and "1.500
        // s".
        board.VolumeApplied += (attenuation, level) =>
            MachineSoundProbe.Log(
                $"volume pot: attenuation {attenuation} of 31, level {level / 10.0:F1}% "
                + $"at board {board.Cycles / 2_000_000.0:0.000} s");
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels)),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => Scorpion2Panel.TryGetInput(element, out var input) ? input : null,
            ButtonInput = button => Scorpion2Panel.TryGetInput(button, out var input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = Scorpion2Panel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is not null
                ? () => (
                    Scorpion2RamCell.Sum(map.Credit, board.Ram),
                    Scorpion2RamCell.Sum(map.Bank, board.Ram))
                : null,
            CreateAutoplay = map is not null
                ? seed => Scorpion2Autoplay.Seat(board, map, seed)
                : null,
            AutoplayTickCycles = 40000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            UseGameVolume = on =>
            {
                // The flag is set before the report string is built, so the report shows the state
                // after switching.
                board.UseVolumeControl = on;
                // Level 750 permille prints as "75.0%". The mixer gains for the two sound chips
                // are reported in permille.
                return $"level {board.VolumePermille / 10.0:F1}% (pot attenuation {board.VolumeAttenuation} of 31," +
                       $" $2337 override {(board.VolumeOverride ? "on" : "off")}); mixer gains uPD7759 {board.Audio.Gain(board.Nec)}, YM2413 {board.Audio.Gain(board.Fm)} permille";
            },
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Meters = board.Meters,
            Hoppers = () => board.Tubes.Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, 8192, board.LoadRam)
                { SetImage = set.Battery }
        };
    }
}
