using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// What an .FML says about an S2000 — the bridge to the core board: its buttons, lamps, VFD, digits and reels.
/// </summary>
public sealed class Igts2000FmlBinding : IFmlBoardBinding
{
    /// <summary>
    /// <paramref name="mechPence"/> is the pence one coin pulse credits; when positive it replaces every coin input's
    /// own figure.
    /// </summary>
    public Igts2000FmlBinding(int mechPence) => this.mechPence = mechPence;

    /// <summary>
    /// Zero or below leaves every coin input crediting its own figure.
    /// </summary>
    private readonly int mechPence;

    /// <summary>The VFD display's channel.</summary>
    public const int DigitChannel = 0;

    /// <summary>An S2000 reel's full turn, in steps.</summary>
    public const int ReelStepsPerTurn = 400;

    /// <summary>How many steps before its landing a reel may begin drawing from the next stop.</summary>
    public const int DrawLead = -12;

    public string BoardKey => Igts2000BoardSet.BoardKey;

    /// <summary>The game's Start button's input channel.</summary>
    public int? StartInput => 70;

    /// <summary>Lamp n is bit n % 8 of lamp byte n / 8; there are 280.</summary>
    public LampBinding? Lamp(int number) => number is < 0 or >= 280
        ? null
        : new LampBinding(number / 8, number % 8);

    /// <summary>
    /// Binds a button, never inverted. A coin input (and channel 112 without a coin figure, when a coin credit is set)
    /// credits the coin credit, or its own figure when there is none; channels from 120 on lose their input and key;
    /// any other channel becomes the button's input.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        button = button with { Inverted = false };
        // Channel 112 becomes a coin only when a coin credit is set. Otherwise it falls through
        // and binds as input "112".
        if (input == 112 && coinPence is null && mechPence > 0) coinPence = mechPence;
        if (coinPence is { } coin)
        {
            // Example: a coin credit of 25 with a button figure of 100 credits 25.
            var draw = mechPence > 0 ? mechPence : coin;
            // A coin button keeps no channel or coin key; it credits by pence alone.
            return button with { Coin = null, CoinPence = draw, Input = null };
        }

        // With no channel, the button comes back changed only in Inverted.
        if (input is not { } i) return button;

        // Igts2000Panel.Input likewise refuses channels from 120 on.
        return i >= 120
            ? button with { Input = null, Key = null }
            : button with { Input = i.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// An LED record becomes the VFD: 192x16 dots on a 2 px pitch inside a 388x36 natural frame, coloured from the
    /// record's on, off and glass colours, always opaque.
    /// </summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // 192 columns on a 2 px pitch is 384, plus a 2 px margin each side is 388. The 16 rows
        // give 32, plus margins, 36.
        return record.Type != FmlRecordType.Led ? null : new DotGridDisplayElement
        {
            Name = "VFD",
            Grid = 0,
            Columns = 192,
            Rows = 16,
            DotPitch = 2,
            DotSize = 1,
            MarginX = 2,
            MarginY = 2,
            NaturalWidth = 388,
            NaturalHeight = 36,
            LitColour = Colour(record, OnColourProperty, 0xff00ffff),
            UnlitColour = Colour(record, OffColourProperty, 0xff000000),
            GlassColour = Colour(record, GlassColourProperty, 0xff000000),
        };
    }

    /// <summary>
    /// Indexes of the record's specific colours.
    /// </summary>
    private const int OnColourProperty = 3;
    private const int OffColourProperty = 4;
    private const int GlassColourProperty = 5;

    /// <summary>
    /// Alpha is forced to 0xFF, so a record colour with zero alpha still draws opaque.
    /// </summary>
    private static string Colour(FmlRecord record, int property, uint fallback)
        => FmlColour.FromColour32((record.SpecificColour(property) ?? fallback) | 0xff000000);

    /// <summary>Digit n is position n of the VFD's channel; there are 56.</summary>
    public (int, int)? Digit(int number) => number is < 0 or >= 56
        ? null
        : (DigitChannel, number);

    /// <summary>The reel's stop keys.</summary>
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>Steps per stop for a strip of <paramref name="stops"/> stops, on a turn of <see cref="ReelStepsPerTurn"/> steps.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    /// <summary>The reel's offset read from its record, with <see cref="DrawLead"/>.</summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, DrawLead);
}
