using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;


namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// The FML binding for the M1A/B board — the detail of the board's panel language the clean
/// domain does not repeat: how its input codes group into coin lines, which game-coded
/// built-ins are its player buttons, and that its 256 lamps sit eight to a row.
/// </summary>
public sealed class M1abFmlBinding : IFmlBoardBinding
{
    /// <summary>
    /// Pairs of (line, pence) from the file's coins block. Where a line appears twice, the first
    /// pair wins.
    /// </summary>
    private IReadOnlyList<(int Line, int Pence)> coins;

    /// <summary>
    /// Inputs 0 to 7 are coin lines; higher inputs are buttons.
    /// </summary>
    private const int CoinLines = 8;

    /// <summary>The machine-type code a display marks itself with.</summary>
    public const int DotMatrixType = 46;

    /// <summary>
    /// Keyed by (type, parameter): parameters 1 to 4 of the dot-matrix type each map to 4.
    /// </summary>
    private static readonly IReadOnlyDictionary<(int Type, int Parameter), int> ExtraTyped =
        Enumerable.Range(1, 4).ToDictionary(p => (DotMatrixType, p), _ => 4);

    /// <summary>The lead a reel's offset is read with.</summary>
    public const int DrawLead = -2;

    public M1abFmlBinding(IReadOnlyList<(int Line, int Pence)> coins) => this.coins = coins;

    public string BoardKey => "m1ab";

    /// <summary>
    /// Eight lamps to a row: lamp 203 is row 25, column 3. Numbers outside 0–255 have no lamp.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number is >= 0 and < 256 ? new LampBinding(number / 8, number % 8) : null;

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        // An input on a coin line is a coin: the file's coins block names its value, where it
        // names one.
        if (input is { } line and >= 0 and < CoinLines)
        {
            // The coins block overrides the given value, and the given value stands where no pair
            // names the line. Clearing the input keeps a coin button from also being a switch.
            coinPence = coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault()
                ?? coinPence;
            input = null;
        }

        // A known denomination gets its coin and standard key. Any other value keeps its pence and
        // the button's own key.
        if (coinPence is { } pence)
            return button with
            {
                Coin = M1abPanel.Denomination(pence),
                CoinPence = M1abPanel.Denomination(pence) is null ? pence : null,
                Key = M1abPanel.Denomination(pence) is { } d
                    ? new KeyChord(StandardCoinKeys.For(d))
                    : button.Key,
            };
        if (input is not { } n) return button;

        // Player buttons are searched before service buttons, and the first with the same input
        // wins.
        var standard = M1abPanel.PlayerButtons.Concat(M1abPanel.ServiceButtons)
            .FirstOrDefault(b => b.Input == n);
        // Toggle is only ever set here, never cleared: a latched standard button makes the button
        // toggle.
        return button with
        {
            Input = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Button = standard?.Button ?? button.Button,
            Toggle = button.Toggle || (standard?.Latched ?? false),
        };
    }

    public IReadOnlyDictionary<(int, int), int> ExtraSpecific => ExtraTyped;

    /// <summary>
    /// A dot-matrix display as one grid element: its pitch read from its first parameter and
    /// its colours from its colour parameters.
    /// </summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Type != DotMatrixType) return null;

        // The pitch defaults to 7 and is clamped to 2–64, so the dot size is at least 1. At pitch
        // 7 the element is 491 by 148.
        var pitch = (int)Math.Clamp(record.SpecificInt(1, 7), 2, 64);
        return new DotGridDisplayElement
        {
            Name = "Dot-matrix display",
            Grid = 0,
            Columns = 70, Rows = 21, DotPitch = pitch, DotSize = pitch - 1,
            // A dot sits inside its cell: half a dot of margin from the element's edge.
            MarginX = 0.5, MarginY = 0.5,
            NaturalWidth = 70 * pitch + 1, NaturalHeight = 21 * pitch + 1,
            LitColour = Opaque(record.SpecificColour(2) ?? 0xFFFF0000),
            UnlitColour = Opaque(record.SpecificColour(3) ?? 0xFF000000),
            GlassColour = Opaque(record.SpecificColour(4) ?? 0xFF000000),
        };
    }

    public (int, int)? Digit(int number) => null;

    /// <summary>A file's colour with its alpha byte made opaque.</summary>
    private static string Opaque(uint argb) => FmlColour.FromColour32(argb | 0xFF000000);

    /// <summary>The theme key of a reel's stop, for a stop below 100.</summary>
    public int? ReelStopKey(int reel, int stop) =>
        reel >= 0 && stop is >= 0 and < 100
            ? ReelStripTheme.ThemeKey(reel, stop)
            : null;

    /// <summary>The steps a stop takes on a strip of this many stops.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public bool LampDigits => true;
    public bool ReelPositionsRunBackwards => true;

    /// <summary>
    /// Where a reel's stop 0 sits, as the file's record gives it, read with
    /// <see cref="DrawLead"/>.
    /// </summary>
    public int ReelOffset(FmlRecord record, bool reversed) =>
        FmlReelOffset.Of(record, reversed, DrawLead);
}
