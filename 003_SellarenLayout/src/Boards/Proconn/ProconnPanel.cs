using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// Machine reads of the cabinet panel a <see cref="ProconnFmlBinding"/>
/// names: the player's buttons are a scanned keyboard matrix, not dedicated
/// signals.
/// </summary>
public static class ProconnPanel
{
	/// <summary>
	/// The number of inputs the panel's matrix returns; the coin lines
	/// follow them.
	/// </summary>
	public const int MatrixInputs = 48;

	/// <summary>
	/// The physical input a button's switch should be on, or
	/// <see langword="null"/> where the face has none: the drawn
	/// <c>Button.Input</c> verbatim, else the cabinet button's usual input.
	/// </summary>
	public static int? Input(ButtonElement button, ProconnProfile? profile)
	{
		ArgumentNullException.ThrowIfNull(button);

		// A drawn input is taken as written, if it is one of the matrix's.
		if (button.Input is { } input)
		{
			// NumberStyles.None rejects signs, spaces and separators, and an overflow fails the
			// parse. A drawn input that is invalid or 48 and above gives null, never the cabinet
			// default.
			return int.TryParse(input, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var answer) && answer < MatrixInputs
				? answer
				: null;
		}

		// Used only when nothing is drawn. Start falls back to 17 unless the profile names a
		// non-negative input, and the key door shares 17.
		return Input(button.Button, profile);
	}

	/// <summary>The input a standard cabinet switch is strapped to, or null.</summary>
	public static int? Input(CabinetButton button, ProconnProfile? profile) => button switch
	{
		CabinetButton.Start => profile?.StartInput is { } start && start >= 0 ? start : 17,
		CabinetButton.Hold1 => 24,
		CabinetButton.Hold2 => 25,
		CabinetButton.Hold3 => 26,
		CabinetButton.Spare1 => 17,
		CabinetButton.Spare2 => 19,
		_ => null,
	};

	/// <summary>
	/// A coin's face for an amount in pence, such as 20p, £1 or £1.50.
	/// </summary>
	public static string CoinLabel(int pence) =>
		pence < 100
			? pence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "p"
			: "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// The denomination for an amount in pence, or <see langword="null"/>
	/// outside five, ten, twenty, fifty, a pound and two pounds - the only
	/// coins the machine's keycaps carry.
	/// </summary>
	public static CoinDenomination? Denomination(int pence) => pence switch
	{
		5 => CoinDenomination.FivePence,
		10 => CoinDenomination.TenPence,
		20 => CoinDenomination.TwentyPence,
		50 => CoinDenomination.FiftyPence,
		100 => CoinDenomination.Pound,
		200 => CoinDenomination.TwoPounds,
		_ => null,
	};

	/// <summary>The pence a denomination is worth, or 0.</summary>
	public static int Pence(CoinDenomination coin) => coin switch
	{
		CoinDenomination.FivePence => 5,
		CoinDenomination.TenPence => 10,
		CoinDenomination.TwentyPence => 20,
		CoinDenomination.FiftyPence => 50,
		CoinDenomination.Pound => 100,
		CoinDenomination.TwoPounds => 200,
		_ => 0,
	};

	/// <summary>
	/// The PROCONN coin code a pence value is inserted as, from a coin
	/// board's own table - or <see langword="null"/> where none of the
	/// board's codes pays that much.
	/// </summary>
	public static int? CodeOfPence(int pence, IReadOnlyList<(byte Code, int Pence)>? coins = null) =>
		(coins ?? ProconnProfile.Coins()).Where(c => c.Pence == pence).Select(c => (int?)c.Code)
			.FirstOrDefault();
}
