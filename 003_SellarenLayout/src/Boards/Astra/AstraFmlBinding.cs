using System.Globalization;
using Sellaren.Core.Boards.Astra.Binding;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// Where an MDB Astra's .FML layout binds: lamps, digits, the alpha and dot
/// displays, switch inputs, coin switches and reels.
///
/// Coin switches resolve to a coin line and its meter bit, either through
/// the element's own switch input, a meter-bit index, the coded-coin
/// selector or the per-index pence table, falling back to the pence the
/// element's caption names.
/// </summary>
public sealed class AstraFmlBinding : IFmlBoardBinding
{
    public string BoardKey => "astra";

    /// <summary>
    /// Common field 26 is also the fallback coin selector in CoinIndex.
    /// </summary>
    public IReadOnlyCollection<int> ExtraCommonU32 => ExtraU32;

    public const int DigitChannel = 0x01;
    public const int FirstCoinSwitch = 0x10;
    public const int CoinLineCount = 5;
    public const int OwnSwitchCoinIndex = 71;
    /// <summary>
    /// Selector values 15-19 mean meter bits 0-4.
    /// </summary>
    public const int FirstBitCoinIndex = 15;
    public const int DotDisplayType = 44;
    public const int DrawTerm = -1;

    private static readonly int?[] LinePence = { null, 10, 100, 20, 50 };

    /// FML coin index to pence. Index 3 has no captioned coin.
    private static readonly int?[] IndexPence =
    {
        5, 10, 20, null, 50, 100, 200, 5, 10, 20, 50, 100, 200, 100, 200
    };

    /// The extra common fields read as 32-bit values.
    private static readonly int[] ExtraU32 = { 26 };

    /// The coins this binding saw, by pence, with the meter bits each reads.
    private readonly Dictionary<int, byte> _coins = new();

    /// Whether an input is one the cabinet reads as a switch:
    /// 4-71, 84-87 and 92-95.
    public static bool Readable(int input) =>
        input is >= 4 and < 72 or >= 84 and < 88 or >= 92 and < 96;

    /// Coin line -> pence.
    public static int? PenceOfLine(int line) =>
        line >= 0 && line < CoinLineCount ? LinePence[line] : null;

    /// <summary>
    /// Inverse of PenceOfLine: 10 -&gt; 1, 100 -&gt; 2, 20 -&gt; 3, 50 -&gt; 4. Null for 5, 200 and
    /// any other pence, since none of them has a line.
    /// </summary>
    public static int? LineOfPence(int pence)
    {
        var line = Array.IndexOf(LinePence, pence);
        return line < 0 ? null : line;
    }

    /// Lamps 0-215 in eight-lamp cells.
    public LampBinding? Lamp(int number) =>
        number < 0 || number >= 216 ? null : new LampBinding(number / 8, number % 8);

