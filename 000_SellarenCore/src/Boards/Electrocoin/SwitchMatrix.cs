using Sellaren.Core.Buttons;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The fleet's switch harness: the input port and bit each deck button closes. Input <c>n</c> is
/// bit <c>n % 8</c> of port <c>n / 8</c>; the start button is the game's credit button.
/// </summary>
public static class SwitchMatrix
{
    /// <summary>One switch line: an input port and the bit (mask) within it.</summary>
    public readonly record struct SwitchLine(int Port, byte BitMask)
    {
        /// <summary>The line of a button the harness does not wire; it matches no input.</summary>
        public static SwitchLine Unwired { get; } = new(-1, 0x01);

        /// <summary>Whether the line is wired to an input.</summary>
        public bool IsWired => Port >= 0 && BitMask != 0;
    }

    /// <summary>Port 7 bit 6: where the fleet wires the auto-start button.</summary>
    public static SwitchLine AutoStartLine { get; } = new(7, 0x40);

    /// <summary>
    /// The line <paramref name="button"/> closes on <paramref name="profile"/>'s game, or on the
    /// fleet's harness with none. A game whose auto-start is not on port 7 bit 6 has it beside
    /// the gamble button instead.
    /// </summary>
    public static SwitchLine LineFor(CabinetButton button, RomProfile? profile = null) => button switch
    {
        CabinetButton.Hold1 => new(0, 0x01),
        CabinetButton.Hold2 => new(0, 0x02),
        CabinetButton.Hold3 => new(0, 0x04),
        CabinetButton.Cancel => new(0, 0x08),
        CabinetButton.Collect => new(0, 0x10),
        CabinetButton.Credit1 or CabinetButton.Start => new(0, 0x20),
        CabinetButton.Nudge => new(0, 0x40),
        CabinetButton.Gamble => new(0, 0x80),
        CabinetButton.Award => new(1, 0x01),
        CabinetButton.Card => new(1, 0x02),
        CabinetButton.Light => new(1, 0x04),
        CabinetButton.Hold => new(1, 0x08),
        CabinetButton.Exchange => new(1, 0x10),
        CabinetButton.Take => new(1, 0x20),
        CabinetButton.Autoplay when profile is { AutoStartOnPort7Bit6: false } => new(1, 0x40),
        CabinetButton.Autoplay => AutoStartLine,
        _ => SwitchLine.Unwired,
    };
}
