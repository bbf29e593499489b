using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>
/// How an FML record binds to the Scorpion 1: 256 lamps in groups of eight,
/// strobe lines 0–4 as the given coins, panel inputs as the panel's buttons,
/// and reel stops up to 100 with positions counted backwards.
/// </summary>
public sealed class Scorpion1FmlBinding(IReadOnlyList<(int Line, int Pence)> coins) : IFmlBoardBinding
{
    /// <summary>
    /// Inputs 0–4 are coin strobe lines; 5 and above are looked up as panel buttons.
    /// </summary>
    private const int CoinLines = 5;

    public const int DrawLead = -2;

    public string BoardKey => "scorpion1";

    /// <summary>
    /// Splits a lamp into group and bit: lamp 27 is group 3, bit 3. Numbers outside 0–255 give
    /// null.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number is >= 0 and < 0x100 ? new LampBinding(number / 8, number % 8) : null;

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        // A strobe line names a coin by the pence listed for it.
        if (input is { } line and >= 0 and < CoinLines)
        {
            var coin = coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault();
            // Recurses with no input so the coin branch runs. A line with no listed coin falls
            // back to coinPence, and if that is null too, the button comes back with only its Key
            // cleared.
            return BindButton(button with { Key = null }, null, coin ?? coinPence);
        }

        if (coinPence is { } pence)
        {
            // A known denomination sets Coin and a standard coin key and leaves CoinPence null; an
            // unknown one keeps the pence in CoinPence and the button's own key.
            return button with { Coin = Scorpion1Panel.Denomination(pence), CoinPence = Scorpion1Panel.Denomination(pence) is null ? pence : null,
                Key = Scorpion1Panel.Denomination(pence) is { } d
                    ? new KeyChord(StandardCoinKeys.For(d)) : button.Key };
        }

        if (input is not { } n)
            return button;

        var known = Scorpion1Panel.PlayerButtons.Concat(Scorpion1Panel.ServiceButtons)
            .FirstOrDefault(b => b.Input == n);
        return button with
        {
            Input = n.ToString(CultureInfo.InvariantCulture),
            // A known panel input gives its button name and whether it latches.
            Button = known?.Button ?? button.Button,
            Toggle = button.Toggle || (known?.Latched ?? false)
        };
    }

    public (int, int)? Digit(int number) => null;

    /// <summary>
    /// Stops 0–99 only; a negative reel or stop gives null.
    /// </summary>
    public int? ReelStopKey(int reel, int stop) =>
        reel >= 0 && stop is >= 0 and < 100 ? ReelStripTheme.ThemeKey(reel, stop) : null;

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public bool LampDigits => true;

    public bool ReelPositionsRunBackwards => true;

    /// <summary>
    /// Every record's reel offset is shifted by DrawLead (-2).
    /// </summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, cabinetOffset: DrawLead);
}
