/*
 * Maps the Scorpion 5 cabinet's player and service buttons to numbered interface inputs, and
 * converts between coin and note values in pence and the board's numeric codes. Layout button
 * elements resolve to an input through an explicit input string or, failing that, through their
 * cabinet button's entry in the two static panel lists. Coin helpers translate between pence,
 * denominations and display labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>Scorpion 5 interface inputs, panel keys and coin codes.</summary>
public static class Scorpion5Panel
{
    /// <summary>
    /// All three service inputs fall in the last group of eight (96 to 103) and at remainders 0 to
    /// 2, so each passes Readable.
    /// </summary>
    public const int RefillInput = 96;
    public const int TestInput = 97;
    public const int DoorInput = 98;
    public const int StartInput = 18;

    /// <summary>
    /// The lookup in TryGetInput searches this list before ServiceButtons and takes the first
    /// button whose cabinet button matches.
    /// </summary>
    public static IReadOnlyList<Scorpion5PanelButton> PlayerButtons { get; } =
    [
        new Scorpion5PanelButton("cancel", "CANCEL", 8, CabinetButton.Cancel, 66),
        new Scorpion5PanelButton("hold1", "HOLD 1", 9, CabinetButton.Nudge, 90),
        new Scorpion5PanelButton("hold2", "HOLD 2", 10, CabinetButton.Hold, 88),
        new Scorpion5PanelButton("hold3", "HOLD 3", 11, CabinetButton.Reel, 67),
        new Scorpion5PanelButton("collect", "COLLECT", 12, CabinetButton.Take, 86),
        new Scorpion5PanelButton("transfer", "TRANSFER", 17, CabinetButton.Gamble, 84),
        new Scorpion5PanelButton("start", "START", StartInput, CabinetButton.Play, 32),
    ];

    public static IReadOnlyList<Scorpion5PanelButton> ServiceButtons { get; } =
    [
        new Scorpion5PanelButton("test", "TEST", TestInput, CabinetButton.Test, 116),
        new Scorpion5PanelButton("refill", "REFILL", RefillInput, CabinetButton.HopperEmpty, 117, Latched: true),
        new Scorpion5PanelButton("door", "DOOR", DoorInput, CabinetButton.Reset, 118, Latched: true),
    ];

    /// <summary>
    /// Inputs run from 0 to 103 in groups of eight, and only the first five of each group are
    /// readable; for example, 18 gives remainder 2 and passes, while 103 gives 7 and fails.
    /// </summary>
    public static bool Readable(int input) => input is >= 0 and < 104 && input % 8 < 5;

    public static bool TryGetInput(ButtonElement button, int start, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Coin and note elements never map to a panel input, so they are rejected before any input
        // string is considered.
        if (button.Coin.HasValue || button.CoinPence.HasValue || button.Note.HasValue || button.NotePence.HasValue)
        {
            input = -1;
            return false;
        }
        if (button.Input is { } raw)
        {
            // NumberStyles.None accepts bare digits only, so a sign, spaces or any bad text gives
            // -1, which then fails Readable.
            input = int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            return Readable(input);
        }
        return TryGetInput(button.Button, start, out input);
    }

    public static bool TryGetInput(CabinetButton button, int start, out int input)
    {
        // Play is taken from the caller's start input, which is returned without a Readable check.
        if (button == CabinetButton.Play)
        {
            input = start;
            return true;
        }
        var panel = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(b => b.Button == button);
        input = panel?.Input ?? -1;
        return panel is not null;
    }

    /// <summary>
    /// Position plus one is the coin code; codes 5 and 8 have no value.
    /// </summary>
    private static readonly int?[] CodePence =
        { 100, 50, 20, 10, null, 200, 5, null };

    public static int? PenceOfCode(int code) =>
        code is >= 1 and <= 8 ? CodePence[code - 1] : null;

    public static int? CodeOfPence(int pence)
    {
        // The first match wins; for example, 20 pence is at index 2 and gives code 3, and a value
        // not in the table gives null.
        var index = Array.IndexOf(CodePence, pence);
        return index < 0 ? null : index + 1;
    }

    public static int? NoteCode(int pence) => pence switch
    {
        500 => 1,
        1000 => 2,
        2000 => 3,
        _ => null,
    };

    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => null,
    };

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

    public static string CoinLabel(int pence) =>
        pence < 100 || pence % 100 != 0 ? pence.ToString(CultureInfo.InvariantCulture) + "p"
            : $"£{(pence / 100).ToString(CultureInfo.InvariantCulture)}";

    public static IReadOnlyList<int> CoinValues { get; } = [10, 20, 50, 100, 200];
}

public sealed record Scorpion5PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key, bool Latched = false);
