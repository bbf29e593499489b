using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using PanelButton = Sellaren.Layout.ButtonElement;

namespace Sellaren.Cabinet.Boards.Mpu4;

/// <summary>
/// The Barcrest MPU4 mechanical cabinet: battery-backed RAM, the credit display, the meters, the coin acceptor
/// and service door on the input matrix the front panel uses, the hopper, and the stepper reels.
/// </summary>
public sealed class Mpu4CabinetPlatform : ICabinetPlatform
{
	/// <summary>How long the service door reads shut at boot, in CPU cycles.</summary>
	public const long DoorHoldCycles = 8_600_000;

	/// <summary>The reel's detent count, for the boot spin's strip bands. The MPU4 stepper turns 96 steps a
	/// revolution = 16 positions at 6 steps each; the strip has as many rows.</summary>
	private const int ReelPositionsPerTurn = 16;
	private const int StepsPerPosition = 6;

	/// <summary>The cabinet views this platform offers.</summary>
	private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet<string>(["autoplay"], StringComparer.Ordinal);

	/// <summary>The service buttons a latched report answers.</summary>
	private static readonly IReadOnlySet<int> Latched = FrozenSet.ToFrozenSet(
		[.. Mpu4Panel.ServiceButtons.Where(static b => b.Latched).Select(static b => b.Input)]);

	/// <summary>The MPU4's credit display: one segment source, register 0, eight digits wide.</summary>
	public static DisplayMap Displays { get; } = new(
		new Dictionary<int, SegmentSource> { [1] = new(Offset: 0, Count: 8) });

	public IBoardReadouts Readouts { get; } = new Mpu4Readouts();
	public string Board => "mpu4";
	public IReadOnlySet<string> Views => AllViews;
	public string? SettingsPage => null; // the early ROMs have no settings book

	/// <inheritdoc cref="ICabinetPlatform.Boot"/>
	public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
	{
		var mpu4 = (Mpu4BoardSet)set;
		string? notice = null;
		// A battery of the wrong size is dropped, not trimmed, so the board boots from the set's
		// own image or cold. The notice says which, going by whether the set has a battery.
		if (battery != null && battery.Length != 2048)
		{
			notice = $"The saved battery is {battery.Length} bytes, not the board's {2048}; " + (mpu4.Battery == null
				? "starting cold." : "starting from the set's own.");
			// Clearing it means Restored below counts only a save that fits, or the set's own
			// battery.
			battery = null;
		}
		IBoard board = mpu4.CreateMpu4Board(audio: true, battery, sampleRate);
		return new(board, Restored: battery != null || mpu4.Battery != null, BatteryNotice: notice);
	}

	/// <inheritdoc cref="ICabinetPlatform.Wire"/>
	public CabinetWiring Wire(IBoardSet set, IBoard board) =>
		CabinetMoney.Apply(WireBoard((Mpu4BoardSet)set, (Mpu4Board)board), this, set, board);

	/// <summary>Wires a booted MPU4 board for the cabinet from the parts of its board set: name, profile,
	/// imported meter readings and saved battery.</summary>
	public static CabinetWiring WireBoard(Mpu4BoardSet set, Mpu4Board board)
	{
		ArgumentNullException.ThrowIfNull(set);
		return WireBoard(set.Name, set.Profile, board, set.MeterReadings, set.Battery);
	}

	/// <summary>The wiring behind both the run and the bundle-free <c>--mpu4rom</c> path: the same wiring as a game
	/// set's run, given the parts a set would supply. A non-empty <paramref name="setRam"/> stands in for what the
	/// set had saved.</summary>
	public static CabinetWiring WireBoard(string name, Mpu4Profile profile, Mpu4Board board,
		Mpu4MeterReadings? meterReadings = null, byte[]? setRam = null)
	{
		ArgumentNullException.ThrowIfNull(name); ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(board);
		var money = new Mpu4CabinetMoney(profile);
		var map = profile.Autoplay?.ToMap();
		Mpu4Battery battery = new(board, meterReadings) { SetImage = setRam };
		IReadOnlyList<Mpu4CoinPattern> coins = Mpu4CoinMechs.Patterns(profile.CoinMech);
		return new()
		{
			RomName = name,
			ModelName = name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, profile.Reels), ReelPositionsPerTurn, StepsPerPosition),
			StripBands = ReelStripTheme.BandsFor,
			ControlInput = static element => Mpu4Panel.TryGetInput(element, out int input) ? input : null,
			ButtonInput = static button => Mpu4Panel.TryGetInput(button, out int input) ? input : null,
			LatchedInputs = Latched,
			PowerOnPresses = [new(M4PanelMap.InDoor, 0, DoorHoldCycles, ColdStartOnly: false)],
			CoinPence = coin => coins.Any(c => c.Denomination == coin) ? Mpu4Panel.Pence(coin) : null,
			InsertCoin = board.InsertCoin,
			CoinMech = board.CoinMech, Currency = Mpu4CoinMechs.Currency(profile.CoinMech),
			Money = () => money.Read(board.Ram),
			CreateAutoplay = map == null ? null : seed => Mpu4Autoplay.Seat(board, map, seed),
			AutoplayTickCycles = Mpu4Autoplay.TickCycles,
			ReadAudio = buffer => board.Audio.ReadAudio(buffer),
			ReelTravel = () => [.. board.Reels.Select(static r => r.Position)],
			Displays = static _ => Displays,
			Meters = board.Meters,
			MeterPence = MeterPence(profile),
			Hoppers = () => board.Hopper is { } hopper
				? [new(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin)]
				: Array.Empty<HopperReading>(),
			TargetPercent = () => battery.TargetPercent,
			Battery = battery,
		};
	}

	/// <summary>The pence per step of each meter: ten pence a step, with the cash-out meter at the profile's own
	/// figure; null when the profile gives none.</summary>
	public static IReadOnlyList<int> MeterPence(Mpu4Profile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		// With no cash-out figure the result is null, and the readouts then fall back to ten pence
		// a step on every meter.
		if (profile.CashOutMeterPence is not int cashOut) return null!;
		// There are eight meters at ten pence a step; only the cash-out entry is overwritten.
		int[] readings = Enumerable.Repeat(10, 8).ToArray();
		readings[1] = cashOut;   // index 0 money in, 1 money out
		return readings;
	}
}

/// <summary>The MPU4 reading: the cash-in and cash-out meters, each meter's steps times its pitch.</summary>
public sealed class Mpu4Readouts : IBoardReadouts
{
	public DiagnosticsReadings Read(CabinetFrame frame)
	{
		ArgumentNullException.ThrowIfNull(frame);
		return new DiagnosticsReadings
		{
			CashMeter = Meter(frame, 0),
			CashOut = Meter(frame, 1),
			TargetPercent = frame.TargetPercent ?? 0,
		}.WithTally(frame);
	}

	/// <summary>One meter's face: the channel's count times the meter's pitch, the ten-pence steps divided
	/// out.</summary>
	private static int? Meter(CabinetFrame frame, int meter)
	{
		long[] counts = frame.MeterCounts;
		// A meter index past the frame's channels reads null rather than zero.
		if (meter >= counts.Length) return null;
		// A missing or short pitch list, or a pitch of zero or less, counts as ten pence, so the
		// face equals the raw count.
		int pence = frame.MeterPence is { } pitch && meter < pitch.Count && pitch[meter] > 0 ? pitch[meter] : 10;
		// The product is taken in long and capped at int.MaxValue. For example, 250 steps at 20
		// pence give 250 * 20 / 10 = 500.
		return (int)Math.Min(int.MaxValue, counts[meter] * pence / 10);
	}
}
