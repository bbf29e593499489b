/*
 * Maps cabinet buttons and coin values onto a fixed board layout. Each player and service button
 * carries an input number and a key code. TryGetInput resolves a ButtonElement from its own input
 * string or, when that is null, by looking up its CabinetButton in both lists. The coin helpers
 * convert between denominations and pence and format pence as a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
namespace Sellaren.Layout.Boards.Scorpion1;
public static class Scorpion1Panel
{
    public static IReadOnlyList<Scorpion1PanelButton> PlayerButtons { get; } =
    [
        new("cancel", "CANCEL", 8, CabinetButton.Cancel, 0x42),
        new("hold1", "HOLD 1", 9, CabinetButton.Hold1, 0x5A),
        new("hold2", "HOLD 2", 10, CabinetButton.Hold2, 0x58),
        new("hold3", "HOLD 3", 11, CabinetButton.Hold3, 0x43),
        new("hold4", "HOLD 4", 12, CabinetButton.Hold4, 0x56),
        new("exchange", "EXCHANGE", 13, CabinetButton.Exchange, 0x45),
        new("gamble", "GAMBLE", 16, CabinetButton.Gamble, 0x47),
        new("start", "START", 17, CabinetButton.Start, 0x20)
    ];

    public static IReadOnlyList<Scorpion1PanelButton> ServiceButtons { get; } =
    [
        new("refill", "REFILL", 19, CabinetButton.HopperEmpty, 0x75, true),
        new("cashbox", "CASH DOOR", 18, CabinetButton.CashDoor, 0x76, true),
        new("backdoor", "BACK DOOR", 24, CabinetButton.BackDoor, 0x77, true)
    ];

    public const int CashBoxInput = 18;
    public const int BackDoorInput = 24;
    public const int RefillInput = 19;

    /// <summary>
    /// Inputs are grouped eight to a strobe, so input / 8 gives the strobe, and an input falling in
    /// strobes 5 to 7 is rejected.
    /// </summary>
    public static IReadOnlySet<int> KeyStrobes { get; } = new HashSet<int> { 5, 6, 7 };

    public static bool TryGetInput(ButtonElement button, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (button.Input is { } rawInput)
        {
            // NumberStyles.None rejects signs, spaces and separators, and a failed parse gives -1,
            // which fails the range check below.
            input = int.TryParse(rawInput, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : -1;
            // For example, "18" gives strobe 2 and is accepted, while "42" gives strobe 5 and is
            // rejected.
            return input is >= 0 and <= 63 && !KeyStrobes.Contains(input / 8);
        }
        return TryGetInput(button.Button, out input);
    }

    public static bool TryGetInput(CabinetButton button, out int input)
    {
        // Player buttons are searched before service buttons, and the first match wins.
        Scorpion1PanelButton? match = PlayerButtons.Concat(ServiceButtons)
            .FirstOrDefault(b => b.Button == button);
        input = match?.Input ?? -1;
        return match is not null;
    }

    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        _ => null
    };

    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        _ => null
    };

    /// <summary>
    /// For example, 100 gives "£1", 200 gives "£2", 150 gives "150p" and 50 gives "50p".
    /// </summary>
    public static string CoinLabel(int pence) => pence >= 100 && pence % 100 == 0
        ? "£" + (pence / 100).ToString(CultureInfo.InvariantCulture)
        : pence.ToString(CultureInfo.InvariantCulture) + "p";
}

public sealed record Scorpion1PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key, bool Latched = false);
