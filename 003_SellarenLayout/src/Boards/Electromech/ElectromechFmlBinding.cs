using System.Globalization;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// The electromech's half of reading an FML: a button's input is the circuit switch of that number,
/// a coin button is bound to the switch its coin drops on, lamps are eight to a byte, and reel stops
/// take the shared reel-strip theme.
/// </summary>
public sealed class ElectromechFmlBinding(int? startSwitch, IReadOnlyList<ElectromechCoin> coins) : IFmlBoardBinding
{
    private readonly IReadOnlyList<ElectromechCoin> _coins = coins ?? [];

    public string BoardKey => ElectromechBoardSet.BoardKey;

    public int? StartInput => startSwitch;

    public LampBinding Lamp(int number) => number < 0 ? null : new LampBinding(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A coin the machine takes is bound to its coin switch; any other value stays a plain input.
        if (coinPence is int pence && _coins.FirstOrDefault(c => c.Pence == pence) is { } coin)
            return button with { Input = coin.Switch.ToString(CultureInfo.InvariantCulture), CoinPence = pence };
        return input is int switchNumber and >= 0
            ? button with { Input = switchNumber.ToString(CultureInfo.InvariantCulture), CoinPence = coinPence ?? button.CoinPence }
            : button;
    }

    public (int, int)? Digit(int number) => number >= 0 ? (number / 8, number % 8) : null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);
}
