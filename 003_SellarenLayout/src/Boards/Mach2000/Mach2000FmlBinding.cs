using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// The FML binding for the Mach 2000/VFD 2 board: lamps 0-127 in eight-bit latches, bit 0
/// first (<c>LampBinding.Port</c> is the latch index); dot matrix records drawn from display RAM;
/// coin inputs priced by <see cref="Mach2000Panel"/>; reels of 400 steps a turn.
/// </summary>
public sealed class Mach2000FmlBinding : IFmlBoardBinding
{
    /// <summary>Steps in one reel turn on this board.</summary>
    public const int ReelStepsPerTurn = 400;

    /// <inheritdoc />
    public string BoardKey => "mach2000";

    /// <inheritdoc />
    public LampBinding? Lamp(int number) =>
        number is < 0 or >= 128 ? null : new LampBinding(Port: number / 8, Bit: number % 8);

    /// <summary>The board's dot matrix records ($10) as RAM matrices; every other record is not
    /// a board element.</summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only type $10 records become elements, each read as a RAM matrix from grid 0; a null
        // record throws before the type is read.
        return record.Type == 0x10 ? FmlDotGrids.RamMatrix(record, grid: 0) : null;
    }

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // An explicit coinPence wins over the coin priced on the input line. For example, input 17
        // with no pence prices as 50p. A coin button drops its Input so it does not also bind as a
        // plain line.
        if ((coinPence ?? (input is { } c ? Mach2000Panel.CoinOnInput(c) : null)) is { } pence)
        {
            // A standard denomination carries its name; any other value keeps its pence.
            return button with { Coin = Mach2000Panel.Denomination(pence), CoinPence = Mach2000Panel.Denomination(pence) is not null ? null : pence, Input = null };
        }

        // Inputs of 40 or more clear Key as well, so the control is left unbound. Lower lines keep
        // their number as invariant text, the form Mach2000Panel.Input parses back. A coin line
        // with no known coin, such as 20, ends up here as a plain line.
        return input is not { } i
            ? button
            : i >= 40 // Lines past the input bank bind nothing
                ? button with { Input = null, Key = null }
                : button with { Input = i.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>No digit mux mapping on this board.</summary>
    public (int, int)? Digit(int number) => null;

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <inheritdoc />
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, stepsPerTurn: ReelStepsPerTurn);

    /// <summary>The reel offset at eight steps a stop.</summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, 8);

    public const int DrawLead = 8;
}
