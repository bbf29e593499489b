using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>
/// The cabinet buttons an S-Type game reads, and the coins a hopper pays and a player inserts.
/// </summary>
public static class SruPanel
{
    /// <summary>The cabinet input Refill is on.</summary>
    public const int RefillInput = 19;

    /// <summary>The cabinet input a button presses, or null when the game has no such input.</summary>
    public static int? Input(ButtonElement button, SruProfile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);

        // A button may name a raw input 0..23.
        if (button.Input is { } raw)
        {
            // NumberStyles.None accepts bare digits only, so signs, spaces and values of 24 or
            // more give null. A set but unreadable Input never falls back to the named button.
            return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < 24 ? i : null;
        }

        // Only a button with no raw Input is looked up by name.
        return Input(button.Button, profile);
    }

    /// <summary>The cabinet input a button presses, or null when the game has no such input.</summary>
    public static int? Input(CabinetButton button, SruProfile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is int i and >= 0 ? i : 14,
        CabinetButton.Hold1 => 8,
        CabinetButton.Hold2 => 9,
        CabinetButton.Hold3 => 10,
        CabinetButton.ReplaySpin => 13,
        CabinetButton.Collect => 15,
        CabinetButton.NudgeUp => 16,
        CabinetButton.Refill => RefillInput,
        _ => null,
    };

    /// <summary>A coin's value in pence.</summary>
    public static string CoinLabel(int pence)
    {
        // Values under a pound print in pence, e.g. 50 gives "50p".
        if (pence < 100)
        {
            return pence.ToString(CultureInfo.InvariantCulture) + 'p';
        }

        // Whole pounds drop the decimals: 200 gives "£2", 250 gives "£2.50".
        double pounds = pence / 100.0;
        string text = pounds.ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
        return '£' + text;
    }

    /// <summary>The coin worth this many pence, or null for an unknown value.</summary>
    public static CoinDenomination? Denomination(int pence) => pence == 5 ? CoinDenomination.FivePence
        : pence == 10 ? CoinDenomination.TenPence
        : pence == 20 ? CoinDenomination.TwentyPence
        : pence == 50 ? CoinDenomination.FiftyPence
        : pence == 100 ? CoinDenomination.Pound
        : pence == 200 ? CoinDenomination.TwoPounds
        : null;

    /// <summary>The value of a coin the game pays out, in pence.</summary>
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
}
