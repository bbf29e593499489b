using System.Globalization;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto5;

// The Pluto 5 FML dialect. A lamp is addressed by channel byte, then bit.
public sealed class Pluto5FmlBinding : IFmlBoardBinding {
    public const int LedChannel = 1;
    public const int Inputs = 96;
    public const int NoteByte = 3;

    /// <summary>
    /// A denomination not listed here gives LineFor a bit of 0.
    /// </summary>
    public static IReadOnlyList<(byte Bit, NoteDenomination Note)> NoteLines { get; } =
        [(0x02, NoteDenomination.Five), (0x04, NoteDenomination.Ten), (0x08, NoteDenomination.Twenty)];

    public string BoardKey => "pluto5";

    /// <summary>
    /// Eight lamps per channel byte: lamp 19 is channel 2, bit 3. Numbers outside 0–255 have no
    /// lamp.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number is < 0 or >= 256 ? null : new LampBinding(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        // A coin switch may be given by its value rather than by its input.
        if (coinPence is { } value)
        {
            // A value matching a denomination becomes a note, keeping the input only if it is a
            // note line; any other value is stored as pence with no input.
            return Enum.IsDefined(typeof(NoteDenomination), value)
                ? button with { Note = (NoteDenomination)value, Input = input is { } line && NoteOn(line) is not null ? Text(line) : null }
                : button with { NotePence = value, Input = null };
        }

        if (input is not { } i || i < 0 || i >= Inputs)
        {
            // No input leaves the button unchanged; an out-of-range input also clears its key.
            return input is null ? button : button with { Key = null };
        }

        // Only inputs 24–31 can be notes: input 25 is bit 0x02, so P500.
        var note = NoteOn(i);
        return note is { } coin
            ? button with { Note = coin, Input = Text(i) }
            : button with { Input = Text(i) };
    }

    // The note acceptor occupies input byte NoteByte; which denomination
    // depends on which bit the machine has wired there.
    public static NoteDenomination? NoteOn(int input) =>
        input / 8 != NoteByte ? null : (byte)(1 << input % 8) is var line && NoteLines.FirstOrDefault(n => n.Bit == line) is { Bit: not 0 } found ? found.Note : null;

    // The line a keyed pulse energises when the firmware is asked to credit
    // `note`. Credited over the same wire the acceptor uses, so the emulated
    // path is indistinguishable from a real one.
    public static byte LineFor(NoteDenomination note) => NoteLines.FirstOrDefault(n => n.Note == note).Bit;

    public (int, int)? Digit(int number) =>
        number is < 0 or >= 16 ? null : (1, number);

    // Reel stops are theme entries, so they share ReelStripTheme's addressing.
    public int? ReelStopKey(int reel, int stop) =>
        reel < 0 || stop is < 0 or >= 100 ? null : ReelStripTheme.ThemeKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Band(record);

    private static string Text(int input) => input.ToString(CultureInfo.InvariantCulture);
}
