using System.Globalization;
using System.Numerics;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// The artifact's physical button panel.
///
/// The service pair (refill door, cash door) sits on inputs 25 and 39.
/// <see cref="BoardInput"/> maps an MFME input to its board input.
/// </summary>
public static class M1abPanel
{
    /// <summary>
    /// These must match the Input values of the refill and cash door entries in ServiceButtons.
    /// </summary>
    public const int RefillInput = 25;
    public const int CashBoxInput = 39;

    /// <summary>
    /// The board input an MFME input maps to: eight inputs per board, with the
    /// lowest bit first.  Returns -1 for inputs below 8 or without a board.
    /// </summary>
    public static int BoardInput (int mfmeInput)
    {
        var (board, bitMask) = M1abBoard.InputSwitch(mfmeInput);

        // This check runs after the lookup, so inputs below 8 give -1 even when a board is found.
        if (board < 0 || mfmeInput < 8)
            return -1;

        // Eight inputs per board, offset by the bit's position. For example, board 2 with mask
        // 0b0001_0000 gives 2 * 8 + 4 = 20.
        return board * 8 + BitOperations.TrailingZeroCount(bitMask);
    }

    public static bool TryGetInput (ButtonElement button, out int input)
    {
        ArgumentNullException.ThrowIfNull(button);

        if (button.Input is {} text)
        {
            // NumberStyles.None rejects signs, spaces and separators, so text like "-5" or " 40"
            // fails to parse. It then maps through -1 and the method returns false.
            var parsed = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var boardInput);
            input = BoardInput(parsed ? boardInput : -1);
            return input >= 0;
        }

        // Only buttons with no Input text fall back to the lookup by cabinet button.
        return TryGetInput(button.Button, out input);
    }

    public static bool TryGetInput (CabinetButton button, out int input)
    {
        // Player buttons are searched before service buttons, and the first match wins.
        var panel = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(b => b.Button == button);
        input = panel is null ? -1 : BoardInput(panel.Input);
        return panel is not null;
    }

    /// <summary>
    /// The player buttons.
    /// </summary>
    public static IReadOnlyList<M1abPanelButton> PlayerButtons { get; } =
    [
        new ("cancel", "CANCEL", 40, CabinetButton.Cancel, (int)ConsoleKey.B),
        new ("hold1", "HOLD 1", 41, CabinetButton.Hold1, (int)ConsoleKey.Z),
        new ("hold2", "HOLD 2", 42, CabinetButton.Hold2, (int)ConsoleKey.X),
        new ("hold3", "HOLD 3", 43, CabinetButton.Hold3, (int)ConsoleKey.C),
        new ("collect", "COLLECT", 45, CabinetButton.Collect, (int)ConsoleKey.V),
        new ("exchange", "EXCHANGE", 46, CabinetButton.Exchange, (int)ConsoleKey.E),
        new ("start", "START", 47, CabinetButton.Start, (int)ConsoleKey.Spacebar),
    ];

    /// <summary>
    /// Service-side doors, both latched.
    /// </summary>
    public static IReadOnlyList<M1abPanelButton> ServiceButtons { get; } =
    [
        new ("refill", "REFILL", 25, CabinetButton.Refill, (int)ConsoleKey.F6, Latched: true),
        new ("cashbox", "CASH DOOR", 39, CabinetButton.CashDoor, (int)ConsoleKey.F7, Latched: true),
    ];

    /// <summary>10p, 20p, 50p and £1.</summary>
    public static int? Pence (CoinDenomination coin) => coin switch {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        _ => null
    };

    public static CoinDenomination? Denomination (int pence)
        => pence switch {
            10 => CoinDenomination.TenPence,
            20 => CoinDenomination.TwentyPence,
            50 => CoinDenomination.FiftyPence,
            100 => CoinDenomination.Pound,
            _ => null
        };

    /// <summary>
    /// Only whole pounds of at least 100 get the £ form. For example, 200 gives "£2", 250 gives
    /// "250p" and 0 gives "0p".
    /// </summary>
    public static string CoinLabel (int pence)
        => pence >= 100 && pence % 100 == 0
            ? $"£{pence / 100}"
            : $"{pence.ToString(CultureInfo.InvariantCulture)}p";
}

/// <summary>
/// A panel button as the cabinet sees it: where it sits, what it reports, and
/// which key presses it.
/// </summary>
public sealed record M1abPanelButton (string Id, string Caption, int Input, CabinetButton Button, int Key,
    bool Latched = false);
