using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>The AceSys1 machine's controls, mapped onto the shared panel vocabulary.</summary>
public static class AceSys1Panel
{
    /// <summary>The first coin input.</summary>
    public const int FirstCoinInput = 0;

    /// <summary>The input a panel button drives: its own input number if it has one, else its cabinet button's.</summary>
    public static int? Input(ButtonElement button, AceSys1Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        // An explicit input number is never replaced by the cabinet button's input. Text with a
        // sign, spaces or hex, or a value of 56 or more, gives null.
        return button.Input is { } number
            ? int.TryParse(number, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var input) && input < 56 ? input : null
            : Input(button.Button, profile);
    }

    /// <summary>
    /// A profile's StartInput is used only when it is zero or more, so the default -1 falls through
    /// to 19. Collect takes the autoplay setting when there is one.
    /// </summary>
    public static int? Input(CabinetButton button, AceSys1Profile? profile) => button switch
    {
        // Start defaults to input 19.
        CabinetButton.Start => profile?.StartInput is >= 0 and var x ? x : 19,
        CabinetButton.Hold1 => 8,
        CabinetButton.Hold2 => 9,
        CabinetButton.Hold3 => 10,
        CabinetButton.Collect => profile?.Autoplay?.Collect ?? 11,
        CabinetButton.Insert => 24,
        _ => null
    };

    /// <summary>The coin, in pence, that a coin input inserts.</summary>
    public static int? CoinOnInput(int input) => input is >= FirstCoinInput and < 7
        ? AceSys1KnownRamMaps.Coins.FirstOrDefault(c => c.Line == 1 << input - FirstCoinInput)?.Pence
        : null;

    /// <summary>A coin's label, e.g. 20p or £1.</summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "p"
        : "£" + (pence / 100d).ToString(pence % 100 == 0 ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Pence values without a denomination, such as 25, give null rather than throwing.
    /// </summary>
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
    /// This is the inverse of Denomination. An unmapped denomination gives 0.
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
