using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>
/// The BLACKBOX board's half of reading an FML: lamps eight to a port byte (number = byte*8 + bit),
/// its 48 inputs, the five digits of its one display and its reels' stops.
/// </summary>
public sealed class BlackBoxFmlBinding : IFmlBoardBinding
{
    /// <summary>The inputs the board reads: six columns of eight.</summary>
    public const int Inputs = 48;

    /// <summary>The lamps the board drives: thirty-two port bytes of eight.</summary>
    public const int Lamps = 256;

    /// <summary>The digits of the board's display, on its one segment channel.</summary>
    public const int Digits = 5;

    public string BoardKey => BlackBoxBoardSet.BoardKey;

    public LampBinding? Lamp(int number)
        => number is < 0 or >= Lamps ? null : new LampBinding(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (input is not { } bit) return button;
        // An input the board does not read clears the key with it, so the button presses nothing.
        if (bit is < 0 or >= Inputs) return button with { Input = null, Key = null };
        // With no coin value given, the button keeps the one it already had.
        return button with { Input = bit.ToString(CultureInfo.InvariantCulture), CoinPence = coinPence ?? button.CoinPence };
    }

    public (int, int)? Digit(int number) => number is >= 0 and < Digits ? (0, number) : null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>Steps per stop on the board's 200-step reels.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, 200);
}
