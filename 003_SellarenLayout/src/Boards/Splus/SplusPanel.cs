using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>
/// The S+ input and coin controller's tables, as data: panel line to S+
/// input, and coin pence to controller unit.
/// </summary>
public static class SplusPanel
{
    /// <summary>The hopper value input.</summary>
    public const int CoinInput = 0;

    /// <summary>The S+ input for a panel button: the explicit input in the
    /// frame's button definition (1 to 31), else the button's entry in the
    /// profile's autoplay menu, else null.</summary>
    public static int? Input(ButtonElement button, SplusProfile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        // An explicit input always wins. When it is not a valid input, the result is null, not the
        // profile's mapping.
        if (button.Input is { } explicitInput)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" give null.
            // The range also excludes 0, which is CoinInput.
            return int.TryParse(explicitInput, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                && value is > 0 and < 32
                ? value : null;
        }
        // Without an explicit input, the cabinet line decides. A line other than the four mapped
        // ones gives null.
        return Input(button.Button, profile);
    }

    /// <summary>The S+ input for a panel line: Spin, Bet One, Bet Max or
    /// Cash Out from the profile's autoplay menu (the defaults hold for a
    /// profile without one).</summary>
    public static int? Input(CabinetButton button, SplusProfile? profile) => button switch
    {
        CabinetButton.Play => profile?.Autoplay?.Spin ?? 14,
        CabinetButton.BetOne => profile?.Autoplay?.BetOne ?? 16,
        CabinetButton.BetMax => profile?.Autoplay?.MaxBet ?? 17,
        CabinetButton.CashOut => profile?.Autoplay?.CashOut ?? 18,
        _ => null
    };

    /// <summary>A coin pence value as a player-facing label.</summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(CultureInfo.InvariantCulture) + "p"
        : "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>The controller unit for a coin value, or null when not one the
    /// controller registers.</summary>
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

    /// <summary>The coin value a controller unit is registered as.</summary>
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
