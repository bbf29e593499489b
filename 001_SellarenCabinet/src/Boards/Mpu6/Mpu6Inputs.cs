using Sellaren.Core.Boards.Mpu6;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Mpu6;

namespace Sellaren.Cabinet.Boards.Mpu6;

/// <summary>Maps cabinet money denominations onto an mpu6 board's coin mech and note validator entry codes.</summary>
public static class Mpu6Inputs
{
	/// <summary>Resolves a cabinet button to its switch-matrix bit (by its matrix label), so pressing it sets that bit on its mux.</summary>
	public static bool TryGetSwitchBit(CabinetButton button, out int bit)
	{
		bit = Mpu6Switches.BitFor(button);
		// A negative bit means the button has no switch. Any bit of zero or above is accepted.
		return bit >= 0;
	}

	/// <summary>
	/// Maps a coin to its entry code: 1 for £1, 2 for 50p, 3 for 20p, 4 for 10p, 6 for £2 and
	/// 7 for 5p.
	/// </summary>
	public static bool TryGetCoinCode(CoinDenomination coin, out int code)
	{
		code = coin switch
		{
			CoinDenomination.Pound => 1,
			CoinDenomination.FiftyPence => 2,
			CoinDenomination.TwentyPence => 3,
			CoinDenomination.TenPence => 4,
			CoinDenomination.TwoPounds => 6,
			CoinDenomination.FivePence => 7,
			_ => 0,
		};
		// Code 0 stands for no code, so unlisted denominations return false. Code 5 is not used.
		return code != 0;
	}

	/// <summary>Maps a coin's value in pence to its entry code, with the same codes as the denomination overload.</summary>
	public static bool TryGetCoinCode(int pence, out int code)
	{
		// These values must match Pence, so a coin's value maps to the same code as its
		// denomination.
		code = pence switch
		{
			100 => 1,
			50 => 2,
			20 => 3,
			10 => 4,
			200 => 6,
			5 => 7,
			_ => 0,
		};
		return code != 0;
	}

	/// <summary>Maps a coin to its face value in pence, the unit the pay learning counts.</summary>
	public static int? Pence(CoinDenomination coin) => coin switch
	{
		CoinDenomination.Pound => 100,
		CoinDenomination.FiftyPence => 50,
		CoinDenomination.TwentyPence => 20,
		CoinDenomination.TenPence => 10,
		CoinDenomination.TwoPounds => 200,
		CoinDenomination.FivePence => 5,
		_ => null,
	};

	/// <summary>
	/// Maps a note's value in pence onto <paramref name="code"/>: 1 for £5, 2 for £10, 3 for £20.
	/// No other note is taken.
	/// </summary>
	public static bool TryGetNoteCode(int pence, out int code)
	{
		code = pence switch { 500 => 1, 1000 => 2, 2000 => 3, _ => 0 };
		return code != 0;
	}
}
