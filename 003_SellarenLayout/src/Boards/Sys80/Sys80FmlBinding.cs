using Sellaren.Layout.Import;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// Where a System 80 game's .fml puts things: its lamps, digits, buttons, and reels, as
/// the board numbers them.
/// </summary>
public sealed class Sys80FmlBinding(IReadOnlyList<(int Input, int Pence)> coins) : IFmlBoardBinding
{
    /// <summary>The channel every digit is on.</summary>
    public const int LedChannel = 0;

    public const int ReelStepsPerTurn = 96;

    /// <summary>The term passed to the reel offset reckoning.</summary>
    public const int DrawTerm = 7;

    public string BoardKey => Sys80BoardSet.BoardKey;

    /// <summary>
    /// Lamp n is bit n%8 of byte n/8, so lamp 19 is (2, 3); numbers 0 to 319 are bound.
    /// </summary>
    public LampBinding? Lamp(int number) => number is < 0 or >= 320
        ? null : new LampBinding(number / 8, number % 8);

    /// <summary>
    /// A key with a coin's pence, or on the line of one of the board's coin mechs, becomes
    /// that coin; a key on one of the first 32 input lines is that line; any other line
    /// leaves the key unbound.
    /// </summary>

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A key worth money inserts that coin; anything else keeps the line it named.
        int? pence = coinPence ?? (input is int n && coins.Any(c => c.Input == n)
            ? coins.First(c => c.Input == n).Pence : null);
        if (pence is int p)
            return button with { Coin = Sys80Panel.Denomination(p), CoinPence = Sys80Panel.Denomination(p) is null ? p : null, Input = null };
        if (input is not int i)
            return button;
        // A line of 32 or more loses both its input and its key.
        return i < 32 ? button with { Input = i.ToString(CultureInfo.InvariantCulture) }
            : button with { Input = null, Key = null };
    }

    public (int, int)? Digit(int number) =>
        number is < 0 or >= 16 ? null : (LedChannel, number);

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    public int StepsPerStop(FmlRecord record, int stops) =>
        ReelStripTheme.StepsPerStop(stops, ReelTurn(record));

    /// <summary>The steps in one turn of the record's reel, 96 where it gives none.</summary>
    public int ReelTurn(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        int turn = (int)record.SpecificInt(5, ReelStepsPerTurn);
        // A zero or negative turn from the record falls back to 96.
        return turn > 0 ? turn : ReelStepsPerTurn;
    }

    /// <summary>
    /// The stop position at which the reel's counter is zero, from the record.
    /// </summary>
    public int ReelOffset(FmlRecord record, bool reversed)
    {
        return FmlReelOffset.Of(record, reversed, DrawTerm);
    }
}
