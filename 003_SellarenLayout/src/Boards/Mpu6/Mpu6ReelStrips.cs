using Sellaren.Core.Reels;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>
/// Per-reel strip bands from the production ReelStripTheme section, generalised to any reel size.
/// </summary>
public static class Mpu6ReelStrips
{
	/// <summary>The half-step counter's full range: each reel turn runs 0…95, restarting at 0.</summary>
	public const int HalfStepsPerTurn = 96;

	/// <summary>The strip draws this many half-steps ahead of the target stop.</summary>
	public const int DrawLead = -1;

	/// <summary>Reel <i>r</i>'s stop <i>s</i> looks up its art at <c>ReelStripTheme[10000 + r*100 + s]</c>.</summary>
	public const int KeyBase = 10_000;

	/// <summary>Each reel's block of theme keys is this wide, so a reel may have up to 100 stops.</summary>
	public const int KeysPerReel = 100;

	/// <summary>The theme key reel <paramref name="reel"/>'s stop <paramref name="stop"/> looks up.</summary>
	public static int ThemeKey(int reel, int stop) => KeyBase + reel * KeysPerReel + stop;

	/// <summary>Half-steps per stop for a reel of this size, or 0 when it cannot divide the 96-count turn evenly.</summary>
	public static int StepsPerStop(int stops) => stops <= 0 || HalfStepsPerTurn % stops != 0
		? 0
		: HalfStepsPerTurn / stops;

	/// <summary>The leading run of consecutive keys, which is the reel's stop count.</summary>
	/// <param name="theme">The production ReelStripTheme.</param>
	/// <param name="reel">The reel index.</param>
	public static int StopsFor(IReadOnlyDictionary<int, string> theme, int reel)
	{
		ArgumentNullException.ThrowIfNull(theme);
		// Counting stops at the first missing key, so a gap ends the strip and any later keys are
		// ignored; no key at stop 0 gives 0 stops. The cap of 100 keeps the scan inside this
		// reel's own key block.
		var stops = 0;
		while (stops < KeysPerReel && theme.ContainsKey(ThemeKey(reel, stops))) stops++;
		return stops;
	}

	/// <summary>Resolve a reel's strip theme into its 96-half-step bands.</summary>
	/// <param name="theme">The production ReelStripTheme.</param>
	/// <param name="reelCount">How many reels the layout has — the 4 a Polo cabinet carries, or the 5 a 5-reel WHD cabinet does.</param>
	/// <param name="reel">0-based reel index.</param>
	public static ReelBands BandsFor(IReadOnlyDictionary<int, string> theme, int reelCount, int reel)
		=> BandsFor(theme, reelCount, reel, HalfStepsPerTurn);

	/// <summary>Resolve a reel's strip theme into bands over a turn of <paramref name="stepsPerTurn"/> steps.</summary>
	/// <param name="theme">The production ReelStripTheme.</param>
	/// <param name="reelCount">How many reels the layout has.</param>
	/// <param name="reel">0-based reel index.</param>
	/// <param name="stepsPerTurn">The steps one full reel turn counts.</param>
	public static ReelBands BandsFor(IReadOnlyDictionary<int, string> theme, int reelCount, int reel, int stepsPerTurn)
	{
		// The stop count comes only from the theme's run of keys, never from reelCount.
		var stops = StopsFor(theme, reel);
		// Worked order for 4 stops: byStop holds the keys of strip positions 0, 3, 2, 1, so stop 0
		// always keeps position 0. With 0 stops the array is empty and the loop never runs, so the
		// modulo never divides by zero.
		var byStop = new int[stops];
		// Stop s (in cabinet orientation) shows strip position (stops - s) mod stops — see
		// REEL_STOP_ORIENTATION in __init__.py. ReelStripTheme.Band's own `(stop + 1) % stopCount`
		// mapping is the fruit-machine-probe rig's orientation, not this cabinet's; feeding it the
		// reverse order anchors it to the right key of this cabinet's strip.
		for (var s = 0; s < stops; s++) byStop[s] = ThemeKey(reel, (stops - s) % stops);
		return ReelStripTheme.Band(byStop, reelCount, reel, stepsPerTurn);
	}
}
