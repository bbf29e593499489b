using System.Globalization;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// Binds an imported .fml layout to an electromech: a button's input is the circuit's switch of the
/// same number, a coin takes the pence of the coin on that switch, and the start button is the
/// profile's start switch.
/// </summary>
public sealed class ElectromechFmlBinding(int? startSwitch, IReadOnlyList<ElectromechCoin> coins) : IFmlBoardBinding
{
    /// <summary>A reel turns through 360 steps, a degree a step.</summary>
    public const int ReelStepsPerTurn = 360;

    private readonly IReadOnlyList<ElectromechCoin> _coins = coins ?? [];

    public string BoardKey => ElectromechBoardSet.BoardKey;

    public int? StartInput => startSwitch;

    public LampBinding Lamp(int number) => new(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (input is not { } n || n < 0) return button;
        var coin = _coins.FirstOrDefault(c => c.Switch == n);
        return button with
        {
            Input = n.ToString(CultureInfo.InvariantCulture),
            CoinPence = coin?.Pence ?? coinPence ?? button.CoinPence,
        };
    }

    public (int, int)? Digit(int number) => number >= 0 ? (0, number) : null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);
}
