using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>Vocabulary a sys80 cabinet shares across its lamps and reel windows.</summary>
public static class Sys80Panel
{
    /// <summary>The sense input the Refill button feeds.</summary>
    public const int RefillInput = 3;

    /// <summary>Device input index a panel button's sys80 wiring is near. Resolution:
    /// <see cref="ButtonElement.Input"/> when set (an index 0-31, anything else there is
    /// none), else the mapped cabinet button's index under the profile's input layout
    /// (<see cref="Sys80Profile.StartInput"/> can move Start).</summary>
    public static int? Input(ButtonElement button, Sys80Profile profile)
    {
        // Only the button is checked here. The profile is handed on, and the cabinet-button
        // overload treats a null profile as the default layout.
        ArgumentNullException.ThrowIfNull(button);
        // A set Input always wins, even when it is unusable. In that case the result is null; it
        // does not fall back to the mapped cabinet button.
        if (button.Input is { } raw)
        {
            // NumberStyles.None accepts bare digits only, so signs and spaces fail and the lower
            // bound is 0. For example, "07" gives 7, while "32", "-1", " 5" and out-of-range text
            // give null.
            return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < 32
                ? i
                : null;
        }
        // Buttons with no sys80 mapping give null here.
        return Input(button.Button, profile);
    }

    /// <summary>The sys80 input index a common cabinet button feeds, when it has one: Start
    /// (index 16 unless the profile's <see cref="Sys80Profile.StartInput"/> sets another),
    /// the six user buttons at 17-22 and Refill at <see cref="RefillInput"/>.</summary>
    public static int? Input(CabinetButton button, Sys80Profile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var s ? s : 16,
        CabinetButton.Button1 => 17,
        CabinetButton.Button2 => 18,
        CabinetButton.Button3 => 19,
        CabinetButton.Button4 => 20,
        CabinetButton.Button5 => 21,
        CabinetButton.Button6 => 22,
        CabinetButton.Refill => RefillInput,
        _ => null,
    };

    /// <summary>Compact coin label: "20p", "50p", or "£2".</summary>
    public static string CoinLabel(int pence) => pence >= 100
        ? "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture)
        : pence.ToString(CultureInfo.InvariantCulture) + "p";

    /// <summary>The profile denomination for a face value, or null when the cabinet has no
    /// such escrow channel.</summary>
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

    /// <summary>Face value of a profile denomination, in pence.</summary>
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
