using System;
using System.Collections.Generic;
using Sellaren.Core.Boards.PclMaxi;
using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>The switch numbering of the PCL Maxi panel - the shared FML/web layer per-board
/// constants (ADR-051): START, the door, the test switch and the coin lines.</summary>
public static class PclMaxiPanel
{
    /// <summary>Switch 53: START.</summary>
    public const int StartInput = 53;

    /// <summary>Switch 37: the door interlock.</summary>
    public const int DoorInput = 37;

    /// <summary>Switch 42: the test switch (ADR-062); the viewport's Test button is its key.</summary>
    public const int TestInput = 42;

    /// <summary>The switch a panel button presses, or null when its input is not a switch the
    /// board knows.</summary>
    public static int? Input(ButtonElement button)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Input text, when present, decides alone: text that is not a known switch gives null and
        // never falls back to the cabinet button.
        if (button.Input is { } text)
        {
            // The number language, exactly: digits only, no sign or spaces.
            return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
                && PclMaxiBoard.InputSwitch(number).Item1 >= 0 ? number : null;
        }
        // With no input text the cabinet button decides; only Start maps to a switch.
        return Input(button.Button);
    }

    /// <summary>The switch a cabinet button presses.</summary>
    public static int? Input(CabinetButton button) =>
        button == CabinetButton.Start ? StartInput : null;

    /// <summary>The coin acceptor lines: switches 1-3.</summary>
    public static IReadOnlyList<int> CoinInputs { get; } = [1, 2, 3];
}
