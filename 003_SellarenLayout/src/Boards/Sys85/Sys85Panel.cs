using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// The Bally <c>sys85.cpu</c> fruit-machine panel.
/// </summary>
/// <remarks>
/// <para>
/// 85MON.MAC: "<c>outport 3,a ; ­ 3=drive fruits  *****KEY EXIT</c>" and
/// "<c>adcons  35  ; 5x7 input pattern CT0*BOOKKEEPING</c>". Port 3 is the keypad strobe: the CPU
/// drives a strobe line, and the switch matrix is returned on port 0. <see cref="KeyStrobes"/> says
/// which pulses drive the matrix at all. It is empty on the fitted Bally machine — the buttons are
/// wired straight on, whatever the key lines do, which is what made the keypad work. It still has
/// to be written, because this emulation classes the switch strip as a keypad, and Bally's closures
/// are classified Normal: left at keypad bounce time, the button would un-close within the first
/// strobe period and reach the game for a single frame.
/// </para>
/// <para>
/// The inputs are <i>inverted</i>: the switch buzzer reads <i>stopped</i>, so a pressed button
/// leaves its input LOW. Because inversion is judged per switch byte, getting that byte wrong
/// inverts a whole keypad strobe — seven buttons.
/// </para>
/// </remarks>
public static class Sys85Panel
{
    /// <summary>
    /// The strobes of the switch matrix that are driven as a keypad. Empty: the panel's switches are
    /// wired straight on.
    /// </summary>
    public static IReadOnlySet<int> KeyStrobes { get; } = new HashSet<int>();

    /// <summary>
    /// The player panel. <c>Input</c> is the port 0 status bit (strobe × 8 + column). START is alone
    /// on strobe 2: it is the only thing that starts a game.
    /// </summary>
    public static IReadOnlyList<Sys85PanelButton> PlayerButtons { get; } =
    [
        new("cancel", "CANCEL", 1 * 8 + 0, CabinetButton.Exit, 66),
        new("hold1", "HOLD 1", 1 * 8 + 1, CabinetButton.Hold1, 90),
        new("hold2", "HOLD 2", 1 * 8 + 2, CabinetButton.Hold2, 88),
        new("hold3", "HOLD 3", 1 * 8 + 3, CabinetButton.Hold3, 67),
        new("hold4", "HOLD 4", 1 * 8 + 4, CabinetButton.Hold4, 86),
        new("collect", "COLLECT", 1 * 8 + 5, CabinetButton.CashOut, 69),
        new("nudge", "NUDGE", 1 * 8 + 6, CabinetButton.Right, 78),
        new("start", "START", 2 * 8 + 1, CabinetButton.Start, 32)
    ];

    /// <summary>The service panel. TEST is a switch; REFILL, SERVICE DOOR and BACK DOOR are latched.</summary>
    public static IReadOnlyList<Sys85PanelButton> ServiceButtons { get; } =
    [
        new("test", "TEST", 5, CabinetButton.MenuNavigate, 116),
        new("refill", "REFILL", 28, CabinetButton.HopperPayout, 117, Latched: true),
        new("servicedoor", "SERVICE DOOR", 29, CabinetButton.Minus, 118, Latched: true),
        new("backdoor", "BACK DOOR", 30, CabinetButton.Plus, 119, Latched: true)
    ];

    /// <summary>
    /// The input a button names.
    /// </summary>
    /// <returns>Whether the button names one.</returns>
    public static bool TryGetInput(ButtonElement button, out int input)
    {
        // A null button is a caller error, not an absent input, so it throws rather than returning
        // false.
        ArgumentNullException.ThrowIfNull(button);

        // An explicit input id on the element takes precedence over its cabinet button, even when
        // the id fails to parse.
        if (button.Input is { } id)
        {
            // NumberStyles.None rejects signs, spaces and hex, so "-3", " 5" or "1A" all become -1
            // and fail the range check.
            input = int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : -1;

            // Valid inputs are 0 to 39: five strobes of eight columns, with input / 8 as the
            // strobe (17 is strobe 2, column 1). Inputs on a keypad strobe are refused; KeyStrobes
            // is empty, so that part never refuses today.
            return input is >= 0 and < 5 * 8 && !KeyStrobes.Contains(input / 8);
        }

        // With no explicit id, the element's cabinet button is looked up on the panel instead.
        return TryGetInput(button.Button, out input);
    }

    /// <summary>
    /// The input a cabinet button drives, if the panel has one.
    /// </summary>
    /// <returns>Whether the panel has that button.</returns>
    public static bool TryGetInput(CabinetButton button, out int input)
    {
        // Player buttons are searched before service buttons, and the first match wins if a
        // cabinet button were ever listed twice.
        var match = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(b => b.Button == button);
        // The out value is -1 whenever the panel has no button for it.
        input = match?.Input ?? -1;

        return match is not null;
    }

    /// <summary>
    /// The pence value of an accepted coin.
    /// </summary>
    public static int? Pence(CoinDenomination coin)
    {
        // Only these four coins have a pence value; any other denomination gives null rather than
        // a guess.
        return coin switch
        {
            CoinDenomination.TenPence => 10,
            CoinDenomination.TwentyPence => 20,
            CoinDenomination.FiftyPence => 50,
            CoinDenomination.Pound => 100,
            _ => null
        };
    }

    /// <summary>The coin an acceptance denominates.</summary>
    public static CoinDenomination? Denomination(int pence)
    {
        // This is the inverse of Pence; any other amount, including zero or negatives, has no
        // denomination.
        return pence switch
        {
            10 => CoinDenomination.TenPence,
            20 => CoinDenomination.TwentyPence,
            50 => CoinDenomination.FiftyPence,
            100 => CoinDenomination.Pound,
            _ => null
        };
    }

    /// <summary>How many pence a line is worth, as a sterling label.</summary>
    public static string CoinLabel(int pence)
    {
        // Only whole pounds get the £ form: 200 gives "£2", but 150 gives "150p" and 50 gives
        // "50p".
        return pence >= 100 && pence % 100 == 0
            ? "£" + (pence / 100).ToString(CultureInfo.InvariantCulture)
            : pence.ToString(CultureInfo.InvariantCulture) + "p";
    }

    /// <summary>TEST on the service panel.</summary>
    public const int TestInput = 5;

    /// <summary>REFILL on the service panel.</summary>
    public const int RefillInput = 28;

    /// <summary>SERVICE DOOR on the service panel.</summary>
    public const int ServiceDoorInput = 29;

    /// <summary>BACK DOOR on the service panel.</summary>
    public const int BackDoorInput = 30;
}

/// <summary>
/// One Bally 771324 panel button.
/// </summary>
/// <param name="Id">The panel-bundle button id.</param>
/// <param name="Caption">What is printed on it.</param>
/// <param name="Input">The port 0 status bit.</param>
/// <param name="Button">The cabinet button it drives — <see cref="CabinetButton.Exit"/> for CANCEL.</param>
/// <param name="Key">The MAME fruit-machine key that fires it.</param>
/// <param name="Latched">Whether MAME's default port value holds it closed (REFILL, SERVICE DOOR, BACK DOOR).</param>
public sealed record Sys85PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key, bool Latched = false);
