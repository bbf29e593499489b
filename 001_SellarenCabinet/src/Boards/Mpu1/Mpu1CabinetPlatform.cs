using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu1;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Mpu1;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Mpu1;

/// <summary>
/// Cabinet platform for the MPU1, with no views and no settings page. It checks the battery size
/// itself instead of leaving that to a base class.
/// </summary>
public sealed class Mpu1CabinetPlatform : ICabinetPlatform
{
    private static readonly FrozenSet<string> NoViews = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);

    public string Board => "mpu1";

    public IReadOnlySet<string> Views => NoViews;

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        Mpu1BoardSet mpu1 = (Mpu1BoardSet)set;
        string? problem = null;
        if (battery is not null && battery.Length != 128)
        {
            // The MPU1's whole memory is 128 bytes; a table of any other size does not fit it.
            // Say so, and start from the set's own.
            problem = $"The saved battery is {battery.Length} bytes, not the board's {128}; starting from the set's own.";
            battery = null;
        }
        Mpu1Board board = mpu1.CreateMpu1Board(audio: true, battery: battery, sampleRate: sampleRate);
        // Restored is true whenever the set carries its own image, even after a wrong-sized save
        // was dropped.
        return new CabinetBoot(board, Restored: battery is not null || mpu1.Battery is not null, problem);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((Mpu1BoardSet)set, (Mpu1Board)board), this, set, board);

    /// <summary>The wiring for a board, separated out for testing.</summary>
    public static CabinetWiring WireBoard(Mpu1BoardSet set, Mpu1Board board)
    {
        ArgumentNullException.ThrowIfNull(set, nameof(set));
        ArgumentNullException.ThrowIfNull(board, nameof(board));
        // NumberStyles.None refuses signs and spaces, so "-1" or " 3" maps to no button.
        // ButtonInput maps nothing. Reel travel is scaled from the reel's stops onto the 400 steps
        // the strip bands use, so travel 5 on a 20-stop reel reads 100. Hoppers always reports two
        // readings, the cash slide first.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 20, 20),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),
            // The button's input is its number, when it is one of the board's twelve.
            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out int button) && button < 12 ? button : null,
            ButtonInput = _ => null,
            // Only 5p, 10p and 50p coins are taken.
            CoinPence = coin => Sellaren.Core.Money.CoinDenominations.Pence(coin) is 5 or 10 or 50
                ? Sellaren.Core.Money.CoinDenominations.Pence(coin)
                : null,
            InsertCoin = board.InsertCoin,
            CoinAcceptors = [.. board.CoinSlots],
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => (int)Math.Round(r.Travel * 400d / r.Stops)).ToArray(),
            Meters = board.Meters,
            // The cash slide and the token slide.
            Hoppers = () => new[]
            {
                new HopperReading(board.CashSlide.CoinsPaid, board.CashSlide.MotorRunning, board.CashSlide.Settings.PencePerCoin),
                new HopperReading(board.TokenSlide.CoinsPaid, board.TokenSlide.MotorRunning, board.TokenSlide.Settings.PencePerCoin),
            },
            Battery = new RamBattery(board, 128, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
