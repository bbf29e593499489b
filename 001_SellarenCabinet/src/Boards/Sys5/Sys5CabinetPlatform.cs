/*
 * Builds the Sys5 cabinet. The platform gives its generic base the board name, money base and
 * 16384-byte RAM size, and creates the board from a board set. WireBoard then turns the set and
 * board into a CabinetWiring of values and delegates. Most wiring entries are lambdas over the
 * live board, so each call reads the board's current state. The latched-button set and the display
 * map are static, built once and shared by every wiring.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys5;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Sys5;

/// <summary>
/// The Sys5 board's cabinet, and the 16 KB of RAM the battery backs.
/// </summary>
public sealed class Sys5CabinetPlatform : RamBatteryCabinetPlatform<Sys5BoardSet, Sys5Board>
{
	/// <inheritdoc/>
	public override string Board => "sys5";

	/// <inheritdoc/>
	public override long MoneyRamBase => 0x40000;

	/// <inheritdoc/>
	protected override int RamSize => 16384;

	/// <inheritdoc/>
	protected override Sys5Board CreateBoard(Sys5BoardSet set, byte[] battery, int sampleRate)
		=> set.CreateSys5Board(true, battery, sampleRate);

	/// <inheritdoc/>
	protected override byte[] SetRam(Sys5BoardSet set) => set.Battery;

	/// <inheritdoc/>
	protected override CabinetWiring Wire(Sys5BoardSet set, Sys5Board board) => WireBoard(set, board);

	/// <summary><see cref="Wire"/>, for anything that already holds the set and the board.</summary>
	public static CabinetWiring WireBoard(Sys5BoardSet set, Sys5Board board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);

		// A null autoplay profile leaves both Money and CreateAutoplay null, so a set without one
		// gets no money readout and no autoplay.
		var autoplay = set.Profile.Autoplay?.ToMap();
		var start = set.Profile.StartInput;
		// The placeholder bands use at least three reels, so a profile giving 0 or 2 reels still
		// yields 3. StripBands pins the fourth BandsFor argument to 200. Hoppers and ReelTravel
		// build a new array on every call.
		return new CabinetWiring
		{
			RomName = set.Name,
			ModelName = set.Name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 20, 10),
			StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 200),
			ControlInput = element => Sys5Panel.TryGetInput(element, start, out var input) ? input : null,
			ButtonInput = button => Sys5Panel.TryGetInput(button, start, out var input) ? input : null,
			LatchedInputs = Latched,
			CoinPence = Sys5Panel.Pence,
			InsertCoin = board.InsertCoin,
			CoinMech = board.CoinMech,

			// Credit and bank together.
			Money = autoplay is null ? null : () =>
			{
				// The RAM is fetched once per call, and both the credit and the bank sums are
				// taken from that same reference.
				var memory = board.Ram;
				return (Sys5RamCell.Sum(autoplay.Credit, memory), Sys5RamCell.Sum(autoplay.Bank, memory));
			},
			CreateAutoplay = autoplay is null ? null : seed => Sys5Autoplay.Seat(board, autoplay, seed),
			AutoplayTickCycles = Sys5Autoplay.TickCycles,
			ReadAudio = (Span<short> buffer) => board.Audio.ReadAudio(buffer),
			ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
			Displays = _ => Displays,

			Meters = board.MeterBank,
			Hoppers = () => board.Tubes.Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin)).ToArray(),
			Battery = new RamBattery(board, 16384, board.LoadRam) { SetImage = set.Battery },
		};
	}

	/// <summary>
	/// The service buttons that are held down rather than pressed once.
	/// </summary>
	private static readonly IReadOnlySet<int> Latched = Sys5Panel.ServiceButtons
		.Where(b => b.Latched)
		.Select(b => b.Input)
		.ToFrozenSet();

	/// <summary>The display map the wiring hands out.</summary>
	public static DisplayMap Displays { get; } = new(
		new Dictionary<int, SegmentSource> { [0] = new SegmentSource(0, 16, null, false) },
		null);
}
