/*
 * Maps Scorpion5 FML records onto board bindings. Lamp numbers become byte and bit pairs, LEDs and
 * digits are range-checked, and buttons are resolved against Scorpion5Panel either as coins or as
 * input letters. Reel geometry comes from specific field 5. BoardElement turns alpha, dot-matrix
 * and lamp-window records into layout elements. The static tables exposed as ExtraCommonU32 and
 * ExtraSpecific are built once, when the class is initialised.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion5;

public sealed class Scorpion5FmlBinding : IFmlBoardBinding
{
    public const int S5AlphaType = 26;

    /// <summary>Coin code <c>i</c> is COMMON object 39 + <c>i</c> - 1.</summary>
    public const int FirstCoinIndex = 39;

    /// <summary>LED strings 400..655 are channel 1.</summary>
    public const int LedChannel = 1;

    public const int DrawLead = 5;

    private const int SmallLampType = 18;

    private const int DotLampType = 38;

    private static readonly int[] ExtraU32 = { S5AlphaType };

    /// <summary>
    /// Holds keys (26,1) through (26,7), each mapped to 4.
    /// </summary>
    private static readonly Dictionary<(int Type, int Number), int> ExtraTyped = BuildExtraTyped();

    public string BoardKey => "scorpion5";

    public IReadOnlyCollection<int> ExtraCommonU32 => ExtraU32;

    public IReadOnlyDictionary<(int, int), int> ExtraSpecific => ExtraTyped;

    /// <summary>
    /// Eight lamps share a byte: lamp 13 binds to byte 1, bit 5.
    /// </summary>
    public LampBinding? Lamp(int number) => number is >= 0 and < 256
        ? new LampBinding(number / 8, number % 8)
        : null;

    /// <summary>
    /// LEDs 0..260 and 400..655 are bound; everything else is not.
    /// </summary>
    public LampBinding? Led(int number) => (uint)number is <= 260 or (>= 400 and <= 655) ? LampBinding.ForLed(number) : null;

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        System.ArgumentNullException.ThrowIfNull(button);
        // The coin path wins over any input. When the panel has a code for the pence but
        // Denomination gives null, the raw pence go into CoinPence and the existing Key is kept.
        if (coinPence is { } pence && Scorpion5Panel.CodeOfPence(pence) is { } code)
        {
            Sellaren.Core.Money.CoinDenomination? coin = Scorpion5Panel.Denomination(pence);
            return button with { Input = null, Coin = coin, CoinPence = coin is null ? pence : null, Key = coin is { } fitted ? new KeyChord(StandardCoinKeys.For(fitted)) : button.Key };
        }

        // A missing or unreadable input clears only Input and leaves the other fields as they are.
        if (input is not { } letter || !Scorpion5Panel.Readable(letter))
        {
            return button with { Input = null };
        }

        // Player buttons are searched before service buttons, and the first match wins. Toggle
        // stays true if it was already set, or becomes true if the panel button is latched.
        Scorpion5PanelButton? panel = Scorpion5Panel.PlayerButtons.Concat(Scorpion5Panel.ServiceButtons)
            .FirstOrDefault(b => b.Input == letter);
        return button with
        {
            Input = letter.ToString(CultureInfo.InvariantCulture),
            Button = panel?.Button ?? button.Button,
            Toggle = button.Toggle || (panel?.Latched ?? false)
        };
    }

    /// <summary>
    /// Coin records address the coin by object number: 39..46 are coin codes 1..8.
    /// </summary>
    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence)
    {
        System.ArgumentNullException.ThrowIfNull(record);
        // Only records whose field 25 is 1 are treated as coins. All other records take the plain
        // overload.
        if (record.Int(25) != 1)
        {
            return BindButton(button, input, coinPence);
        }

        // Field 73 is preferred over field 26. When neither is present, -1 fails the range check
        // below.
        long coin = record.Common.ContainsKey(73) ? record.Int(73) :
            record.Common.ContainsKey(S5AlphaType) ? record.Int(S5AlphaType) : -1;
        // Object 41 gives coin code 41 - 39 + 1 = 3. Objects outside 39..46, or codes with no
        // pence value, clear Input, Coin and CoinPence.
        return coin is >= FirstCoinIndex and < FirstCoinIndex + 8 && Scorpion5Panel.PenceOfCode((int)(coin - FirstCoinIndex + 1)) is { } pence
            ? BindButton(button, null, pence)
            : button with { Input = null, Coin = null, CoinPence = null };
    }

    /// <summary>
    /// Digits 0..31 all bind to group 1, at their own number.
    /// </summary>
    public (int, int)? Digit(int number) =>
        number is >= 0 and < 32 ? (1, number) : null;

    public int? ReelStopKey(int reel, int stop)
    {
        // Only stops 0..99 and non-negative reels have a theme key.
        if (reel < 0 || stop < 0 || stop >= 100)
        {
            return null;
        }
        return ReelStripTheme.ThemeKey(reel, stop);
    }

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public int StepsPerStop(FmlRecord record, int stops) => ReelStripTheme.StepsPerStop(stops, ReelTurn(record));

    /// <summary>One reel revolution in steps. 96 when unset.</summary>
    public int ReelTurn(FmlRecord record)
    {
        System.ArgumentNullException.ThrowIfNull(record);
        // A stored turn of zero or less falls back to 96, just as a missing one does.
        int turn = (int)record.SpecificInt(5, 96);
        return turn > 0 ? turn : 96;
    }

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, 5);

    public LayoutElement? BoardElement(FmlRecord record)
    {
        System.ArgumentNullException.ThrowIfNull(record);
        switch (record.Type)
        {
            case S5AlphaType:
                // Colours are forced opaque. A missing field 4 uses the default glow, and a
                // missing field 6 leaves GlassColour null.
                return new AlphaDisplayElement { Name = "Alpha display", Cells = 16, GlowColour = record.SpecificColour(4) is { } glow ? Opaque(glow) : "#FF00FF80", GlassColour = record.SpecificColour(6) is { } glass ? Opaque(glass) : null };
            // F_ALPHA (19) is the dot-matrix window.
            case 19:
                return FmlDotAlpha.Element(record);
            // A lamp window with lamp objects: its first two lamps are kept.
            case SmallLampType:
            case DotLampType:
                // Only lamp numbers 0..255 count. The element is named after the first valid lamp,
                // and a single valid lamp leaves SecondLamp null.
                if (record.LampList.Any(l => l is >= 0 and < 256))
                {
                    int[] lamps = record.LampList.Where(l => l is >= 0 and < 256).Take(2).ToArray();
                    return new LampElement
                    {
                        Name = string.Create(CultureInfo.InvariantCulture, $"Lamp {lamps[0]}"),
                        Lamp = new LampBinding(lamps[0] / 8, lamps[0] % 8),
                        SecondLamp = lamps.Length > 1 ? new LampBinding(lamps[1] / 8, lamps[1] % 8) : null,
                        OnColour = "#FFFFFF00",
                        OffColour = "#FF404040"
                    };
                }
                // A lamp window with no valid lamps produces no element.
                break;
        }

        return null;
    }

    /// <summary>
    /// The coin denomination of <paramref name="pence"/>.
    /// </summary>
    private static void CoinDenominationOf(int pence, out Sellaren.Core.Money.CoinDenomination? coin) => coin = Scorpion5Panel.Denomination(pence);

    /// <summary>
    /// Setting the top byte makes the colour fully opaque, so 0x0000FF00 becomes 0xFF00FF00.
    /// </summary>
    private static string Opaque(uint argb) => FmlColour.FromColour32(argb | 0xFF000000u);

    private static Dictionary<(int Type, int Number), int> BuildExtraTyped()
    {
        var map = new Dictionary<(int Type, int Number), int>();
        for (int k = 1; k <= 7; k++)
        {
            map[(S5AlphaType, k)] = 4;
        }
        return map;
    }
}
