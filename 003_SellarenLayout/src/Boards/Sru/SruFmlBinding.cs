using System.Globalization;
using Sellaren.Core.Boards.Sru.Binding;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>The SRU's FML binding: lamps, buttons, digits and reel geometry as the SRU has them.</summary>
public sealed class SruFmlBinding : IFmlBoardBinding
{
    /// <summary>The sample's player coin switches: an input and the coin it registers.</summary>
    private IReadOnlyList<(int Input, int Pence)> ctx;
    /// <summary>The LED channel index.</summary>
    public const int LedChannel = 0;
    /// <summary>The stepper step count per reel rotation.</summary>
    public const int ReelStepsPerTurn = 400;

    /// <param name="coins">The sample's player coin switches, as inputs and pence.</param>
    public SruFmlBinding(IReadOnlyList<(int Input, int Pence)> coins) => ctx = coins;

    /// <summary>The board key an FML button carries.</summary>
    public string BoardKey => "sru";

    /// <summary>The lamp bit the driver raises for FML lamp number
    /// <paramref name="number"/>: byte <c>number / 8</c>, bit <c>number % 8</c>.
    /// <c>null</c> where the driver has none.</summary>
    /// <param name="number">The FML lamp number.</param>
    /// <returns>The driver's lamp byte and bit, or <c>null</c> where it has none.</returns>
    public LampBinding? Lamp(int number) => number is >= 0 and < 56 ? new(number / 8, number % 8) : null;

    /// <summary>An FML button bound to this board: a coin where the button names a coin
    /// value or a coin switch's input, otherwise the input line it names.</summary>
    /// <param name="button">The button to translate.</param>
    /// <param name="input">The line the FML names.</param>
    /// <param name="coinPence">The coin value the FML names, if any.</param>
    /// <returns>A copy of <paramref name="button"/> bound to the SRU's input line or coin, or the
    /// button unchanged where it names neither.</returns>
    /// <seealso cref="SruPanel.Denomination(int)"/>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        // A null button throws. A null input and a null coin value together return the button
        // unchanged.
        ArgumentNullException.ThrowIfNull(button);
        // A coin value with no denomination on the panel is kept as pence.
        var pence = coinPence ?? (input is { } n && ctx.Any(c => c.Input == n) ? ctx.First(c => c.Input == n).Pence : null);
        // An explicit coin value wins over the input. Otherwise the first coin switch on the same
        // input supplies the pence, so a duplicate input uses the earlier entry.
        if (pence is { } p)
        {
            // Coin carries the panel denomination where one exists, and CoinPence keeps the raw
            // pence only where none does. Input is cleared so the button acts as a coin and not
            // also as a line.
            return button with { Coin = SruPanel.Denomination(p), CoinPence = SruPanel.Denomination(p) is null ? p : null, Input = null };
        }
        // Lines from 24 up also lose their Key. Lines below 24 are written with the invariant
        // culture, so the text never depends on the machine's locale.
        if (input is not { } i) return button;
        // Lines from 24 up have no panel input.
        return i >= 24 ? button with { Input = null, Key = null } : button with { Input = i.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>The LED channel and digit for FML display digit <paramref name="number"/>, 0 or 1;
    /// <c>null</c> out of range.</summary>
    public (int, int)? Digit(int number) => number < 0 || number >= 2 ? null : (LedChannel, number);
    /// <summary>The key for a reel's stop.</summary>
    public int? ReelStopKey(int reel, int stop) => Import.ReelStripTheme.StopKey(reel, stop);
    /// <summary>The steps between stops on a reel of <see cref="ReelStepsPerTurn"/> steps.</summary>
    public int StepsPerStop(int stops) => Import.ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);
    /// <summary>
    /// The stop a reel <c>sample</c> reports.
    /// </summary>
    /// <param name="record">The sample to convert.</param>
    /// <param name="reversed">True when the cabinet's reel count runs backwards.</param>
    /// <returns>The stop the sample shows.</returns>
    public int ReelOffset(Import.FmlRecord record, bool reversed) =>
        Import.FmlReelOffset.Of(record, reversed, -1);
}
