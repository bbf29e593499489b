using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu6;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mpu6;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Mpu6;

/// <summary>
/// The mpu6 platform: wires the core board object's sound, displays, reels, switches, money
/// and battery into the cabinet shell, built from the Layout.Boards.Mpu6.Mpu6BoardSet
/// reference data the importer emits.
/// </summary>
public sealed class Mpu6CabinetPlatform : ICabinetPlatform
{
	/// <summary>The alphanumeric display's channel.</summary>
	public const int AlphaChannel = 0;
	/// <summary>The first LED board's channel; the rest follow in order.</summary>
	public const int FirstLedChannel = 1;
	/// <summary>
	/// There are eight digits per LED board. A snapshot of 20 digits gives two boards, and its last
	/// four digits are left unmapped.
	/// </summary>
	public const int LedDigits = 8;

	private const int ReelPositionsPerTurn = 16;
	private const int StepsPerPosition = 6;

	/// <summary>The most LED boards a display map is built for.</summary>
	private const int MaxMuxBoards = 16;
	/// <summary>
	/// Switch indices are mux * 16 + bit, so mux 2, bit 5 gives 37. ControlInput and PowerOnPresses
	/// both use this.
	/// </summary>
	private const int SwitchesPerMux = 16;

	/// <summary>The displays paired with each count of LED boards, so only what a set drives is wired.</summary>
	private static readonly DisplayMap[] MapsByBoards =
		Enumerable.Range(0, MaxMuxBoards + 1).Select(BuildMap).ToArray();

	private static readonly FrozenSet<string> AllViews = FrozenSet.ToFrozenSet(
		["autoplay", "hopper-top-up"], StringComparer.Ordinal);

	/// <summary>
	/// The board key: the importer maps each set to its own artwork and reel themes.
	/// </summary>
	public string Board => "mpu6";

	public IReadOnlySet<string> Views => AllViews;

	/// <summary>None: mpu6 has no settings page.</summary>
	public string SettingsPage => null;

	/// <summary>The display map for a board carrying <paramref name="ledCount"/> LED digits: the alpha display and one map per LED board.</summary>
	public static DisplayMap DisplaysFor(int ledCount)
		=> MapsByBoards[Math.Clamp(ledCount / LedDigits, 0, MaxMuxBoards)];

	public CabinetBoot Boot(IBoardSet set, byte[] battery, int sampleRate)
	{
		var mpu6 = (Mpu6BoardSet)set;
		// Without factory RAM, a board with no battery starts cold and the boot reports it as not
		// seeded.
		var powerOnSeeded = mpu6.FactoryRam != null;
		if (battery == null)
		{
			return new CabinetBoot(mpu6.CreateMpu6Board(null, mpu6.FactoryRam), powerOnSeeded, null);
		}
		try
		{
			// A saved battery always counts as seeded, and the factory RAM is not passed with it.
			return new CabinetBoot(mpu6.CreateMpu6Board(battery, null), true, null);
		}
		catch (Exception ex)
		{
			// An image this build no longer reads (a format change, or a file from another
			// game) is not a reason to refuse to start.
			var board = mpu6.CreateMpu6Board(null, mpu6.FactoryRam);
			// The fallback repeats the no-battery boot, and the message says which start was
			// taken.
			return new CabinetBoot(board, powerOnSeeded, $"The saved state was not usable ({ex.Message}); " +
				(powerOnSeeded ? "starting from the set's own RAM" : "starting cold") + ".");
		}
	}

	/// <summary>
	/// The board's own wiring passes through CabinetMoney.Apply before the shell gets it.
	/// </summary>
	public CabinetWiring Wire(IBoardSet set, IBoard board)
		=> CabinetMoney.Apply(WireBoard((Mpu6BoardSet)set, (Mpu6Board)board), this, set, board);

