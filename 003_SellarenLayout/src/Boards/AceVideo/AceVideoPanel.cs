using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// Maps Layout's cabinet buttons onto ACE Video's 64 digital input lines.
/// </summary>
public static class AceVideoPanel
{
    /// <summary>
    /// First line of the coin bank: eight lines, one per coin bit.
    /// </summary>
    public const int FirstCoinInput = 16;

    /// <summary>
    /// How many digital inputs the hardware has; also the token-list width.
    /// </summary>
    public const int Inputs = 64;

    /// <summary>
    /// Resolves a cabinet button to an input line; <c>null</c> when this ROM
    /// cannot make use of it.
    /// </summary>
    public static int? Input(ButtonElement button, AceVideoProfile? profile)
    {
        // An explicit line must be plain digits (no sign or spaces) and below 64. Otherwise the
        // result is null rather than the generic mapping.
        ArgumentNullException.ThrowIfNull(button);

        // An explicit line on the element overrides the generic mapping — e.g.
        // to test a line the profile does not know about yet.
        return button.Input is { } raw
            ? int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) && n < Inputs
                ? n
                : null
            : Input(button.Button, profile);
    }

    public static int? Input(CabinetButton button, AceVideoProfile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var l ? l : AceVideoKnownRamMaps.StartInput,

        CabinetButton.Hold1 => 3,
        CabinetButton.Hold2 => 4,
        CabinetButton.Hold3 => 5,
        CabinetButton.Hold4 => 6,

        CabinetButton.Collect => profile?.Autoplay?.Collect ?? 9,

        CabinetButton.Nudge => 2,
        CabinetButton.Button1 => 0,
        CabinetButton.Button2 => 1,
        CabinetButton.Button3 => 8,

        _ => null
    };

    /// <summary>
    /// The value in pence of a coin pulsed on an input line; <c>null</c> when
    /// the line is not a coin line or carries no coin.
    /// </summary>
    public static int? CoinOnInput(int input)
    {
        if (input is < FirstCoinInput or >= 24)
        {
            return null;
        }

        var line = 1 << (input - FirstCoinInput);

        return AceVideoKnownRamMaps.Coins.FirstOrDefault(c => c.Line == line)?.Pence;
    }

    /// <summary>
    /// A denomination as a player reads it: pence below £1, pounds above
    /// (£1.50, £3).
    /// </summary>
    public static string CoinLabel(int pence) => pence switch
    {
        < 100 => pence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "p",
        _ => "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>The Layout vocabulary's coin value for a denomination; <c>null</c>
    /// for any other value.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null
    };

    /// <summary>
    /// The inverse of Denomination, except that an unmapped value gives 0 rather than null.
    /// </summary>
    public static int Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => 0
    };
}
