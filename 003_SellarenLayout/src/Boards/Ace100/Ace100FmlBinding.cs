using System;
using System.Globalization;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Ace100;

/// <summary>
/// The board a .fml's inputs, outputs and displays mean on the System 100.
/// </summary>
public sealed class Ace100FmlBinding : IFmlBoardBinding
{
    /// <summary>The port the win-counter digits are on.</summary>
    public const int LedChannel = 0;

    /// <summary>The four win-counter digits.</summary>
    public const int DigitCount = 4;

    /// <summary>The Start button's input, input 12.</summary>
    public const int Start = 12;

    public string BoardKey => Ace100BoardSet.BoardKey;

    public int? StartInput => Start;

    /// <summary>
    /// Lamps 0-127 go to 16 ports of 8 bits each, e.g. lamp 13 is port 1, bit 5.
    /// </summary>
    public LampBinding? Lamp(int number) => number is >= 0 and < 128
        ? new LampBinding(number / 8, number % 8) : null;

    public ButtonElement? BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button with no input is returned unchanged.
        if (input is not int taken) return button;

        // 64 input lines.
        if (taken is < 0 or > 63) return button with { Input = null, Key = null };

        // A coin value passed in replaces the button's own; otherwise the button keeps its value.
        return button with { Input = taken.ToString(CultureInfo.InvariantCulture), CoinPence = coinPence ?? button.CoinPence };
    }

    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A legend value always wins. Without a non-zero field 41 and a field 24, the legend's
        // value is returned as it is, even when null.
        if (legendPence is not null || record.Int(41, 0) == 0 || !record.Common.ContainsKey(24)) return legendPence;
        return record.Int(24, 0) switch
        {
            34 => 50,
            35 => 10,
            _ => null,
        };
    }

    /// <summary>
    /// All four digits share port 0, one channel per digit.
    /// </summary>
    public (int, int)? Digit(int number) => number is >= 0 and < DigitCount ? (LedChannel, number) : null;

    /// <summary>The key of a reel stop.</summary>
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>The steps a stop takes, on a 160-step reel.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, 160);
}
