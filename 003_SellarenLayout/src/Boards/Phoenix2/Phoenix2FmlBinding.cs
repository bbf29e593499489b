using System;
using System.Globalization;
using Sellaren.Core.Boards.Phoenix2;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Phoenix2;

/// <summary>
/// The PHOENIX2's mapping of a layout's lamps, buttons, digits and reels onto the board.
/// </summary>
public sealed class Phoenix2FmlBinding : IFmlBoardBinding
{
    /// <summary>
    /// The board column each MFME input column 0..3 stands for.
    /// </summary>
    private static readonly int[] BoardColumns = [1, 2, 0, 4];

    /// <summary>
    /// The bits of MFME input column 1 the board reads.
    /// </summary>
    private const int MfmeColumn1Mask = 0b1001_1111;

    /// <summary>The channel the digits are driven on.</summary>
    public const int LedChannel = 0;

    /// <summary>A full turn of a reel, in steps.</summary>
    public const int ReelStepsPerTurn = 400;

    /// <summary>The layout input number that starts a game.</summary>
    public const int StartLayoutInput = 30;

    /// <inheritdoc />
    public string BoardKey => Phoenix2BoardSet.BoardKey;

    /// <inheritdoc />
    public int? StartInput => StartLayoutInput;

    /// <inheritdoc />
    public LampBinding? Lamp(int number) => number is < 0 or >= 256
        ? null
        : new LampBinding(number / 8, number % 8);

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // No input number leaves the button as it stands.
        if (input is not { } i)
        {
            return button;
        }

        // An input the board does not read clears both Input and Key, so the button drives
        // nothing. A mapped input is written as an invariant decimal.
        return BoardInput(i) is { } board
            ? button with { Input = board.ToString(CultureInfo.InvariantCulture) }
            : button with { Input = null, Key = null };
    }

    /// <summary>The board's matrix input — column * 8 + bit — for an MFME input
    /// number, or <c>null</c> where the board reads no such input.</summary>
    public static int? BoardInput(int mfmeInput)
    {
        // For example, input 10 is column 1, bit 2. The mask holds bit 2 and column 1 maps to
        // board column 2, giving 18. Input 13 is bit 5, which the mask lacks, so it yields null.
        int column = mfmeInput / 8;
        int bit = mfmeInput % 8;
        // The sign test runs before BoardColumns is indexed, so a negative input never reaches the
        // array. Inputs 32 and above fall outside the four columns.
        return mfmeInput >= 0 && column < BoardColumns.Length
            && (column != 1 || (MfmeColumn1Mask & (1 << bit)) != 0)
                ? BoardColumns[column] * 8 + bit
                : null;
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) => number is >= 0 and <= 1
        ? (LedChannel, number)
        : (((int Channel, int Number)?)null);

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <inheritdoc />
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed)
        => FmlReelOffset.Of(record, reversed, -1);
}
