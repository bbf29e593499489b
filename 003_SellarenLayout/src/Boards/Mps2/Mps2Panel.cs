using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Cpu.Tms99xx;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// Maps cabinet buttons to input numbers and converts between pence and coins. A value with no
/// mapping comes back as null rather than a fallback.
/// </summary>
public static class Mps2Panel
{
    /// <summary>The cabinet input for <paramref name="button"/>: its own input number, else the profile's per-game mapping.</summary>
    public static int? Input(ButtonElement button, Mps2Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        // NumberStyles.None accepts plain digits only, so a sign, a space or hex text gives null,
        // as does any input of 32 or more. A button that has its own input text never falls back
        // to the profile's mapping, even when that text is unreadable.
        if (button.Input is { } raw) return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var i) && i < 32 ? i : null;
        // Only a button with no input number takes this route. Here the profile's start input or
        // autoplay collect replaces the fixed defaults.
        return Input(button.Button, profile);
    }

    /// <summary>The cabinet input a <see cref="CabinetButton"/> drives (null for one this interpreter lacks).</summary>
    public static int? Input(CabinetButton button, Mps2Profile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var i ? i : 3,
        CabinetButton.Hold1 => 4,
        CabinetButton.Hold2 => 5,
        CabinetButton.Hold3 => 6,
        CabinetButton.Collect => profile?.Autoplay?.Collect ?? 10,
        CabinetButton.Hold4 => 8,
        CabinetButton.Hold5 => 9,
        _ => null,
    };

    /// <summary>A coin input's face value, for the buttons' labels.</summary>
    public static string CoinLabel(int pence) => pence < 100 ? pence.ToString(CultureInfo.InvariantCulture) + "p" : "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>The coin for a value in pence, for the money display (null for a value that is no coin).</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch { 5 => CoinDenomination.FivePence, 10 => CoinDenomination.TenPence, 20 => CoinDenomination.TwentyPence, 50 => CoinDenomination.FiftyPence, 100 => CoinDenomination.Pound, 200 => CoinDenomination.TwoPounds, _ => null };

    /// <summary>The coin value's pence count.</summary>
    public static int Pence(CoinDenomination coin) => coin switch { CoinDenomination.FivePence => 5, CoinDenomination.TenPence => 10, CoinDenomination.TwentyPence => 20, CoinDenomination.FiftyPence => 50, CoinDenomination.Pound => 100, CoinDenomination.TwoPounds => 200, _ => 0 };
}
