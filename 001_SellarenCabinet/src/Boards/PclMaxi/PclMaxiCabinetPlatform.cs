using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.PclMaxi;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.PclMaxi;

/// <summary>
/// PCL_Maxi wiring: the 64-byte NVRAM battery, a single 7-segment display, reels and
/// meters; coins are not wired.
/// </summary>
public sealed class PclMaxiCabinetPlatform : RamBatteryCabinetPlatform<
	PclMaxiBoardSet, PclMaxiBoard>
{
	// PCL_Maxi has a single 7-segment display.
	private static readonly DisplayMap Digits = new(new Dictionary<int, SegmentSource>
	{
		[0] = new SegmentSource(0, 2)
	});

	/// <summary>The board key whose artwork and reel themes this serves.</summary>
	public override string Board => "pclmaxi";

	public override IReadOnlySet<string> Views => NoViews;

	/// <summary>
	/// The battery image is 64 bytes. The RamBattery in WireBoard is built with the same size, so
	/// change both together.
	/// </summary>
	protected override int RamSize => 64;

	static readonly FrozenSet<string> NoViews = FrozenSet.ToFrozenSet(
		Array.Empty<string>(), StringComparer.Ordinal);

	protected override PclMaxiBoard CreateBoard(PclMaxiBoardSet set, byte[] battery, int sampleRate)
		=> set.CreatePclMaxiBoard(true, battery, sampleRate);

	protected override byte[] SetRam(PclMaxiBoardSet set) => set.Battery;

	protected override CabinetWiring Wire(PclMaxiBoardSet set, PclMaxiBoard board)
		=> WireBoard(set, board);

	/// <summary>
	/// Builds the wiring for one PCL_Maxi board. Public so a test can build wiring over a
	/// board and drive it without a window; everything is forwarded, so the engine behaves
	/// exactly as when the shell builds it.
	/// </summary>
	public static CabinetWiring WireBoard(PclMaxiBoardSet set,
		PclMaxiBoard board)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(board);
		return new CabinetWiring
		{
			RomName = set.Name,
			ModelName = set.Name,
			ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 20, 24),
			StripBands = (theme, reelCount, reel) =>
				ReelStripTheme.BandsFor(theme, reelCount, reel, 480),
			ControlInput = PclMaxiPanel.Input,
			ButtonInput = PclMaxiPanel.Input,
			CoinPence = static _ => null,
			InsertCoin = static _ => false,
			ReadAudio = (Span<short> buffer) => board.Audio.ReadAudio(buffer),
			ReelTravel = () => board.Reels.Select(static r => r.Position).ToArray(),
			Displays = static _ => Digits,
			Meters = board.MeterBank,
			Battery = new RamBattery(board, 64, board.LoadNvram)
			{
				// A board with nothing saved starts from the set's own battery image.
				SetImage = set.Battery,
			},
		};
	}
}
