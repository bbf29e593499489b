using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>The Impact cabinet panel: which physical button taps which wired input, which
/// pence value each coin denomination stands for, and how coin values are labelled.</summary>
public static class ImpactPanel
{
    /// <summary>The wired input of the back door switch.</summary>
    public const int BackDoorInput = 0x20;

    /// <summary>The input row (inputs 72-79) that a button's own input number never
    /// resolves to.</summary>
    public const int CoinRow = 9;

    /// <summary>Resolve a button to its wire via the element's raw <c>input</c> number (a
    /// decimal string). A non-parsing, out-of-range or coin-row value does not resolve; an
    /// element without an input falls back to the fixed map below.</summary>
    public static bool TryGetInput(ButtonElement button, int startInput, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A present input is final: when it fails to resolve, the method returns false and never
        // falls back to the fixed map.
        if (button.Input is { } wire)
        {
            // NumberStyles.None accepts digits only, so "+5", " 5" or a value that overflows int
            // becomes -1.
            input = int.TryParse(
                wire,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int parsed)
                ? parsed
                : -1;
            // This accepts 0 to 79 outside the coin row: 75 / 8 = 9 is rejected and 71 / 8 = 8
            // passes. On false, input may still hold the parsed number, so check the return value.
            return input is >= 0 and < 80 && input / 8 != CoinRow;
        }

        return TryGetInput(button.Button, startInput, out input);
    }

    public static bool TryGetInput(CabinetButton button, int startInput, out int input)
    {
        // A negative startInput falls through to the fixed START input, 40.
        if (button == CabinetButton.Start && startInput >= 0)
        {
            input = startInput;
            return true;
        }

        // Player buttons are searched before service ones and the first match wins. An unmapped
        // button gives -1 and false.
        ImpactPanelButton? declared = PlayerButtons
            .Concat(ServiceButtons)
            .FirstOrDefault(b => b.Button == button);
        input = declared?.Input ?? -1;
        return declared is not null;
    }

    /// <summary>The pence value of a coin denomination, or null when the panel does not
    /// take it.</summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.FivePence => 5,
        _ => null,
    };

    /// <summary>The coin denomination of a pence value, or null when there is none.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        _ => null,
    };

    /// <summary>A coin label: whole pounds as "£n", everything else as "np".</summary>
    public static string CoinLabel(int pence)
    {
        // For example, 200 gives "£2", 250 gives "250p" and 50 gives "50p".
        if (pence < 100 || pence % 100 != 0)
        {
            return pence.ToString(CultureInfo.InvariantCulture) + "p";
        }

        return "£" + (pence / 100).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// These share their input numbers with Start, Holds and Other in ImpactKnownRamMaps, and all
    /// lie outside the coin row 72 to 79.
    /// </summary>
    public static IReadOnlyList<ImpactPanelButton> PlayerButtons { get; } =
    [
        new("cancel", "CANCEL", 46, CabinetButton.Cancel, 66, Latched: false),
        new("hold1", "HOLD 1", 43, CabinetButton.Hold1, 90),
        new("hold2", "HOLD 2", 44, CabinetButton.Hold2, 88),
        new("hold3", "HOLD 3", 45, CabinetButton.Hold3, 67),
        new("collect", "COLLECT", 41, CabinetButton.Collect, 76),
        new("exchange", "EXCHANGE", 42, CabinetButton.Exchange, 69),
        new("play40", "40P PLAY", 33, CabinetButton.ButtonCoin5, 81),
        new("play60", "60P PLAY", 34, CabinetButton.ButtonCoin10, 87, Latched: false),
        new("play100", "£1 PLAY", 35, CabinetButton.ButtonOptionTwo, 82),
        new("start", "START", 40, CabinetButton.Start, 32),
    ];

    /// <summary>Service switches; the back door latches.</summary>
    public static IReadOnlyList<ImpactPanelButton> ServiceButtons { get; } =
    [
        new("backdoor", "BACK DOOR", BackDoorInput, CabinetButton.BackDoor, 119, Latched: true),
    ];
}

/// <summary>One cabinet button: its id and caption, its wired input, the
/// <c>CabinetButton</c> it routes to, its lamp key, and whether it latches.</summary>
public sealed record ImpactPanelButton(
    string Id,
    string Caption,
    int Input,
    CabinetButton Button,
    int Key,
    bool Latched = false);
