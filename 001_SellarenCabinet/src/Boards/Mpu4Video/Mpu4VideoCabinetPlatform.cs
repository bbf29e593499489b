using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Sellaren.Cabinet.Boards.Mpu4;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4Video;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using PanelButton = Sellaren.Layout.ButtonElement;

namespace Sellaren.Cabinet.Boards.Mpu4Video;

/// <summary>
/// The Barcrest MPU4 video cabinet. It reuses the MPU4's panel, reel travel, display map, meters and readouts,
/// and adds the trackball: the cabinet's mouse input becomes a signed roll each frame.
/// </summary>
public sealed class Mpu4VideoCabinetPlatform : ICabinetPlatform
{
	private const int ReelPositionsPerTurn = 16;
	private const int StepsPerPosition = 6;
	private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet<string>(["autoplay"], StringComparer.Ordinal);
	private static readonly IReadOnlySet<int> Latched = FrozenSet.ToFrozenSet(
		[.. Mpu4Panel.ServiceButtons.Where(static b => b.Latched).Select(static b => b.Input)]);

	public IBoardReadouts Readouts { get; } = new Mpu4Readouts();
	public string Board => "mpu4video";
	public IReadOnlySet<string> Views => AllViews;
	public string? SettingsPage => null;  //  no settings book - service checks are the front panel

	/// <inheritdoc cref="ICabinetPlatform.Boot"/>
	public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
	{
		var mpu4 = (Mpu4VideoBoardSet)set;
		string? notice = null;
		// Same rule as the MPU4: a wrong-sized save is dropped and the boot falls back to the
		// set's battery or cold.
		if (battery != null && battery.Length != 2048)
		{
			notice = $"The saved battery is {battery.Length} bytes, not the board's {2048}; " + (mpu4.Battery == null
				? "starting cold." : "starting from the set's own.");
			battery = null;
		}
		IBoard board = mpu4.CreateMpu4VideoBoard(audio: true, battery, dataLogger: false);
		return new(board, Restored: battery != null || mpu4.Battery != null, BatteryNotice: notice);
	}

	/// <inheritdoc cref="ICabinetPlatform.Wire"/>
	public CabinetWiring Wire(IBoardSet set, IBoard board) =>
		CabinetMoney.Apply(WireBoard((Mpu4VideoBoardSet)set, (Mpu4VideoBoard)board), this, set, board);

	/// <summary>Wires a booted MPU4 video board for the cabinet - the MPU4's reel/panel pipeline reused with
	/// the video board's trackball, credit read and board state.</summary>
	public static CabinetWiring WireBoard(Mpu4VideoBoardSet set, Mpu4VideoBoard board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);
		var map = set.Profile.Autoplay?.ToMap();
		Mpu4VideoBattery battery = new(board, set.MeterReadings) { SetImage = set.Battery };
		IReadOnlyList<Mpu4CoinPattern> coins = Mpu4CoinMechs.Patterns(set.Profile.CoinMech);
		return new()
		{
			RomName = set.Name,
			ModelName = set.Name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), ReelPositionsPerTurn, StepsPerPosition),
			StripBands = ReelStripTheme.BandsFor,
			ControlInput = element => Mpu4Panel.TryGetInput(element, out int input) ? input : null,
			ButtonInput = button => Mpu4Panel.TryGetInput(button, out int input) ? input : null,
			LatchedInputs = Latched,
			// the trackball's roll from raw mouse deltas; null when the board has no trackball
			RollTrackball = board.Trackball is { } ball
				? (right, down) => ball.Roll(board.Cycles, -right, -down) : null,
			CoinPence = coin => coins.Any(c => c.Denomination == coin) ? Mpu4Panel.Pence(coin) : null,
			InsertCoin = board.Main.InsertCoin,
			CoinMech = board.Main.CoinMech,
			Currency = Mpu4CoinMechs.Currency(set.Profile.CoinMech),
			// the credit byte in RAM times the map's credit unit
			Money = map == null ? null : () => (board.Main.Ram[map.CreditAddress] * map.CreditUnitPence, null),
			CreateAutoplay = map == null ? null : seed => Mpu4VideoAutoplay.Seat(board, map, seed),
			AutoplayTickCycles = Mpu4VideoAutoplay.TickCycles,
			ReadAudio = buffer => board.Audio.ReadAudio(buffer),
			ReelTravel = () => [.. board.Reels.Select(static r => r.Position)],
			Displays = static _ => Mpu4CabinetPlatform.Displays,
			Meters = board.Main.Meters,
			Hoppers = () => board.Main.Hopper is { } hopper
				? [new(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin)]
				: Array.Empty<HopperReading>(),
			TargetPercent = () => battery.TargetPercent,
			BoardState = board.CurrentFrame,
			Battery = battery,
		};
	}
}
