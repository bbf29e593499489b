using Sellaren.Core.Boards.Marian;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Marian;

/// <summary>
/// The Marian's half of reading an FML: which byte and bit a lamp or digit number falls on, which
/// input a button stands for, what a coin is worth, and the reel stops. Lamps are eight to a byte:
/// number = byte*8 + bit, so the first 128 numbers cover sixteen bytes.
/// </summary>
public sealed class MarianFmlBinding : IFmlBoardBinding
{
    public string BoardKey => MarianBoardSet.BoardKey;

    /// <summary>The board's two LED channels.</summary>
    public const int LedChannel = 0;
    public const int SecondLedChannel = 1;

    public LampBinding? Lamp(int number)
        => number is < 0 or >= 128 ? null : new LampBinding(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (input is not { } bit) return button;
        // Only inputs 0–39 exist. Out of range, both input and key are cleared so the button
        // triggers nothing.
        if (bit is < 0 or >= 40)
            return button with { Input = null, Key = null };
        // With no coin value given, the button keeps the one it already had.
        return button with { Input = bit.ToString(System.Globalization.CultureInfo.InvariantCulture), CoinPence = coinPence ?? button.CoinPence };
    }

    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A legend's sum stands; otherwise a coin record's input (field 24) is looked up in the
        // board's coin table.
        if (legendPence != null || record.Int(41) == 0 || !record.Common.ContainsKey(24)) return legendPence;
        var input = (int)record.Int(24);
        // The first coin with this input and a positive value wins; with none, the result is null.
        return MarianBoard.Coins.Where(c => c.Pence > 0 && c.Input == input).Select(c => (int?)c.Pence).FirstOrDefault();
    }

    public (int, int)? Digit(int number)
        => number is >= 0 and < 16 ? (number / 8, number % 8) : null;

    /// <summary>The key for a reel stop, as the shared reel-strip theme gives it.</summary>
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>Steps per reel stop, as the shared reel-strip theme reckons them.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public int SelriDorReelShift => 4;
}
