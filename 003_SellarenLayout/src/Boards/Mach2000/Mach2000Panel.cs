using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>The inputs of the Mach 2000 panel: the cabinet buttons' lines, the eight coin lines
/// from <see cref="FirstCoinInput"/>, and the coin denominations and labels.</summary>
public static class Mach2000Panel
{
    /// <summary>The input of the first coin line; eight coin lines follow from here.</summary>
    public const int FirstCoinInput = 16;

    /// <summary>The input line a cabinet button drives, null for buttons this board lacks:
    /// <see cref="CabinetButton.Start"/> uses the profile's <c>StartInput</c> when set, else 0.</summary>
    public static int? Input(CabinetButton button, Mach2000Profile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var i ? i : 0,
        CabinetButton.Hold1 => 3,
        CabinetButton.Hold2 => 4,
        CabinetButton.Hold3 => 5,
        CabinetButton.Collect => profile?.Autoplay?.Collect ?? 7,
        CabinetButton.Large => 1,
        CabinetButton.Statistics => 2,
        CabinetButton.FavouriteDelete => 8,
        _ => null,
    };

    /// <summary>The input line a control drives: its own input when it names one below 40
    /// (null for any other), else the line of the button it carries.</summary>
    public static int? Input(ButtonElement button, Mach2000Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (button.Input is { } input)
        {
            // NumberStyles.None rejects signs and spaces, so "-1" or " 3" give null. A named input
            // that is not a line below 40 means no line; it does not fall back to the carried
            // button.
            return int.TryParse(input, NumberStyles.None, CultureInfo.InvariantCulture, out var line) && line < 40
                ? line
                : null;
        }

        // The carried button decides only when no input is named, so Start follows the profile's
        // StartInput.
        return Input(button.Button, profile);
    }

    /// <summary>The pence of the coin on an input line, null for lines outside the coin lines
    /// or with no known coin.</summary>
    public static int? CoinOnInput(int input)
    {
        // Coin lines are inputs 16 to 23.
        if (input is < FirstCoinInput or >= FirstCoinInput + 8)
        {
            return null;
        }

        // Each coin line matches a one-hot mask: input 16 is mask 1 (100p), 17 is mask 2 (50p), 18
        // is mask 4 (20p) and 19 is mask 8 (10p). Inputs 20 to 23 match no coin and give null.
        return Mach2000KnownRamMaps.Coins.FirstOrDefault(c => c.Line == 1 << (input - FirstCoinInput))?.Pence;
    }

    /// <summary>A coin's label: pence below a pound, pounds from a pound up.</summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(CultureInfo.InvariantCulture) + "p"
        : "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>The named denomination of a pence value, null for any other value.</summary>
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

    /// <summary>The pence value of a denomination, 0 for any other.</summary>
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
