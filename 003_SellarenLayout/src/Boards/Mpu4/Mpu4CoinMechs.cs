using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// The MPU4's coin mechs - the pattern each one puts on the coin lines, by the denomination the mech keeps on it, and what that
/// denomination is worth.
/// </summary>
public static class Mpu4CoinMechs
{
	/// <summary>The mech with a line per denomination - bitmaps $10 $20 $40 $80 (10p, 20p, 50p, £1).</summary>
	public const string Lines = "lines";

	/// <summary>The parallel mech - bitmaps $10 $38 $D0 $B0 $58 $F8 (5p, 10p, 20p, 50p, £1, £2).</summary>
	public const string Parallel = "parallel";

	/// <summary>The guilder mech - bitmaps $40 $20 $10.</summary>
	public const string Guilders = "guilders";

	/// <summary>The mark mech - same bitmaps as guilders.</summary>
	public const string Marks = "marks";

	/// <summary>The mech's patterns. <paramref name="mech"/> is one of the mechs' names.</summary>
	public static IReadOnlyList<Mpu4CoinPattern> Patterns(string mech) => mech switch
	{
		Lines or null => LinePatterns,
		Parallel => ParallelPatterns,
		Guilders => GuilderPatterns,
		Marks => MarkPatterns,
		_ => throw new FormatException($"Unknown coin mech '{mech}'."),
	};

	/// <summary>The currency the mech's denominations are worth.</summary>
	public static MoneyCurrency Currency(string mech) => MoneyText.CurrencyOf(Patterns(mech).Select(p => p.Coin));

	/// <summary>The mask a mech's patterns are compared under: $F8 for the parallel mech, $F0 for the others.</summary>
	public static byte Mask(string mech) => mech == Parallel ? (byte)0xF8 : (byte)0xF0;

	/// <summary>The denomination of a pattern's pence value - the mech's own where its pattern names one, the panel's otherwise;
	/// null where neither knows such a coin.</summary>
	public static CoinDenomination? Denomination(string mech, int pence) =>
			Patterns(mech).FirstOrDefault(p => p.Pence == pence).Coin ?? Mpu4Panel.Denomination(pence);

	/// <summary>
	/// One bit per coin, so under the $F0 mask each pattern is a single line.
	/// </summary>
	private static readonly Mpu4CoinPattern[] LinePatterns =
	[
		new(10, 0x10), new(20, 0x20), new(50, 0x40), new(100, 0x80),
	];

	/// <summary>
	/// These patterns use bit 3 ($38, $58, $F8), which is why Mask gives $F8 for this mech. Under
	/// $F0, $38 would read as $30.
	/// </summary>
	private static readonly Mpu4CoinPattern[] ParallelPatterns =
	[
		new(5, 0x10), new(10, 0x38), new(20, 0xD0), new(50, 0xB0), new(100, 0x58), new(200, 0xF8),
	];

	/// <summary>
	/// These patterns name their own denomination, and Denomination prefers it over the panel's
	/// lookup by pence. Patterns without one fall back to Mpu4Panel.
	/// </summary>
	private static readonly Mpu4CoinPattern[] GuilderPatterns =
	[
		new(100, 0x40, CoinDenomination.Guilder1),
		new(250, 0x20, CoinDenomination.Guilder2_50),
		new(500, 0x10, CoinDenomination.Guilder5),
	];

	/// <summary>
	/// Same bitmaps as guilders; only the values differ, e.g. $20 is 200 (Mark2) here but 250
	/// (Guilder2_50) there.
	/// </summary>
	private static readonly Mpu4CoinPattern[] MarkPatterns =
	[
		new(100, 0x40, CoinDenomination.Mark1),
		new(200, 0x20, CoinDenomination.Mark2),
		new(500, 0x10, CoinDenomination.Mark5),
	];
}
