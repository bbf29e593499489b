/*
 * Adapts the Sys80 board to the cabinet. Sys80CabinetPlatform creates the board, and WireBoard
 * builds its CabinetWiring, whose Battery is a Sys80Battery over that same board. The battery
 * captures and restores the board's 4096-byte RAM image and resets the board after each load. It
 * keeps no companion files. Reel band sizes come from the board's own reels rather than from the
 * profile.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys80;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Sys80;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Sys80;

/// <summary>
/// The Sys80's view of its battery-backed RAM.
/// </summary>
public sealed class Sys80Battery(Sys80Board board) : ICabinetBattery
{
	private readonly Sys80Board _board = board ?? throw new ArgumentNullException(nameof(board));

	/// <inheritdoc/>
	public byte[] Capture() => _board.Ram.ToArray();

	/// <inheritdoc/>
	public string? Restore(ReadOnlySpan<byte> image)
	{
		// Only an image of exactly 4096 bytes is accepted. Any other length returns a message and
		// leaves RAM and board state untouched.
		if (image.Length != 4096)
			return $"it is {image.Length} bytes, not the board's 4096.";

		_board.LoadRam(image);
		// The board is reset after every accepted load, and the null return signals success.
		_board.Reset();
		return null;
	}

	/// <inheritdoc/>
	public void ClearAndReset()
	{
		// An empty image goes to LoadRam, followed by a reset, in the same order as Restore.
		_board.LoadRam([]);
		_board.Reset();
	}

	/// <inheritdoc/>
	public void LoadCompanions(string batteryPath) { }

	/// <inheritdoc/>
	public object? CaptureCompanions() => null;

	/// <inheritdoc/>
	public void WriteCompanions(string batteryPath, object? captured) { }
}

/// <summary>
/// The Sys80 board's cabinet, and the 4 KB of RAM the battery backs.
/// </summary>
public sealed class Sys80CabinetPlatform : RamBatteryCabinetPlatform<Sys80BoardSet, Sys80Board>
{
	/// <inheritdoc/>
	public override string Board => "sys80";

	/// <inheritdoc/>
	public override long MoneyRamBase => 0x3000;

	/// <inheritdoc/>
	protected override int RamSize => 4096;

	/// <inheritdoc/>
	protected override Sys80Board CreateBoard(Sys80BoardSet set, byte[] battery, int sampleRate)
		=> set.CreateSys80Board(true, battery, sampleRate);

	/// <inheritdoc/>
	protected override CabinetWiring Wire(Sys80BoardSet set, Sys80Board board) => WireBoard(set, board);

	/// <summary><see cref="Wire"/>, for anything that already holds the set and the board.</summary>
	public static CabinetWiring WireBoard(Sys80BoardSet set, Sys80Board board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);

		var profile = set.Profile;
		var autoplay = profile.Autoplay?.ToMap();
		// With no reels, 96 positions per revolution is assumed. StripBands uses the same 96 when
		// the reel index is out of range.
		var perReel = board.Reels.Count > 0 ? board.Reels[0].PositionsPerRevolution : 96;
		// Band length is perReel / 16, floored at 1: 96 positions give 6, and 10 positions give 1
		// instead of 0. The bank half of Money is null when the autoplay map lists no bank cells.
		return new CabinetWiring
		{
			RomName = set.Name,
			ModelName = set.Name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, Math.Max(1, perReel / 16)),
			StripBands = (theme, reelCount, reel) =>
				ReelStripTheme.BandsFor(theme, reelCount, reel,
					reel >= 0 && reel < board.Reels.Count ? board.Reels[reel].PositionsPerRevolution : 96),
			ControlInput = element => Sys80Panel.Input(element, profile),
			ButtonInput = button => Sys80Panel.Input(button, profile),
			CoinPence = coin =>
			{
				// A coin whose pence value is zero or below maps to null instead of a number.
				var pence = Sys80Panel.Pence(coin);
				return pence > 0 ? pence : null;
			},
			InsertCoin = board.InsertCoin,
			CoinMech = board.CoinMech,
			Money = autoplay is null ? null : () =>
				(Sys80RamCell.Sum(autoplay.Credit, board.Ram),
					autoplay.Bank.Count == 0 ? null : Sys80RamCell.Sum(autoplay.Bank, board.Ram)),
			LatchedInputs = new HashSet<int> { 3 },

			CreateAutoplay = autoplay is null ? null : seed => Sys80Autoplay.Seat(board, autoplay, seed),
			AutoplayTickCycles = 50000,
			ReadAudio = (Span<short> buffer) => board.Audio.ReadAudio(buffer),

			ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
			Displays = _ => Displays,

			Meters = board.Meters,
			Battery = new Sys80Battery(board),
		};
	}

	/// <summary>The display map the wiring hands out.</summary>
	public static DisplayMap Displays { get; } = new(
		new Dictionary<int, SegmentSource> { [0] = new SegmentSource(0, 16, null, false) },
		null);
}
