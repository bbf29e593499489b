using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// The series-5 I/O panel for the Fruit Machine widget: start is input 16, exchange 17,
/// collect 18, the holds 19..21, cancel 22 and the door hooks 40..41.
/// </summary>
public static class Sys5Panel
{
    /// <summary>The door hooks.</summary>
    public const int Door1Input = 40;

    public const int Door2Input = 41;

    /// <summary>Column 7 (inputs 56..63), which a button's own input may not name.</summary>
    public const int CoinColumn = 7;

    /// <summary>
    /// Which panel line a cabinet button drives, if any: its own input when it names one in
    /// 0..63 outside the coin column, else the panel binding for its cabinet button.
    /// </summary>
    public static bool TryGetInput(ButtonElement button, int startInput, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (button.Input is { } explicitInput)
        {
            // NumberStyles.None accepts digits only: no sign, spaces or separators. So "-1" or "
            // 5" fail to parse and read as -1.
            input = int.TryParse(explicitInput, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                ? value
                : -1;
            // The column is input / 8, so 58 / 8 = 7 is refused. On a false return, input may
            // still hold the parsed number. An explicit Input that fails never falls back to the
            // cabinet button.
            return input is >= 0 and < 64 && input / 8 != CoinColumn;
        }

        // Reached only when the button names no input of its own.
        return TryGetInput(button.Button, startInput, out input);
    }

    /// <summary>
    /// As <see cref="TryGetInput(ButtonElement, int, out int)"/>, but for the bare enum value a
    /// layout sometimes records: Start resolves to <paramref name="startInput"/> when that is given.
    /// </summary>
    public static bool TryGetInput(CabinetButton button, int startInput, out int input)
    {
        // A negative startInput means no override, and Start then resolves to its panel line, 16.
        if (button == CabinetButton.Start && startInput >= 0)
        {
            input = startInput;
            return true;
        }

        // Player buttons are searched before service buttons. With no match, input is -1 and the
        // result is false.
        var panel = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(b => b.Button == button);
        input = panel?.Input ?? -1;
        return panel is not null;
    }

    /// <summary>The player buttons, named by their panel labels.</summary>
    public static IReadOnlyList<Sys5PanelButton> PlayerButtons { get; } =
    [
        new("exchange", "EXCHANGE", 17, CabinetButton.Exchange, 'E'),
        new("collect", "COLLECT", 18, CabinetButton.Collect, 'L'),
        new("hold3", "HOLD 3", 19, CabinetButton.Hold3, 'C'),
        new("hold2", "HOLD 2", 20, CabinetButton.Hold2, 'X'),
        new("hold1", "HOLD 1", 21, CabinetButton.Hold1, 'Z'),
        new("cancel", "CANCEL", 22, CabinetButton.Cancel, 'B'),
        new("start", "START", 16, CabinetButton.Start, ' '),
    ];

    /// <summary>The door hooks, latched switches.</summary>
    public static IReadOnlyList<Sys5PanelButton> ServiceButtons { get; } =
    [
        new("door1", "DOOR 1", Door1Input, CabinetButton.DoorOne, 'v', Latched: true),
        new("door2", "DOOR 2", Door2Input, CabinetButton.DoorTwo, 'w', Latched: true),
    ];

    /// <summary>A coin's value in pence.</summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        _ => null,
    };

    /// <summary>The denomination worth the given pence, if any.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        _ => null,
    };

    /// <summary>How a value reads: whole pounds with '£', anything else in pence with 'p'.</summary>
    public static string CoinLabel(int pence) =>
        pence >= 100 && pence % 100 == 0
            ? '£' + (pence / 100).ToString(CultureInfo.InvariantCulture)
            : pence.ToString(CultureInfo.InvariantCulture) + 'p';
}

/// <summary>One panel button: its id, caption, input, cabinet button and desktop key.</summary>
public sealed record Sys5PanelButton(
    string Id,
    string Caption,
    int Input,
    CabinetButton Button,
    int Key,
    bool Latched = false);
