using System.Globalization;
using Sellaren.Core.Boards.Mpu2;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// The panel's inputs, named the way the reference program ROMs name them.
///
/// Every input is its own switch — see <see cref="Mpu2Board.InputSwitch"/> —
/// so a button's input number is enough to drive it.
/// </summary>
public static class Mpu2Panel
{
    /// <summary>Input 13 is the start button on the reference set.</summary>
    public const int DefaultStartInput = 13;

    /// <summary>
    /// The input a button draws, or <c>null</c> where the set wires none. The
    /// profile's start input is the real panel's; where there is no profile the
    /// reference set's is the nearest known.
    /// </summary>
    public static int? Input(ButtonElement button, Mpu2Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);

        // An input the designer named on the element is the set's word.
        if (button.Input is { } named)
        {
            // NumberStyles.None rejects signs and whitespace. A named input that is not a switch
            // gives null and never falls back to the button's role.
            return int.TryParse(named, NumberStyles.None, CultureInfo.InvariantCulture, out var input)
                && Mpu2Board.InputSwitch(input).Byte >= 0
                ? input
                : null;
        }

        // With no named input, the button's role decides.
        return Input(button.Button, profile);
    }

    /// <summary>
    /// A missing or negative start input in the profile falls back to 13. Roles other than these
    /// four have no input.
    /// </summary>
    public static int? Input(CabinetButton button, Mpu2Profile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var input ? input : DefaultStartInput,
        CabinetButton.Bank1 => 9,
        CabinetButton.Gamble => 10,
        CabinetButton.Collect => 11,
        _ => null,
    };

    /// <summary>
    /// A coin's label: pence below a pound, pounds from a pound up.
    /// </summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(CultureInfo.InvariantCulture) + "p"
        : "£" + ((double)pence / 100).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The standard denomination a pence value is worth, or <c>null</c> where
    /// there is none.
    /// </summary>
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

    /// <summary>The pence a standard denomination is worth.</summary>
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
