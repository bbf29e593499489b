using System.Globalization;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Boards.Mps2.Binding;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// How an FML set's panel maps onto the MPS2: its lamps, buttons, digits and reels.
/// </summary>
public sealed class Mps2FmlBinding : IFmlBoardBinding {
    /// <summary>
    /// ReelStepsPerTurn matches the 200-step generic reel spec. DrawLead is passed to every reel
    /// offset.
    /// </summary>
    public const int LedChannel = 0, ReelStepsPerTurn = 200, DrawLead = 3;

    public string BoardKey => Mps2BoardSet.BoardKey;

    public LampBinding? Lamp(int number)
        => number is < 0 or >= 256 ? null : new LampBinding(number / 8, number % 8);

    /// <remarks>
    /// A coin is a button with a denomination, from the set or from the known ram maps; an input from 32 up is not on the board.
    /// </remarks>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence) {
        ArgumentNullException.ThrowIfNull(button);
        // A denomination from the set wins over the known ram maps' entry for the same input.
        int? pence = coinPence ?? (input is { } i ? Mps2KnownRamMaps.Coins.FirstOrDefault(c => c.Input == i)?.Pence : null);
        // A recognised denomination names the coin. Any other amount is kept as raw pence, and the
        // coin loses its input either way.
        if (pence is { } p) return button with { Coin = Mps2Panel.Denomination(p), CoinPence = Mps2Panel.Denomination(p) is null ? p : null, Input = null };
        if (input is not { } n) return button;
        // An input off the board also loses its key, so nothing can press it.
        return n >= 32 ? button with { Input = null, Key = null } : button with { Input = n.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>The device and bit a digit is on: sixteen digits on the one device.</summary>
    public (int, int)? Digit(int number)
        => number is < 0 or >= 16 ? null : (0, number);

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <remarks>
    /// A reel's turn is the board's own 200 steps, spread over the stops the wheel is set up with, so a 20-stop wheel
    /// turns through ten steps a stop.
    /// </remarks>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, Mps2FmlBinding.ReelStepsPerTurn);

    public int ReelOffset(FmlRecord rec, bool reversed) => FmlReelOffset.Of(rec, reversed, DrawLead);
}
