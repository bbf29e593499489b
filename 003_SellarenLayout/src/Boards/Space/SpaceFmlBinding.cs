using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// The FML bindings for board <c>space</c>: lamps, digits, buttons, the board's
/// display element and reel geometry.
/// </summary>
public sealed class SpaceFmlBinding : IFmlBoardBinding
{
    /// <summary>The output port the lamps and digits are driven on.</summary>
    public const int LedChannel = 0;

    /// <summary>One revolution in steps.</summary>
    public const int ReelStepsPerTurn = 24 * 4;

    /// <summary>
    /// How far ahead of the sensor edge the reel offset predicts the stop, in steps.
    /// </summary>
    public const int DrawLead = -6;

    /// <summary>The lead to pass for a PCP FML: zero.</summary>
    public const int PcpDrawLead = 0;

    /// <summary>
    /// Set once at construction; only ReelOffset reads it, to pick PcpDrawLead instead of DrawLead.
    /// </summary>
    private readonly bool _pcp;

    /// <summary>A binding for an ordinary FML.</summary>
    public SpaceFmlBinding() : this(false)
    {
    }

    /// <param name="pcp">PCP FMLs: use <see cref="PcpDrawLead"/>.</param>
    public SpaceFmlBinding(bool pcp) => _pcp = pcp;

    /// <inheritdoc />
    public string BoardKey => "space";

    /// <summary>Lamp <c>n</c> on lamp line <c>n / 8</c>'s column
    /// <c>n % 8</c>; 160 lamps.</summary>
    public LampBinding? Lamp(int number) =>
        number is < 0 or >= 160 ? null : new(number / 8, number % 8);

    /// <summary>
    /// The dot matrix for a record of type 16, and nothing for any other record.
    /// </summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record.Type == 16
            ? FmlDotGrids.RamMatrix(record, LedChannel)
            : null;
    }

    /// <summary>
    /// A coin button gets its denomination (or its pence value, where there is no
    /// denomination for it) and no input; otherwise the input number is bound, and
    /// an input from <see cref="SpacePanel.FirstCoinInput"/> up is dropped with its key.
    /// </summary>
    /// <param name="coinPence">The coin value, if the button is a known coin.</param>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        var pence = coinPence ?? (input is { } i ? SpacePanel.CoinOnInput(i) : null);
        if (pence is { } p)
        {
            // Exactly one of Coin and CoinPence is set: a value with a denomination gets it, and
            // one without keeps the raw pence. The input is cleared either way.
            return button with
            {
                Coin = SpacePanel.Denomination(p),
                CoinPence = SpacePanel.Denomination(p) is null ? p : null,
                Input = null,
            };
        }
        if (input is not { } n) return button;
        // This line is reached only without a coin value, so inputs 32, 33, 34 and 37 (lines with
        // no coin) and anything from 40 up lose both input and key.
        return n >= SpacePanel.FirstCoinInput
            ? button with { Input = null, Key = null }
            : button with { Input = n.ToString(CultureInfo.InvariantCulture) };
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) =>
        number is < 0 or >= 32 ? null : (LedChannel, number);

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <inheritdoc />
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed) =>
        FmlReelOffset.Of(record, reversed, _pcp ? PcpDrawLead : DrawLead);
}
