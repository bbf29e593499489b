using System.Globalization;
using Sellaren.Core.Input;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu1;

/// <summary>
/// The MPU1 core's slice of an FML file: its lamps, buttons, coin lines and reels.
/// </summary>
public sealed class Mpu1FmlBinding : IFmlBoardBinding
{
    public const int Start = 5;

    public string BoardKey => Mpu1BoardSet.BoardKey;

    public int? StartInput => Start;

    private static readonly int?[] CoinLines = [5, 10, null, 50]; // 5p, 10p, unfitted, 50p

    /// <summary>
    /// Lamps 0 to 12 map to a byte and a bit. For example, lamp 10 maps to (1, 2). Other numbers
    /// stay unbound.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number switch
        {
            >= 0 and < 13 => new LampBinding(number / 8, number % 8),
            _ => null,
        };

    public ButtonElement? BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button with no input is left unchanged.
        if (input is not { } activation) return button;

        // Inputs 0 to 11 are bound, and the coin value is kept unless one is given. Any other
        // input clears Input and Key, so the button drives nothing.
        return activation switch
        {
            >= 0 and < 12 => button with
            {
                Input = activation.ToString(CultureInfo.InvariantCulture),
                CoinPence = coinPence ?? button.CoinPence,
            },
            _ => button with { Input = null, Key = null },
        };
    }

    /// <summary>One line apiece, a coin's unit read from its legend's exact value.</summary>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A coin's value is only derived when there is no legend value, it is a coin, and it names
        // a coin input.
        if (legendPence is not null || record.Int(FmlColumn.CoinType, 0) == 0 ||
            !record.Common.ContainsKey(FmlColumn.CoinInput))
            return legendPence; // an override rides; nothing is left to guess

        // Coin inputs 8 to 11 map to CoinLines 0 to 3. For example, input 9 gives 10p, while input
        // 10 and inputs outside 8 to 11 give null.
        var slot = (int)record.Int(FmlColumn.CoinInput, 0) - 8;
        return slot is >= 0 and < 4 ? CoinLines[slot] : null;
    }

    public (int, int)? Digit(int number) => null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, 400);
}
