using System.Globalization;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// The Scorpion 4 as a Fruit Machine Language layout declares it: its displays, its lamps,
/// the inputs its buttons press and the coin lines its fixtures pay by.
/// </summary>
public sealed class Scorpion4FmlBinding : IFmlBoardBinding
{
    /// <summary>The first of the engine's coin switches. Every payment line sits from here up.</summary>
    public const int FirstCoinSwitch = 96;

    /// <summary>
    /// Coin lines 0 to 5 take the denomination those ports were wired with, five pence to
    /// a pound.
    /// </summary>
    public const int CoinLines = 6;

    /// <summary>The coin-mech input's own fixture.</summary>
    public const int OwnSwitchCoinIndex = 71;

    /// <summary>The first denomination-bit fixture; from here up they stand for coin lines 0 to 5.</summary>
    public const int FirstBitCoinIndex = 15;

    /// <summary>The money kind of a note acceptor.</summary>
    public const int NoteAcceptorKind = 7;

    /// <summary>The first note index a note acceptor's fixture pays by.</summary>
    public const int FirstCcTalkNoteIndex = 30;

    /// <summary>The lead in with which a drawn grid is lit.</summary>
    public const int DrawLead = 5;

    /// <summary>Colour channel of a dot-matrix display.</summary>
    public const int LedChannel = 1;

    /// <summary>Per-cell dot-matrix display.</summary>
    public const int DotMatrixType = 21;

    /// <summary>A per-cell colour alpha display.</summary>
    public const int DotAlphaType = 19;

    private readonly IReadOnlyList<int> wiredPence;

    /// <summary>
    /// A line whose entry is zero or missing pays the default table's value instead.
    /// </summary>
    public Scorpion4FmlBinding(IReadOnlyList<int> linePence) => wiredPence = linePence;

    public string BoardKey => "scorpion4";

    /// <summary>The extra common fields the scripts collect as 32-bit values.</summary>
    public IReadOnlyCollection<int> ExtraCommonU32 => [26];

