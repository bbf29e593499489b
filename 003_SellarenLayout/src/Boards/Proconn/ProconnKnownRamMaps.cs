using Sellaren.Core.Boards.Proconn;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// ROMs whose per-set field has meaning the checked FML does not say, proven
/// from a captured RAM image of the running machine.
/// </summary>
public static class ProconnKnownRamMaps
{
	/// <summary>
	/// The board's coin codes with their values in pence.
	/// </summary>
	public static readonly IReadOnlyList<ProconnCoinProfile> Coins =
	[
		new(16, 5),
		new(50, 10),
		new(208, 20),
		new(176, 50),
		new(82, 100),
		new(242, 200),
	];

	/// <summary>
	/// The line mech's codes: one input per code, with its value in pence.
	/// </summary>
	public static readonly IReadOnlyList<ProconnCoinProfile> LineCoins =
	[
		new(16, 10),
		new(32, 20),
		new(64, 50),
		new(128, 100),
	];

	/// <summary>
	/// Coins must stay declared above this array: static fields initialise in text order, and the
	/// entry below filters Coins, picking codes 208, 176 and 82.
	/// </summary>
	private static readonly Entry[] Entries =
	[
		new(
			Name: "Nifty Fifty (391A30PN.130)",
			Sha1: "56BC49FE7E4E33DDA25533E31586CBF0653EE91A",
			Autoplay: new ProconnAutoplayProfile
			{
				Credit = [62229],
				Bank = [62235],
				BankUnitPence = 10,
				Start = 17,
				Holds = [24, 25, 26],
				Other = [19],

				// The coins this program takes: 20p, 50p and £1.
				Coins =
				[
					.. Coins.Where(c => c.Pence is 20 or 50 or 100),
				],

				PriceOfPlay = 30,
			}),
	];

	/// <summary>
	/// The entry for a program by its SHA-1, or <see langword="null"/>: each
	/// one measures a RAM image of that exact program, so a ROM the testbed
	/// does not know is not a license to guess.
	/// </summary>
	public static Entry? Find(string sha1) =>
		Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

	/// <summary>A ROM's documented behaviour.</summary>
	public sealed record Entry(string Name, string Sha1, ProconnAutoplayProfile Autoplay);
}
