using System.Globalization;

using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pyramid;

/// <summary>Binds an imported .fml layout's lamps, buttons, digits and reels to a Pyramid board.</summary>
public sealed class PyramidFmlBinding : IFmlBoardBinding
{
    public const int LedChannel = 0;
    public const int AlphaChannel = 1;
    public const int MfmeColumns = 5;
    /// <summary>Steps in one turn of a reel.</summary>
    public const int ReelStepsPerTurn = 400;
    public const int StartLayoutInput = 15;

    public string BoardKey => PyramidBoardSet.BoardKey;

    public int? StartInput => StartLayoutInput;

    /// <summary>Lamps 0-255, eight to a column.</summary>
    public LampBinding? Lamp(int number) => number is >= 0 and < 256 ? new LampBinding(number / 8, number % 8) : null;

    /// <summary>Inputs 0-39 are bound by number; any other input leaves the button with no input and no key.</summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (input is not { } n) return button;
        // An out-of-range input also loses its key, so pressing it reaches no input.
        return n is >= 0 and < 40 ? button with { Input = n.ToString(CultureInfo.InvariantCulture) } : button with { Input = null, Key = null };
    }

    /// <summary>
    /// Digit 0 is column 1 bit 0. Digits 1-2 are column 0 bits 0-1. Digits 3-15 are column 1 bits
    /// 1-13, so digit 5 is (1, 3).
    /// </summary>
    public (int, int)? Digit(int number) => number switch
    {
        0 => (1, 0),
        1 or 2 => (0, number - 1),
        >= 3 and < 16 => (1, number - 2),
        _ => null,
    };

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>
    /// Steps per stop are reckoned against a 400-step turn.
    /// </summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, -1);
}