    /// <summary>The dot-matrix display's specifics that are read as typed values.</summary>
    public IReadOnlyDictionary<(int, int), int> ExtraSpecific => ExtraTyped;

    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Type == 36) return FmlDotGrids.ColourLed(record, 0);
        if (record.Type == 13) return FmlDotGrids.DotMatrix(record, 0);
        if (record.Type == DotAlphaType) return FmlDotAlpha.Element(record);
        if (record.Type == 26)
        {
            var display = new AlphaDisplayElement
            {
                Name = "Alpha display",
                Cells = 16,
                GlowColour = record.SpecificColour(4) is { } glow ? Opaque(glow) : null,
                GlassColour = record.SpecificColour(6) is { } alphaGlass ? Opaque(alphaGlass) : null,
            };
            return display;
        }
        // Any record type not handled above is not a display and yields no element.
        if (record.Type != DotMatrixType) return null;
        return new DotMatrixDisplayElement
        {
            Name = "Dot-matrix display",
            Characters = 4,
            FirstColumn = (int)Math.Clamp(record.Int(5, 0), 0, 31),
            DotPitchX = record.SpecificInt(1, 9),
            DotPitchY = record.SpecificInt(2, 9),
            CharacterGap = record.SpecificInt(3, 6),
            LitColour = record.SpecificColour(4) is { } lit ? Opaque(lit) : null,
            UnlitColour = record.SpecificColour(5) is { } unlit ? Opaque(unlit) : null,
            GlassColour = record.SpecificColour(6) is { } glass ? Opaque(glass) : null,
        };
    }

    /// <summary>
    /// Forces the alpha byte to full, so a colour stored as 0x00FF0000 shows as 0xFFFF0000.
    /// </summary>
    static string Opaque(uint argb) => FmlColour.FromColour32(argb | 0xFF000000U);

    /// <summary>The value a coin line pays when the board names none for it.</summary>
    public static int? PenceOfLine(int line) => line >= 0 && line < CoinLines ? LinePence[line] : null;

    /// <summary>The coin line that pays the given value, if any.</summary>
    public static int? LineOfPence(int pence)
    {
        int line = Array.IndexOf(LinePence, pence);
        return line < 0 ? null : line;
    }

    public static bool Readable(int input)
    {
        // Below the coin switches, only the first five inputs of each group of eight are readable,
        // so 12 is readable and 13 is not.
        return (input >= 0 && input < FirstCoinSwitch && input % 8 < 5)
            || (input >= FirstCoinSwitch && input < 109)
            || input == 111
            || (input >= 128 && input < 136);
    }

    /// <summary>
    /// Lamps 0 to 543 map to rows of eight, so lamp 27 is row 3, bit 3.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number < 0 || number >= 544 ? null : new LampBinding(number / 8, number % 8);

    /// <summary>
    /// The value of the coin line this fixture is wired to. A fixture that is not wired
    /// keeps the value its legend names; a note acceptor's has none.
    /// </summary>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only common field 25 equal to 1 marks a wired fixture. Anything else keeps the legend's
        // value.
        if (record.Int(25, 0) != 1) return legendPence;
        if (FmlMoney.Kind(record) == NoteAcceptorKind) return null;
        int? line = CoinLine(record, legendPence);
        // Falls back to the legend when no line is found or the line pays nothing.
        return line is { } l && ValueOfLine(l) is { } v ? v : legendPence;
    }

    /// <summary>Binds a cabinet fixture to the choice it stands for. A line it does not serve stays unwired.</summary>
    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(button);
        if (record.Int(25, 0) == 1)
        {
            if (FmlMoney.Kind(record) == NoteAcceptorKind)
            {
                // Only note indices 30 to 32 with a known value bind a note. Any other note
                // fixture is left with no input and no key.
                int? wired = FmlMoney.Index(record);
                return wired is >= FirstCcTalkNoteIndex and < 33
                    && FmlMoney.NotePence(wired.Value) is { } note
                    ? button with { Note = (NoteDenomination)note, Input = null, Key = null }
                    : button with { Input = null, Key = null };
            }
            int? index = CoinIndex(record);
            // The coin-mech fixture wired to an input that is not a coin line binds as that input.
            if (index == OwnSwitchCoinIndex && input is { } port and (< FirstCoinSwitch or >= FirstCoinSwitch + CoinLines))
                return BindButton(button, port, null);
            // A wired coin fixture whose line cannot be found or valued is left unbound, not bound
            // to its raw input.
            if (CoinLine(record, coinPence) is not { } line || ValueOfLine(line) is not { } value)
                return button with { Input = null, Key = null };
            return Coin(button, value);
        }
        return BindButton(button, input, coinPence);
    }

    /// <summary>Binds a choice from its input and its coin, with no fixture to read.</summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A coin line the machine is wired with is paid as a coin.
        if (input is { } line and >= FirstCoinSwitch and < FirstCoinSwitch + CoinLines
            && ValueOfLine(line - FirstCoinSwitch) is { } value)
            return Coin(button, value);
        // A named coin value takes priority over a plain input. An input on a valued coin line
        // still wins over both.
        if (coinPence is { } pence) return Coin(button, pence);
        if (input is { } port && Readable(port))
            return button with
            {
                Input = port.ToString(CultureInfo.InvariantCulture),
                Toggle = button.Toggle || Scorpion4Panel.LatchedInputs.Contains(port),
            };
        // An input that is not readable clears the input and key. With no input at all, the button
        // is returned unchanged.
        return input is null ? button : button with { Input = null, Key = null };
    }

    public (int, int)? Digit(int number) => number is >= 0 and < 32 ? (1, number) : null;

    /// <summary>The window one reel stop is published under.</summary>
    public int? ReelStopKey(int reel, int stop) => reel >= 0 && stop is >= 0 and < 100 ? ReelStripTheme.ThemeKey(reel, stop) : null;

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    /// <summary>The steps this reel turns across the window between faces, by its declared turn.</summary>
    public int StepsPerStop(FmlRecord record, int stops) => ReelStripTheme.StepsPerStop(stops, ReelTurn(record));

    public int ReelTurn(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A missing, zero or negative turn is taken as 96.
        int turn = (int)record.SpecificInt(5, 96);
        return turn <= 0 ? 96 : turn;
    }

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, 5);

    /// <summary>The denomination index a slot is fitted with.</summary>
    static int? CoinIndex(FmlRecord record) => record.Common.ContainsKey(73)
        ? (int)record.Int(73, 0)
        : record.Common.ContainsKey(26)
            ? (int)record.Int(26, 0)
            : null;

    /// <summary>
    /// The coin line a slot is fitted with, read from its declared denomination index.
    /// The coin-mech input's own fixture carries its line in common field 24; the
    /// denomination bits stand for the lines in order, and other indices go by the value
    /// they name. The caption's own money is the fallback for a layout that names neither.
    /// </summary>
    static int? CoinLine(FmlRecord record, int? captionPence)
    {
        if (CoinIndex(record) == OwnSwitchCoinIndex && record.Common.ContainsKey(24))
        {
            return (int)record.Int(24, 0) is var line && line >= FirstCoinSwitch
                && line < FirstCoinSwitch + CoinLines
                ? line - FirstCoinSwitch : null;
        }
        if (CoinIndex(record) is { } index && index >= FirstBitCoinIndex && index < FirstBitCoinIndex + CoinLines)
            return index - FirstBitCoinIndex;
        if (CoinIndex(record) is { } ci && ci >= 0 && ci < IndexPence.Length && IndexPence[ci] is { } pence
            && LineOfPence(pence) is { } byIndex)
            return byIndex;
        return captionPence is not { } money ? null : LineOfPence(money);
    }

    /// <summary>A line's value, as the running board paid it.</summary>
    int? ValueOfLine(int line) => line < wiredPence.Count && wiredPence[line] > 0 ? wiredPence[line] : PenceOfLine(line);

    /// <summary>
    /// A standard denomination gets its standard key chord and no CoinPence. Any other value keeps
    /// CoinPence and the button's existing key.
    /// </summary>
    static ButtonElement Coin(ButtonElement button, int pence) =>
        button with
        {
            Input = null,
            Coin = Scorpion4Panel.Denomination(pence),
            CoinPence = Scorpion4Panel.Denomination(pence) is null ? pence : null,
            Key = Scorpion4Panel.Denomination(pence) is { } denomination
                ? new KeyChord(StandardCoinKeys.For(denomination), 0) : button.Key,
        };

    static readonly IReadOnlyDictionary<(int, int), int> ExtraTyped =
        Enumerable.Range(1, 7).ToDictionary(p => (DotMatrixType, p), _ => 4);

    /// <summary>The value each coin line pays by default; line 4 pays nothing.</summary>
    static readonly int?[] LinePence = [100, 50, 20, 10, null, 5];

    /// <summary>The value each denomination index names.</summary>
    static readonly int?[] IndexPence = [5, 10, 20, null, 50, 100, 200, 5, 10, 20, 50, 100, 200, 100, 200];
}
