/*
 * Maps FML file records onto a Scorpion 2 cabinet: lamp numbers become latch pair and bit, buttons
 * are matched against the coin lines given to the constructor or the panel's inputs, and
 * dot-matrix records become dot grids. The record overload of BindButton works out a coin line
 * from common fields and then hands off to the plain overload. Reel helpers delegate to
 * ReelStripTheme and FmlReelOffset.
 */
using System.Globalization;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// Adapts Scorpion 2 FruitMachineLab (FML) files to the sites, controls and dot grids a loaded cabinet understands.
/// </summary>
public sealed class Scorpion2FmlBinding : IFmlBoardBinding
{
    public const int FirstLineCoinIndex = 15;
    public const int LegacyPoundIndex = 13;
    public const int DotMatrixType = 13;
    public const int DrawLead = -4;

    private readonly IReadOnlyList<(int Line, int Pence)> coins;

    /// <param name="coins">The coin lines the attached coin mech reads, each with the value it credits.</param>
    public Scorpion2FmlBinding(IReadOnlyList<(int Line, int Pence)> coins) => this.coins = coins;

    public string BoardKey => "scorpion2";

    /// <summary>A 256-lamp array whose latched lamps are numbered pair-then-low-bit: lamp = (pair &lt;&lt; 3) | bit.</summary>
    public LampBinding? Lamp(int number) => number is >= 0 and < 256 ? new LampBinding(number >> 3, number & 7) : null;

    public IReadOnlyCollection<int> ExtraCommonU32 => new[] { 26 };

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (coinPence is { } pence && coins.Any(c => c.Pence == pence))
        {
            // A recognised denomination sets Coin, a standard key and a null CoinPence; an
            // unrecognised value keeps its pence, with Coin null and the existing key.
            return button with { Coin = Scorpion2Panel.Denomination(pence), CoinPence = Scorpion2Panel.Denomination(pence).HasValue ? null : pence, Key = Scorpion2Panel.Denomination(pence) is { } d ? new KeyChord(StandardCoinKeys.For(d)) : button.Key };
        }
        if (input is not { } n)
        {
            return button;
        }
        // Player buttons are searched before service buttons. A latched panel button forces Toggle
        // on, but an existing Toggle is never cleared.
        var panel = Scorpion2Panel.PlayerButtons.Concat(Scorpion2Panel.ServiceButtons).FirstOrDefault(b => b.Input == n);
        return button with { Input = n.ToString(CultureInfo.InvariantCulture), Button = panel?.Button ?? button.Button, Toggle = button.Toggle || (panel?.Latched ?? false) };
    }

    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Int(25, 0) != 1)
        {
            return BindButton(button, input, coinPence);
        }
        // Field 26 wins over 73. With neither field, source is -1, giving line -16, so the button
        // loses its coin.
        var source = record.Common.ContainsKey(26) ? record.Int(26, 0) : record.Common.ContainsKey(73) ? record.Int(73, 0) : -1;
        var line = source == LegacyPoundIndex ? 3 : (int)source - FirstLineCoinIndex;
        // Input is cleared on both branches, and the first configured coin on the line supplies
        // the pence.
        return line is >= 0 and < 8 && coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault() is { } p
            ? BindButton(button with { Input = null }, null, p)
            : button with { Input = null, Coin = null, CoinPence = null };
    }

    /// <summary>
    /// The dot matrix display. The board forms no other element kind.
    /// </summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record.Type == DotMatrixType ? FmlDotGrids.DotMatrix(record) : null;
    }

    /// <summary>
    /// This board has no digit bindings, so every number gives null.
    /// </summary>
    public (int, int)? Digit(int number) => null;

    public int? ReelStopKey(int reel, int stop) => reel >= 0 && stop is >= 0 and < 100
        ? ReelStripTheme.ThemeKey(reel, stop) : null;

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public bool LampDigits => true;

    public bool ReelPositionsRunBackwards => true;

    public int ReelOffset(FmlRecord record, bool reversed)
        => FmlReelOffset.Of(record, reversed, DrawLead);
}
