/*
 * Maps cabinet buttons to MPU4 panel inputs numbered 0–63, and converts coin values between pence,
 * denominations and labels. An element's explicit Input is checked against that range and
 * KeyColumns. Without one, coin and note inserters are refused, and other buttons fall back to the
 * fixed PlayerButtons and ServiceButtons tables, which also feed Roles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>The MPU4 panel's fixed button inputs. Inputs in the key columns are not panel buttons.</summary>
public static class Mpu4Panel
{
    public const int TestInput = 21;
    public const int RefillInput = 22;
    public const int DoorInput = 23;

    /// <summary>Reads the panel input of a button; inputs outside 0–63 or in a key column are rejected.</summary>
    public static bool TryGetInput(ButtonElement button, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (button.Input is { } raw)
        {
            // NumberStyles.None takes plain digits only, so a sign, a space or a non-number gives
            // -1 and a false result.
            input = int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
            // The column is input / 8: 21 is in column 2 and is accepted, while 10 is in column 1
            // and is refused. On such a refusal, input still holds the parsed number.
            return input is >= 0 and <= 0x3F && !KeyColumns.Contains(input / 8);
        }

        // Coin and note inserters have no panel input.
        if (button.Coin is not null || button.CoinChannel is not null || button.CoinPence is not null
            || button.Note is not null || button.NotePence is not null)
        {
            input = -1;
            return false;
        }

        // Otherwise fall back to the input known for the cabinet button.
        return TryGetInput(button.Button, out input);
    }

    public static bool TryGetInput(CabinetButton button, out int input)
    {
        foreach (var known in PlayerButtons.Concat(ServiceButtons))
            if (known.Button == button) { input = known.Input; return true; }
        input = -1;
        return false;
    }

    /// <summary>
    /// 200 gives "£2", 20 gives "20p" and 150 gives "£1.50".
    /// </summary>
    public static string CoinLabel(int pence)
        => pence % 100 == 0
            ? "£" + (pence / 100).ToString(CultureInfo.InvariantCulture)
            : pence < 100
                ? pence.ToString(CultureInfo.InvariantCulture) + "p"
                : "£" + (pence / 100.0).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the six sterling values map to a denomination; any other amount gives null.
    /// </summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence, 10 => CoinDenomination.TenPence, 20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence, 100 => CoinDenomination.Pound, 200 => CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>
    /// Reverses Denomination for sterling coins; foreign coins take their value from
    /// CoinDenominations, and any other coin counts as 0.
    /// </summary>
    public static int Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5, CoinDenomination.TenPence => 10, CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50, CoinDenomination.Pound => 100, CoinDenomination.TwoPounds => 200,
        _ => CoinDenominations.IsForeign(coin) ? CoinDenominations.Pence(coin) : 0,
    };

    public static IReadOnlySet<int> KeyColumns { get; } = new HashSet<int>([1, 5, 6, 7]);

    public static IReadOnlyList<Mpu4PanelButton> PlayerButtons { get; } =
    [
        new("hi", "HI", 16, CabinetButton.GambleUp, 65, false),
        new("lo", "LO", 17, CabinetButton.GambleDown, 83, false),
        new("cancel", "CANCEL", 26, CabinetButton.Cancel, 66, false),
        new("hold1", "HOLD 1", 27, CabinetButton.Hold1, 90, false),
        new("hold2", "HOLD 2", 28, CabinetButton.Hold2, 88, false),
        new("hold3", "HOLD 3", 29, CabinetButton.Hold3, 67, false),
        new("hold4", "HOLD 4", 30, CabinetButton.Hold4, 86, false),
        new("start", "START", 31, CabinetButton.Start, 32, false),
    ];

    public static IReadOnlyList<Mpu4PanelButton> ServiceButtons { get; } =
    [
        new("test", "TEST", TestInput, CabinetButton.ServiceTest, 116, false),
        new("refill", "REFILL", RefillInput, CabinetButton.Refill, 117, true),
        new("door", "CASH DOOR", DoorInput, CabinetButton.CashDoor, 118, true),
    ];

    /// <summary>
    /// The dictionary is keyed by input, so ToDictionary would throw during type initialization if
    /// two buttons shared one. Captions are lowercased and then title-cased, giving "Cash Door" or
    /// "Hold 1". Static initializers run in source order, so this property must stay below the two
    /// lists it reads.
    /// </summary>
    public static IReadOnlyDictionary<int, string> Roles { get; } =
        PlayerButtons.Concat(ServiceButtons).ToDictionary(b => b.Input,
            b => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(b.Caption.ToLowerInvariant()));
}
