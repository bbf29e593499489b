using System.Globalization;
using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Boards.Sys83.Binding;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// Builds an FML machine into the descriptor the System 83's three-byte latch and databus
/// model runs.
///
/// <para>Lamp n is bit <c>n % 8</c> of channel <c>n / 8</c> over the 138 addressable lamps,
/// and the fourteen digits sit on channel 0.</para>
///
/// <para>A button on a coin line other than line 3 becomes that line's coin. Any other input
/// below 40 is a panel input, and an input past that keeps neither input nor key.</para>
/// </summary>
public sealed class Sys83FmlBinding : IFmlBoardBinding
{
    /// <summary>The latch channel of the status LED.</summary>
    public const int LedChannel = 0;

    /// <summary>The lead applied to the FML reel offsets.</summary>
    public const int DrawLead = -2;

    /// <summary>The fitted coin hoppers, as line and value in pence.</summary>
    private readonly IReadOnlyList<(int Line, int Pence)> coins;

    /// <summary>The System 83's binding over the given coin hoppers.</summary>
    public Sys83FmlBinding(IReadOnlyList<(int Line, int Pence)> coins)
    {
        // The list is held as given. When a line has more than one hopper, the first one listed
        // for it wins.
        this.coins = coins;
    }

    /// <inheritdoc />
    public string BoardKey => "sys83";

    /// <summary>Lamp n is (n / 8, n % 8) over the 138 addressable lamps.</summary>
    public LampBinding? Lamp(int number) => number is < 0 or >= 138 ? null : new LampBinding(number / 8, number % 8);

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        // A coin line's button inserts that line's coin: the fitted hopper's value where there
        // is one, else the line's standard value. Line 3 stays a plain input.
        var line = input is { } value ? IndexOf(Sys83Board.CoinInputs, value) : -1;
        if (line >= 0 && line != 3)
        {
            coinPence = coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault()
                ?? Sys83Board.CoinLinePence[line];
            // Clearing the input sends the button down the coin path below.
            input = null;
        }

        // A known denomination sets Coin and its standard key, with CoinPence null. An unknown
        // amount keeps its raw pence and the button's own key. Either way the input is dropped.
        if (coinPence is { } pence)
        {
            return button with
            {
                Coin = Sys83Panel.Denomination(pence),
                CoinPence = Sys83Panel.Denomination(pence) is null ? pence : null,
                Input = null,
                Key = Sys83Panel.Denomination(pence) is { } denomination
                    ? new KeyChord(StandardCoinKeys.For(denomination))
                    : button.Key,
            };
        }

        if (input is not { } number)
        {
            return button;
        }

        // Inputs from 40 upward keep neither input nor key.
        if (number >= 40)
        {
            return button with { Input = null, Key = null };
        }

        // Player buttons are searched before service buttons and the first match wins. Toggle and
        // ClosedAtPowerOn can only be switched on here, never off.
        var panel = Sys83Panel.PlayerButtons
            .Concat(Sys83Panel.ServiceButtons)
            .FirstOrDefault(b => b.Input == number);
        return button with
        {
            Input = number.ToString(CultureInfo.InvariantCulture),
            Button = panel?.Button ?? button.Button,
            Toggle = button.Toggle || (panel?.Latched ?? false),
            ClosedAtPowerOn = button.ClosedAtPowerOn || (panel?.ClosedAtPowerOn ?? false),
        };
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) => number is < 0 or >= 14 ? null : (0, number);

    /// <inheritdoc />
    public int? ReelStopKey(int reel, int stop) => reel < 0 || stop < 0 || stop >= 100
        ? null
        : ReelStripTheme.ThemeKey(reel, stop);

    /// <inheritdoc />
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    /// <inheritdoc />
    public bool ReelPositionsRunBackwards => true;

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed) =>
        FmlReelOffset.Of(record, reversed, DrawLead);

    /// <summary>
    /// The first matching index is returned, or -1 when the value is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<int> list, int value)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return i;
            }
        }

        return -1;
    }
}
