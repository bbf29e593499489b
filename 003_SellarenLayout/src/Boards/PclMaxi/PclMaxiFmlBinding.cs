using System;
using System.Linq;
using Sellaren.Core.Boards.PclMaxi;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>
/// The FML import binding for the PCL Maxi board (ADR-050): its 112 lamps, the switches the
/// board knows, the two digits, and the reel output-port offset.
/// </summary>
public sealed class PclMaxiFmlBinding : IFmlBoardBinding
{
    /// <summary>The set's only drive channel.</summary>
    public const int LedChannel = 0;

    /// <summary>The reel's full turn, in its own step units.</summary>
    public const int ReelStepsPerTurn = 480;

    /// <summary>The port offset FML's reel positions are read through (E ADR-041).</summary>
    public const int DrawLead = 2;

    /// <inheritdoc />
    public string BoardKey => PclMaxiBoardSet.BoardKey;

    /// <inheritdoc />
    public LampBinding? Lamp(int number) =>
        number is < 0 or >= 112 ? null : new LampBinding(number / 8, number % 8);

    /// <summary>Only the switches the board knows are kept from FML (ADR-050); any other input
    /// is cleared.</summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button with no input is kept as it is.
        if (input is not { } sw) return button;
        // A negative first item means the board has no such switch; the key is cleared with the
        // input, so the button presses nothing.
        if (PclMaxiBoard.InputSwitch(sw).Item1 < 0) return button with { Input = null, Key = null };  // Not a switch of the board.
        // The switch is written as invariant digits, and any coin value is dropped, so the button
        // presses only its switch.
        return button with { Input = sw.ToString(System.Globalization.CultureInfo.InvariantCulture), Coin = null, CoinPence = null };
    }

    /// <summary>Digits 0 and 1 on the drive channel: the units digit first.</summary>
    public (int, int)? Digit(int number) => number is < 0 or >= 2 ? null : (LedChannel, number);

    /// <summary>The key of a reel's stop in the strip theme.</summary>
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>Port units: steps per stop for a reel of the given stop count.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <summary>Reel i's positions in output units, through the draw lead.</summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, DrawLead);
}
