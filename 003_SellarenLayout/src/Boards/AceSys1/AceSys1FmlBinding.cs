using System.Globalization;
using Sellaren.Core.Boards.AceSys1;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// How a System 1 <c>.fml</c> binds to this board's hardware: lamps in blocks of eight, sixteen digits, coin
/// denominations and inputs for its buttons, and the reel geometry.
/// </summary>
public sealed class AceSys1FmlBinding : IFmlBoardBinding
{
    /// <summary>The colour channel the importer records a backlight under.</summary>
    public const int LedChannel = 0;

    /// <summary>A binding for reels of the given steps per turn, 120 when none is given.</summary>
    public AceSys1FmlBinding(int stepsPerTurn = 120)
    {
        // Zero or negative steps fall back to 120.
        ReelStepsPerTurn = stepsPerTurn > 0 ? stepsPerTurn : 120;
    }

    /// <summary>The steps in one turn of a reel.</summary>
    public int ReelStepsPerTurn { get; }

    /// <inheritdoc />
    public string BoardKey => AceSys1BoardSet.BoardKey;

    /// <inheritdoc />
    public LampBinding? Lamp(int number) => number is < 0 or >= 96
        ? null
        : new LampBinding(number / 8, number % 8);

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // An explicit coin value wins over the coin wired to the input.
        if ((coinPence ?? (input is { } i ? AceSys1Panel.CoinOnInput(i) : null)) is { } pence)
        {
            // A known denomination sets Coin and clears CoinPence, while an unknown one keeps the
            // pence. The input is cleared so the button acts only as a coin.
            return button with { Coin = AceSys1Panel.Denomination(pence), CoinPence = AceSys1Panel.Denomination(pence) is null ? pence : null, Input = null };
        }

        // Inputs 56 and up have no line on this board, so the button loses both its input and its
        // key.
        return input is not { } line ? button
            : line >= 56 ? button with { Input = null, Key = null }
            : button with { Input = line.ToString(CultureInfo.InvariantCulture) };
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) => number is < 0 or >= 16 ? null : (0, number);

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <inheritdoc />
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed);
}
