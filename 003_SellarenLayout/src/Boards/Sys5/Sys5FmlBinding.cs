using Sellaren.Core.Boards.Sys5;
using Sellaren.Core.Boards.Sys5.Binding;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// How an imported cabinet's lamps, buttons, digits and reels map onto the System 5 board.
/// </summary>
public sealed class Sys5FmlBinding : IFmlBoardBinding
{
    /// <summary>The LED channel.</summary>
    public const int LedChannel = 0;

    /// <summary>The board's sixty-four inputs.</summary>
    public const int Inputs = 64;

    /// <summary>The first of the eight coin inputs.</summary>
    public const int FirstCoinInput = 56;

    /// <summary>The reel stepper, two hundred half-steps to the turn.</summary>
    public const int ReelStepsPerTurn = 200;

    /// <summary>The draw lead.</summary>
    public const int DrawLead = 8;

    private readonly IReadOnlyList<(int Line, int Pence)> _coins;

    /// <summary>A System 5 bound to the cabinet's coin routing.</summary>
    /// <param name="coins">The cabinet's coin routings, as coin line and pence.</param>
    public Sys5FmlBinding(IReadOnlyList<(int Line, int Pence)> coins) => _coins = coins;

    /// <summary>The System 5 board.</summary>
    public string BoardKey => "sys5";

    /// <summary>
    /// A lamp on the board: lamp <c>number</c> 0..255 is bit <c>number % 8</c> of byte
    /// <c>number / 8</c>. Any other number is no lamp.
    /// </summary>
    public LampBinding? Lamp(int number)
    {
        // Lamp 77 is bit 5 of byte 9.
        if (number < 0 || number >= 256)
        {
            return null;
        }

        return new LampBinding(number / 8, number % 8);
    }

    /// <summary>
    /// The board's names for a sheet's button, matched to its input.
    ///
    /// An input on one of the eight coin lines is a coin, in the pence that line is
    /// routed to, or else in those the sheet gave. A coin is named by its denomination
    /// and keyed by the standard coin keys. Any other input takes the panel's name and
    /// latch; an input outside the board is dropped.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (input is { } line && line - FirstCoinInput is >= 0 and < 8
            && (PenceOf(line - FirstCoinInput) ?? coinPence) is { } pence)
        {
            // Clearing the input stops the coin from also being bound as an ordinary input.
            coinPence = pence;
            input = null;
        }
        else if (coinPence is not null && input is not null)
        {
            // A button on a plain input is not a coin.
            coinPence = null;
        }

        if (coinPence is { } money)
        {
            // A denomination the panel knows gets the standard key for that coin and no raw pence.
            // An unknown amount keeps its pence in CoinPence and keeps the sheet's key.
            return button with
            {
                Coin = Sys5Panel.Denomination(money), CoinPence = Sys5Panel.Denomination(money) is null ? money : null,
                Input = null,
                Key = Sys5Panel.Denomination(money) is { } d ? new KeyChord(StandardCoinKeys.For(d), 0) : button.Key,
            };
        }

        // With neither a coin nor an input, the button is returned unchanged.
        if (input is not { } n)
        {
            return button;
        }

        // An input the board lacks loses both its input and its key.
        if (n is < 0 or >= Inputs)
        {
            return button with { Input = null, Key = null };
        }

        // The panel's own name for the input; a latched switch keeps its toggle.
        var panel = Sys5Panel.PlayerButtons.Concat(Sys5Panel.ServiceButtons).FirstOrDefault(b => b.Input == n);
        // A latched panel switch forces Toggle on, but a sheet's own toggle is never turned off.
        return button with
        {
            Input = n.ToString(System.Globalization.CultureInfo.InvariantCulture), Button = panel?.Button ?? button.Button,
            Toggle = button.Toggle || (panel?.Latched ?? false),
        };
    }

    /// <summary>A digit 0..15, on byte 0 with the number as its line.</summary>
    public (int, int)? Digit(int number)
        => number is >= 0 and < 16 ? (0, number) : null;

    /// <summary>The key for a reel's stop, as the reel strip theme gives it.</summary>
    public int? ReelStopKey(int reel, int stop)
        => ReelStripTheme.StopKey(reel, stop);

    /// <summary>The half-steps between one source stop and the next.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <summary>Which source stop a recorded reel sits at, with the optic read 8 half-steps ahead.</summary>
    public int ReelOffset(FmlRecord record, bool reversed)
        => FmlReelOffset.Of(record, reversed, 8);

    /// <summary>
    /// The cast to int? makes an unrouted line give null rather than 0. If a line is routed twice,
    /// the first routing wins.
    /// </summary>
    private int? PenceOf(int line)
        => _coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault();
}
