/*
 * Translates an FML design's lamp numbers, switch inputs and reel stops into this cabinet's terms.
 * Inputs on the coin lines become coins, priced from the constructor's line-to-pence list unless
 * the caller gives pence. Other inputs pick up a matching player or service button. Reel keys and
 * offsets are passed on to ReelStripTheme and FmlReelOffset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// Where the System 85's FML designs stand, on the board's boundary: a design's
/// lamp numbers and switch inputs translate to this cabinet's panel here, once.
/// </summary>
public sealed class Sys85FmlBinding : IFmlBoardBinding
{
    private const int CoinLines = 4;

    public const int DrawLead = -3;

    public string BoardKey => "sys85";

    /// <summary>The coin lines and the pence each is wired to.</summary>
    private readonly IReadOnlyList<(int Line, int Pence)> coins;

    public Sys85FmlBinding(IReadOnlyList<(int Line, int Pence)> coins)
    {
        this.coins = coins;
    }

    /// <summary>
    /// Eight lamps per row: lamp 37 becomes row 4, bit 5; numbers outside 0–127 give null.
    /// </summary>
    public LampBinding Lamp(int number) => number is >= 0 and < 128
        ? new LampBinding(number / 8, number % 8)
        : null;

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Inputs 0–3 are coin lines. A caller's pence wins over the profile's, and the input is
        // cleared so it is not bound as a button. With coins [(2, 50)] and input 2, pence becomes
        // 50.
        if (input is { } line and >= 0 and < CoinLines)
        {
            var profiled = coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault();
            coinPence ??= profiled;
            input = null;
        }

        if (coinPence is { } pence)
        {
            var denomination = Sys85Panel.Denomination(pence);
            // A recognised denomination sets Coin and its standard key and clears CoinPence;
            // otherwise Coin is null and the raw pence are kept.
            return button with
            {
                Coin = Sys85Panel.Denomination(pence),
                CoinPence = denomination is null ? pence : null,
                Key = denomination is { } d ? new KeyChord(StandardCoinKeys.For(d)) : button.Key,
            };
        }

        if (input is not { } n)
        {
            return button;
        }

        // A panel button with the same input supplies its name and latch; a toggle set on the
        // design stays set.
        var panel = Sys85Panel.PlayerButtons.Concat(Sys85Panel.ServiceButtons).FirstOrDefault(b => b.Input == n);
        return button with
        {
            Input = n.ToString(CultureInfo.InvariantCulture),
            Button = panel?.Button ?? button.Button,
            Toggle = button.Toggle || (panel?.Latched ?? false),
        };
    }

    /// <summary>No port on this cabinet: its digits are lamps.</summary>
    public (int, int)? Digit(int number) => null;

    public int? ReelStopKey(int reel, int stop) =>
        reel >= 0 && stop is >= 0 and < 100
            ? ReelStripTheme.ThemeKey(reel, stop)
            : null;

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public bool LampDigits => true;

    public bool ReelPositionsRunBackwards => true;

    public int ReelOffset(FmlRecord record, bool reversed) =>
        FmlReelOffset.Of(record, reversed, DrawLead);
}
