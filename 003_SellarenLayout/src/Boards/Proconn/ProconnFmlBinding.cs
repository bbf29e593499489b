using Sellaren.Core.Boards.Proconn;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// The PROCONN's conventions as the FML's own records state them.
/// </summary>
/// <param name="coinMech">
/// Which mech the machine's settings name: <c>"lines"</c> reads inputs 48-55
/// as coin lines, and <see langword="null"/> takes the board's default coins.
/// </param>
public sealed class ProconnFmlBinding(string? coinMech = null) : IFmlBoardBinding
{
	// Steps in one full turn of a native reel.
	public const int ReelStepsPerTurn = 400;

	/// <summary>
	/// A null coinMech gives the board's default table.
	/// </summary>
	private readonly IReadOnlyList<(byte Code, int Pence)> _coins = ProconnProfile.Coins(coinMech);

	// The dot-matrix digits all sit on one LED channel.
	public const int LedChannel = 0;

	// The eight coin lines of a line mech are inputs 48-55; the buttons sit
	// below them.
	public const int FirstCoinLineInput = 48;

	/// <inheritdoc/>
	public string BoardKey => "proconn";

	/// <summary>
	/// Common variable 26, which the FML does not carry.
	/// </summary>
	public IReadOnlyCollection<int> ExtraCommonU32 => [26];

	/// <summary>
	/// Lamp outputs 0-127, in groups of eight.
	/// </summary>
	public LampBinding? Lamp(int number) =>
		number is < 0 or >= 128 ? null : new LampBinding(number / 8, number % 8);

	/// <summary>
	/// The board's character matrix, drawn from records of type 17.
	/// </summary>
	public LayoutElement? BoardElement(FmlRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		// Only type 17 records draw the matrix; any other type gives null.
		return record.Type == 17 ? FmlDotGrids.CharacterMatrix(record, 0) : null;
	}

	/// <summary>
	/// Binds a drawn button to this board: a coin the board takes becomes its
	/// denomination, and a switch input stands as long as it is below the
	/// coin lines.
	/// </summary>
	public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
	{
		ArgumentNullException.ThrowIfNull(button);

		// On a line mech, inputs 48-55 are the coin lines, one code bit each.
		if (_lines && input is { } line && line is >= FirstCoinLineInput and < FirstCoinLineInput + 8)
		{
			// Input 48 is code 1 and input 55 is code 128; for example, input 52 is code 1 << 4 =
			// 16. With no match, FirstOrDefault gives (0, 0).
			var coin = _coins.FirstOrDefault(c => c.Code == 1 << (line - FirstCoinLineInput));
			// A zero from the default tuple leaves coinPence as the caller passed it.
			if (coin.Pence > 0)
			{
				coinPence = coin.Pence;
			}
		}

		// A coin is selected by value: only a coin the board's table pays
		// gets a keycap face.
		if (coinPence is { } pence)
		{
			// Coin lookup is by pence, so two codes paying the same amount take the first.
			if (ProconnPanel.CodeOfPence(pence, _coins) is not null)
			{
				// The button becomes a pure coin, so its switch input and key are cleared.
				return button with
				{
					Coin = ProconnPanel.Denomination(pence),

					// The keycap is a face already; an amount without one
					// stays as pence.
					CoinPence = ProconnPanel.Denomination(pence) is null ? pence : null,

					Input = null,
					Key = null,
				};
			}

			// A coin the table doesn't pay keeps neither input nor key, so the button does
			// nothing.
			return button with { Input = null, Key = null };
		}

		if (input is not { } number)
		{
			// With neither a coin nor an input, the button passes through untouched.
			return button;
		}

		// Inputs from the coin lines up are not buttons on this board and
		// have no face.
		return number is >= 0 and < FirstCoinLineInput
			? button with { Input = number.ToString(System.Globalization.CultureInfo.InvariantCulture) }
			: button with { Input = null, Key = null };
	}

	// A line mech reports each coin on its own input.
	private readonly bool _lines = coinMech == "lines";

	/// <summary>
	/// Digits 0-7, all on the one LED channel.
	/// </summary>
	public (int, int)? Digit(int number) =>
		number is < 0 or >= 8 ? null : (LedChannel, number);

	/// <summary>
	/// The picture key at a reel's stop.
	/// </summary>
	public int? ReelStopKey(int reel, int stop) =>
		ReelStripTheme.StopKey(reel, stop);

	/// <summary>
	/// The machine's native binding, which is what a record scales against:
	/// <see cref="ReelStripTheme.StepsPerStop(int, int)"/> is the plain form
	/// for a caller that does not carry a record.
	/// </summary>
	public int StepsPerStop(int stops) =>
		ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

	/// <summary>
	/// What one stop is for this record, off the record's own turn width.
	/// </summary>
	public int StepsPerStop(FmlRecord record, int stops)
	{
		// This scales against the record's own turn, not ReelStepsPerTurn.
		return ReelStripTheme.StepsPerStop(stops, ReelTurn(record));
	}

	/// <summary>
	/// The turn width the record gives in its field 5, or 96 where it gives
	/// none.
	/// </summary>
	public int ReelTurn(FmlRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		// A missing field 5 reads as 96, and zero or a negative value falls back to 96 too.
		var turn = (int)record.SpecificInt(5, 96);
		return turn > 0 ? turn : 96;
	}

	/// <summary>
	/// The record's picture-stack start, off the direction the reel runs;
	/// see <see cref="FmlReelOffset.Of(FmlRecord, bool, int)"/>.
	/// </summary>
	public int ReelOffset(FmlRecord record, bool reversed) =>
		FmlReelOffset.Of(record, reversed, -1);
}
