using Sellaren.Core.Boards.AceVideo;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// How an FML script's devices bind on the ACE Video board: its sixteen lamps are two
/// latches of eight, a coin button carries its denomination, and a video screen record
/// becomes the monitor. It has no digits and no reels.
/// </summary>
public sealed class AceVideoFmlBinding : IFmlBoardBinding
{
    /// <summary>The device type an FML script declares for the video screen: 33.</summary>
    public const int VideoScreenType = 33;

    /// <inheritdoc />
    public string BoardKey => AceVideoBoardSet.BoardKey;

    /// <inheritdoc />
    public LampBinding? Lamp(int number)
        => number is >= 0 and < 16
            ? new(number / 8, number % 8)
            : null;

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // An explicit coinPence takes precedence. Otherwise the input line is looked up as a coin
        // on the panel.
        var pence = coinPence ?? (input is { } line ? AceVideoPanel.CoinOnInput(line) : null);
        if (pence is { } value)
        {
            var denomination = AceVideoPanel.Denomination(value);
            // A recognised denomination sets Coin and clears CoinPence. An unrecognised value
            // keeps the raw pence. Either way the button is a coin, not a plain input.
            return button with { Coin = denomination, CoinPence = denomination is null ? value : null, Input = null };
        }
        if (input is not { } plain) return button;
        // Inputs 64 and above get no binding: both input and key are dropped. The invariant
        // culture keeps the number in ASCII digits.
        return plain >= 64
            ? button with { Input = null, Key = null }
            : button with { Input = plain.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) => null;

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => null;

    /// <inheritdoc />
    public int StepsPerStop(int stops) => 0;

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, -1);

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException"><paramref name="record"/> is null.</exception>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only type 33 becomes the monitor. Every other record is left to the caller.
        return record.Type != VideoScreenType ? null : new VideoScreenElement { Name = "Monitor", Source = 0, Fit = ImageFit.Uniform };
    }
}
