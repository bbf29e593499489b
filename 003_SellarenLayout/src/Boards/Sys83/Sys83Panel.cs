using System.Globalization;
using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// The MW7056.1's control panel, as far as it exists to a front end:
/// the panel's legend and the board inputs it goes through, for the
/// window that stands in for the panel and for logs to speak in.
/// </summary>
public static class Sys83Panel
{
    /// <summary>
    /// 25 is this fitment's £1 input; it is on the jumper plug that
    /// substitutes for that cable on every game seen.
    /// </summary>
    public const int TestInput = 12, DoorInput = 13, TwentyTubeInput = 24, PoundEnableInput = 25, TokenTubeInput = 26, RefillInput = 31;

    /// <summary>The switch a panel button closes, or false when the binding has no such input for it.</summary>
    public static bool TryGetInput(ButtonElement button, out int input)
    {
        // A null button is rejected before its binding or its cabinet button is read.
        ArgumentNullException.ThrowIfNull(button);

        // An input written in the binding takes priority over the cabinet button's usual switch.
        // If that text is not a plain number or is out of range, the method returns false and does
        // not fall back to the button.
        if (button.Input is { } text)
        {
            // NumberStyles.None accepts digits only, so "+12", " 12" and "-1" all fail. A failed
            // parse becomes -1 so the range test below rejects it.
            input = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
            // Board inputs run from 0 to 39, the forty bits held by a profile's five switch-level
            // bytes. "40" parses but is refused.
            return input is >= 0 and < 40;
        }
        // With no input text, the cabinet button's entry in the panel lists decides.
        return TryGetInput(button.Button, out input);
    }

    /// <summary>The switch a panel button closes, or false when it is not one.</summary>
    public static bool TryGetInput(CabinetButton button, out int input)
    {
        // Player buttons are searched before service buttons, so a CabinetButton listed in both
        // would take the player entry's input.
        var match = PlayerButtons.Concat(ServiceButtons).FirstOrDefault(option => option.Button == button);
        // -1 is the same no-input value that the text path gives.
        input = match?.Input ?? -1;
        return match is not null;
    }

    /// <summary>The pence a coin input is worth on this fitment, or none for a game's own pulses.</summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        _ => null,
    };

    /// <summary>The coin input for a pence value on this fitment, if there is one.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        _ => null,
    };

    /// <summary>A pence value as printed on this game's inputs.</summary>
    public static string CoinLabel(int pence) => pence >= 100 && pence % 100 == 0
        ? "£" + (pence / 100).ToString(CultureInfo.InvariantCulture)
        : pence.ToString(CultureInfo.InvariantCulture) + "p";

    /// <summary>
    /// The player buttons.
    /// </summary>
    public static IReadOnlyList<Sys83PanelButton> PlayerButtons { get; } =
    [
        new("hold1", "HOLD 1", 16, CabinetButton.Hold1, 49),
        new("hold2", "HOLD 2", 17, CabinetButton.Hold2, 50),
        new("hold3", "HOLD 3", 18, CabinetButton.Hold3, 51),
        new("cancel", "CANCEL", 19, CabinetButton.Cancel, 66),
        new("grab", "GRAB MORE", 21, CabinetButton.Grab, 71),
        new("run", "RUN FOR IT", 22, CabinetButton.Run, 82),
        new("gamble", "GAMBLE", 10, CabinetButton.Gamble, 88),
        new("nudge", "NUDGE UP", 8, CabinetButton.Nudge, 78),
        new("supernudge", "SUPER NUDGE", 9, CabinetButton.SuperNudge, 83),
        new("collect", "COLLECT", 23, CabinetButton.Collect, 67),
        new("start", "START", 20, CabinetButton.Start, 32),
    ];

    /// <summary>
    /// The service switches, which this fitment keeps on jumper plugs that
    /// "may be removed but must normally be left in position" (MW7056.1
    /// p15).
    /// </summary>
    public static IReadOnlyList<Sys83PanelButton> ServiceButtons { get; } =
    [
        new("test", "TEST", 12, CabinetButton.Test, 116),
        new("door", "DOOR", 13, CabinetButton.Door, 117, Latched: true),
        new("refill", "REFILL", 31, CabinetButton.Refill, 118, Latched: true),
        // Pence tube low: this fitment accepts that coin rather than not.
        new("tube20", "20P TUBE", 24, CabinetButton.TwentyTubeLow, 119, Latched: true),
        // The substitute coin input, closed by the jumper plug rather than
        // being jumpered out of the wiring.
        new("pound", "£1 ENABLE", 25, CabinetButton.PoundEnable, 120, Latched: true, ClosedAtPowerOn: true),
        new("tokentube", "TOKEN TUBE", 26, CabinetButton.TokenTubeLow, 121, Latched: true),
    ];
}

/// <summary>One of the panel's legended buttons, with the switches it meets at.</summary>
/// <param name="Input">The board input it closes when the cable or a jumper plug carries it; some panels hang it elsewhere.</param>
/// <param name="Button">The wiring the builtin panel drives it through, which reads more lines than this input.</param>
/// <param name="Key">The 8255 bit it meets (MW7056.0 pp41-44), which is what a staging ROM sees when the cabinet buttons are taped straight to it and this board is mirrored.</param>
/// <param name="Latched">A switch that holds until it is polled again rather than being momentary.</param>
/// <param name="ClosedAtPowerOn">Closed out of the box, and simulated only when a key asks for it.</param>
public sealed record Sys83PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key, bool Latched = false, bool ClosedAtPowerOn = false);