    /// <summary>
    /// Only record type 26 (alpha) and 44 (dot display) become board elements; every other type
    /// gives null.
    /// </summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record.Type switch
        {
            26 => MatrixAlpha(record),
            DotDisplayType => DotDisplay(),
            _ => null
        };
    }

    /// An alpha display, with the record's glow and glass colours made opaque.
    public static AlphaDisplayElement MatrixAlpha(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var shape = new AlphaDisplayElement
        {
            Name = "Alpha display",
            Cells = (int)AstraAlphaDisplay.Digits
        };
        // Each colour is set only when the record carries it, so a missing slot leaves the
        // element's own default.
        if (record.SpecificColour(AstraAlphaDisplay.GlowSlot) is { } glow)
            shape = shape with { GlowColour = Opaque(glow) };
        if (record.SpecificColour(AstraAlphaDisplay.GlassSlot) is { } glass)
            shape = shape with { GlassColour = Opaque(glass) };
        return shape;
    }

    /// <summary>
    /// Forces the top byte to 0xFF and keeps the rest, e.g. 0x00123456 becomes 0xFF123456.
    /// </summary>
    private static string Opaque(uint argb) =>
        FmlColour.FromColour32(argb | 0xFF000000u);

    /// The dot matrix at its native pitch: 48 columns, eight rows,
    /// 241 by 41 overall.
    public static DotGridDisplayElement DotDisplay() =>
        new()
        {
            Name = "Dot display",
            Columns = 48,
            Rows = 8,
            DotPitch = 5,
            DotSize = 4,
            MarginX = 1,
            MarginY = 1,
            NaturalWidth = 241,
            NaturalHeight = 41,
            LitColour = "#FFFF0000",
            UnlitColour = "#FF000000",
            GlassColour = "#FF000000"
        };

    /// A coin switch's denomination. `legendPence` carries the pence the
    /// element's caption names.
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only the pence is returned and _coins is untouched, though Decide may still set
        // SawCodedCoin.
        return Decide(record, legendPence).pence;
    }

    /// The coins this binding saw, in pence order, each with the meter bits
    /// it reads.
    public IReadOnlyList<AstraCoinProfile> Coins =>
        _coins.OrderBy(c => c.Key).Select(c => new AstraCoinProfile(c.Key, c.Value)).ToArray();

    /// Whether any binding resolved through the coded-coin selector.
    public bool SawCodedCoin { get; private set; }

    /// <summary>
    /// Binds a layout button. A coin-switch element goes through Decide; any other element takes
    /// the plain input and pence binding.
    /// </summary>
    public ButtonElement BindButton(FmlRecord record, ButtonElement button,
        int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(button);
        if (record.Int(AstraFmlFieldIds.ButtonCoinSwitch) == 1)
        {
            // A zero mask means no line resolved, e.g. a caption of 5 or 200 on a record without
            // the selector flag, so that pence alone is not bound as a coin.
            var (captioned, coinIndex) = Decide(record, coinPence);
            // TryAdd keeps the first mask recorded for a pence; later elements with the same pence
            // do not change it.
            if (captioned is { } pence && coinIndex != 0)
            {
                // The coin the element is bound to, and the lines it reads.
                _coins.TryAdd(pence, coinIndex);
                return Coin(button, pence);
            }
            // A captioned own-switch five keeps its switch input.
            var ownSwitchInput = record.Common.ContainsKey(AstraFmlFieldIds.ButtonInput)
                ? (int?)record.Int(AstraFmlFieldIds.ButtonInput)
                : null;
            // Reached only when Decide found no coin. Selector 71 with an input on 0x10-0x14 is
            // rebound as that plain switch input.
            var selectorValue = CoinIndex(record);
            if (selectorValue == OwnSwitchCoinIndex
                && ownSwitchInput is { } we and >= FirstCoinSwitch and < FirstCoinSwitch + CoinLineCount)
            {
                // coinPence is null, so the call takes the input path; 16-20 are readable, so
                // Input becomes e.g. "16".
                return BindButton(button with { Coin = null, CoinPence = null }, we, null);
            }
            // A plain own-switch element blanks its stale taught input.
            return button with { Input = null, Coin = null, CoinPence = null, Key = null };
        }
        return BindButton(button, input, coinPence);
    }

    /// <summary>
    /// A pence on a coin line wins over the input and sets a single meter bit. Pence with no line,
    /// such as 5 or 200, fall through to the input path.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (coinPence is { } pence && LineOfPence(pence) is { } line)
        {
            // One solenoid, so one meter bit.
            _coins.TryAdd(pence, (byte)(1 << line));
            return Coin(button, pence);
        }
        // A readable input is stored as invariant decimal text. No input leaves the button
        // unchanged; an unreadable one loses its key but keeps any existing Input.
        return input is { } i && Readable(i)
            ? button with { Input = i.ToString(CultureInfo.InvariantCulture) }
            : input is null ? button : button with { Key = null };  // An input the cabinet does not read.
    }

    /// Digits 0-31, each at its own number on the digit channel.
    public (int, int)? Digit(int number) =>
        number >= 0 && number < 32 ? (DigitChannel, number) : null;

    /// The theme key of a reel stop; stops run 0-99.
    public int? ReelStopKey(int reel, int stop) =>
        reel < 0 || stop < 0 || stop >= 100
            ? null
            : ReelStripTheme.ThemeKey(reel, stop);

    public int StepsPerStop(int stops) =>
        ReelStripTheme.StepsPerStop(stops);

    /// <summary>
    /// Uses the record's steps per turn from ReelTurn instead of the default.
    /// </summary>
    public int StepsPerStop(FmlRecord record, int stops) =>
        ReelStripTheme.StepsPerStop(stops, ReelTurn(record));

    /// How many reel steps one turn makes; 96 when the record gives none.
    public int ReelTurn(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Zero or negative values also fall back to 96.
        var steps = (int)record.SpecificInt(5, 96);
        return steps > 0 ? steps : 96;
    }

    /// <summary>
    /// Passes DrawTerm (-1), the same value ReelDrawTerm returns.
    /// </summary>
    public int ReelOffset(FmlRecord record, bool reversed) =>
        FmlReelOffset.Of(record, reversed, DrawTerm);

    /// Always "draw whole strip".
    public int ReelDrawTerm(FmlRecord record) => DrawTerm;

    /// Pence to coin denomination, for the six standard coins.
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null
    };

    /// <summary>
    /// Inverse of Denomination; any other enum value gives null.
    /// </summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => null
    };

    /// <summary>
    /// Input is always cleared. The six standard coins set Coin and a standard key chord with
    /// CoinPence null; any other pence is kept raw in CoinPence with Coin null and the button's
    /// existing key.
    /// </summary>
    private static ButtonElement Coin(ButtonElement button, int pence) =>
        button with
        {
            Input = null,
            Coin = Denomination(pence),
            CoinPence = Denomination(pence) is null ? pence : null,
            Key = Denomination(pence) is { } coin
                ? new KeyChord(StandardCoinKeys.For(coin))
                : button.Key
        };

    /// <summary>
    /// Field 73 takes precedence over field 26; null when the record has neither.
    /// </summary>
    private static int? CoinIndex(FmlRecord record) =>
        record.Common.ContainsKey(73)
            ? (int)record.Int(73)
            : record.Common.ContainsKey(26)
                ? (int)record.Int(26)
                : null;

    /// <summary>
    /// Resolves a coin element to (pence, meter-bit mask); (null, 0) means no coin. Only field 25
    /// == 1 consults the selector, trying own switch, meter bit, coded coin, per-index pence, then
    /// the caption, in that order.
    /// </summary>
    private (int? pence, byte mask) Decide(FmlRecord record, int? captioned)
    {
        if (record.Int(25) != 1)
        {
            return captioned is { } word && LineOfPence(word) is { } wordLine
                ? (word, (byte)(1 << wordLine))
                : (captioned, (byte)0);
        }
        var index = CoinIndex(record);
        var ownSwitch = record.Common.ContainsKey(24)
            ? (int?)record.Int(24)
            : null;
        int? line = null;
        if (index == OwnSwitchCoinIndex && ownSwitch is { } we)
        {
            if (we is < FirstCoinSwitch or >= FirstCoinSwitch + CoinLineCount)
                return (null, 0);
            // Its own switch and its own meter bit.
            line = we - FirstCoinSwitch;
        }
        else if (index is >= FirstBitCoinIndex and < FirstBitCoinIndex + CoinLineCount)
        {
            // A meter bit.
            line = index.Value - FirstBitCoinIndex;
        }
        else if (index is { } coded
                 && coded >= 0
                 && coded < AstraFitment.CodedCoinPence.Count)
        {
            // A coded meter: the selector gives the pence and the mask.
            SawCodedCoin = true;
            // Indexes below CodedCoinPence.Count end here, before IndexPence is consulted; an
            // entry that is not positive gives no coin and skips the caption fallback.
            return AstraFitment.CodedCoinPence[coded] is > 0 and var coin
                ? (coin, AstraFitment.CodedCoinMask(coded))
                : (null, 0);
        }
        else if (index is { } idx and >= 0 && idx < IndexPence.Length)
        {
            // A per-line own switch reports the line's own pence through
            // this index.
            if (IndexPence[idx] is { } named && LineOfPence(named) is { } perLine)
                return (named, (byte)(1 << perLine));
        }
        // When the index does not resolve, the caption's pence names the line.
        if (line is null && captioned is { } cap && LineOfPence(cap) is { } capLine)
            line = capLine;
        if (line is not { } resolved)
            return (null, 0);
        var selectorPence = PenceOfLine(resolved);
        var denomination = selectorPence ?? (resolved == 0 ? null : captioned);
        return denomination is { } pence ? (pence, (byte)(1 << resolved)) : (null, 0);
    }
}
