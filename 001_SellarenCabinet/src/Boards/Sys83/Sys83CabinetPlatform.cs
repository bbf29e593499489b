/*
 * Builds the Sys83 cabinet. The platform passes the board name and the 2048-byte RAM size to its
 * generic base and creates the board from a set. WireBoard turns the set and board into a
 * CabinetWiring. Entries that read the board are lambdas, so they see its state at each call. The
 * latched-button set is computed once and shared.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Sys83;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Sys83;

/// <summary>
/// The Sys83 board's cabinet, and the 2 KB of RAM the battery backs.
/// </summary>
public sealed class Sys83CabinetPlatform : RamBatteryCabinetPlatform<Sys83BoardSet, Sys83Board>
{
	/// <inheritdoc/>
	public override string Board => "sys83";

	/// <inheritdoc/>
	protected override int RamSize => 2048;

	/// <inheritdoc/>
	protected override Sys83Board CreateBoard(Sys83BoardSet set, byte[] battery, int sampleRate)
		=> set.CreateSys83Board(true, battery, sampleRate);

	/// <inheritdoc/>
	protected override byte[] SetRam(Sys83BoardSet set) => set.Battery;

	/// <inheritdoc/>
	protected override CabinetWiring Wire(Sys83BoardSet set, Sys83Board board) => WireBoard(set, board);

	/// <summary><see cref="Wire"/>, for anything that already holds the set and the board.</summary>
	public static CabinetWiring WireBoard(Sys83BoardSet set, Sys83Board board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);

		// Without an autoplay profile, Money and CreateAutoplay both stay null.
		var autoplay = set.Profile.Autoplay?.ToMap();
		// StripBands is assigned ReelStripTheme.BandsFor itself, so the caller's theme, reel count
		// and reel pass straight through. The placeholder bands use at least three reels, and this
		// wiring sets no Displays entry. Hoppers builds a new reading array from the board's
		// slides on each call.
		return new CabinetWiring
		{
			RomName = set.Name,
			ModelName = set.Name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 16, 6),
			StripBands = ReelStripTheme.BandsFor,
			ControlInput = element => Sys83Panel.TryGetInput(element, out var input) ? input : null,
			ButtonInput = button => Sys83Panel.TryGetInput(button, out var input) ? input : null,
			LatchedInputs = Latched,
			CoinPence = Sys83Panel.Pence,
			InsertCoin = board.InsertCoin,
			CoinMech = board.CoinMech,
			Money = autoplay is null ? null : () =>
			{
				// Credit and bank are summed with AutoplayRamCell from one read of the board's
				// RAM.
				var memory = board.Ram;
				return (AutoplayRamCell.Sum(autoplay.Credit, memory), AutoplayRamCell.Sum(autoplay.Bank, memory));
			},
			CreateAutoplay = autoplay is null ? null : seed => Sys83Autoplay.Seat(board, autoplay, seed),
			AutoplayTickCycles = 20000,
			ReadAudio = (Span<short> buffer) => board.Audio.ReadAudio(buffer),
			ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),

			Meters = board.Meters,
			Hoppers = () => board.Slides.Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin)).ToArray(),
			Battery = new RamBattery(board, 2048, board.LoadRam) { SetImage = set.Battery },
		};
	}

	/// <summary>
	/// The service buttons that are held down rather than pressed once.
	/// </summary>
	private static readonly IReadOnlySet<int> Latched = Sys83Panel.ServiceButtons
		.Where(b => b.Latched)
		.Select(b => b.Input)
		.ToFrozenSet();
}