	/// <summary>
	/// Builds the wiring for one Mpu6 board. Public so a test can build the wiring and drive it without
	/// a window; everything matches what the shell would use.
	/// </summary>
	public static CabinetWiring WireBoard(Mpu6BoardSet set, Mpu6Board board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);
		var settings = set.Settings;
		var romName = settings.RomName ?? "mpu6";
		// This is whole cycles per millisecond, truncated. A 4 MHz core gives 4000, so a press at
		// 250 ms starts at cycle 1,000,000.
		var cyclesPerMs = board.Peripherals.CoreClockHz / 1000;
		// When autoplay has credit cells, the Money reader uses them ahead of the settings' money
		// cells. With no bank cells, the bank reads as null.
		var autoplay = settings.Autoplay;
		return new CabinetWiring
		{
			RomName = romName,
			ModelName = settings.ModelName ?? romName,
			ReadAudio = buffer => board.Audio.ReadAudio(buffer),
			// Five placeholder reels of sixteen positions, six steps to a position.
			ReelBands = ReelBands.Placeholder(5, ReelPositionsPerTurn, StepsPerPosition),
			StripBands = Mpu6ReelStrips.BandsFor,
			// A panel element maps to its mux and bit in the switch matrix.
			ControlInput = element => Mpu6Switches.TryGetSwitch(element, out var mux, out var bit)
				&& bit >= 0 && bit < SwitchesPerMux ? mux * SwitchesPerMux + bit : null,
			// A cabinet button maps to its switch-matrix bit.
			ButtonInput = button => Mpu6Inputs.TryGetSwitchBit(button, out var inputBit)
				? inputBit : null,
			// The set's first-boot presses are timed in milliseconds, so convert to core cycles.
			PowerOnPresses = settings.FirstBootPresses.Select(p => new TimedPress(
				p.Mux * SwitchesPerMux + p.Bit, p.StartMs * cyclesPerMs,
				p.HoldMs * cyclesPerMs, true)).ToArray(),
			CoinPence = Mpu6Inputs.Pence,
			InsertCoin = pence => Mpu6Inputs.TryGetCoinCode(pence, out var code)
				? board.CcTalkBuses[1]?.CoinMech?.InsertCoin(code, board.Cycles) ?? false : false,
			// Money comes in over the ccTalk buses: the coin mech on bus 1, then the note
			// validator on bus 3.
			CoinAcceptors = [.. MoneyIn(board)],
			InsertNoteInput = note => Mpu6Inputs.TryGetNoteCode((int)note, out var code)
				? board.CcTalkBuses[3]?.NoteValidator?.InsertNote(code) ?? false : false,
			// Read the credit and bank back from the board's RAM cells the import found.
			Money = autoplay != null && autoplay.Credit.Count > 0
				? () => (Mpu6RamCell.Sum(autoplay.Credit, board),
					autoplay.Bank.Count > 0 ? Mpu6RamCell.Sum(autoplay.Bank, board) : null)
				: settings.MoneyCredit.Count > 0
				? () => (Mpu6RamCell.Sum(settings.MoneyCredit, board),
					settings.MoneyBank.Count > 0 ? Mpu6RamCell.Sum(settings.MoneyBank, board) : null)
				: null,
			CreateAutoplay = autoplay == null ? null : seed => new Mpu6Autoplay(board, autoplay, seed),
			FreshAutoplayEachEngagement = true,
			// The first reel board's travel counts, when there is one.
			ReelTravel = () => board.ReelBoards.Count > 0 ? board.ReelBoards[0].Travels : null,
			// The alpha display plus one LED board per eight digits the snapshot carries.
			Displays = snapshot => DisplaysFor(snapshot.Leds.Length),
			Battery = new Mpu6Battery(board)
			{
				// A fresh board with nothing saved starts from the set's factory RAM.
				SetImage = set.FactoryRam,
			},
			// One hopper, read from the board.
			Hoppers = () => [new HopperReading(((IBoard)board).HopperCoinsPaid, false, 100)],
			Tasks = new Dictionary<string, Func<ICabinetTask>>(StringComparer.Ordinal)
			{
				["hopper-top-up"] = () => new Mpu6HopperTopUp(board),
			},
		};
	}

	/// <summary>
	/// Yields only the devices the board has: the coin mech on bus 1 first, then the note validator
	/// on bus 3 wrapped for cash-in. The sequence is empty when neither exists.
	/// </summary>
	private static IEnumerable<ICoinAcceptor> MoneyIn(Mpu6Board board)
	{
		var mech = board.CcTalkBuses[1]?.CoinMech;
		if (mech != null)
			yield return mech;
		var validator = board.CcTalkBuses[3]?.NoteValidator;
		if (validator != null)
			yield return new CcTalkNoteCashIn(validator);
	}

	/// <summary>
	/// LED board n covers digits n*8 to n*8+7 on channel 1+n, and the alpha display is always
	/// channel 0. Maps exist for 0 to 16 boards, which is why DisplaysFor clamps to that range.
	/// </summary>
	private static DisplayMap BuildMap(int boards)
	{
		var sources = new Dictionary<int, SegmentSource>
		{
			[AlphaChannel] = new SegmentSource(0, 0, Mpu6SegmentFont.Alpha, false),
		};
		for (var ledBoard = 0; ledBoard < boards; ledBoard++)
			sources[FirstLedChannel + ledBoard] = new SegmentSource(ledBoard * LedDigits, LedDigits, null, false);
		return new DisplayMap(sources, null);
	}
}
