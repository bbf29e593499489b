using System.Text.Json.Serialization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout;

/// <summary>
/// A cabinet button: a clickable surface that feeds a named cabinet input.
/// </summary>
public sealed record ButtonElement : LayoutElement
{
    /// <summary>Switch style: each click reverses the stored state and the input follows it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Toggle { get; init; }

    /// <summary>Initial state for a toggle: closed at power up (input held) vs open (input released).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ClosedAtPowerOn { get; init; }

    /// <summary>
    /// Reverses the relationship between the stored toggle state and the switch state the cabinet
    /// reads. Only meaningful on a <see cref="Toggle"/> button.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Inverted { get; init; }

    /// <summary>The physical source button this element represents.</summary>
    public CabinetButton Button { get; init; }

    /// <summary>The coin this element accepts, if any.</summary>
    public CoinDenomination? Coin { get; init; }

    /// <summary>The note this element accepts, if any.</summary>
    public NoteDenomination? Note { get; init; }

    /// <summary>The denomination caption, for example "$1.00".</summary>
    public string Caption { get; init; }

    /// <summary>An optional second line.</summary>
    public string SubCaption { get; init; }

    /// <summary>Cabinet lamp bound to this element, or <see langword="null"/> for none.</summary>
    public LampBinding? Lamp { get; init; }

    /// <summary>Image shown while the button is on.</summary>
    public string OnImage { get; init; }

    /// <summary>Image shown while the button is off.</summary>
    public string OffImage { get; init; }

    /// <summary>Image shown while the button is on and pressed in.</summary>
    public string PressedOnImage { get; init; }

    /// <summary>Image shown while the button is off and pressed in.</summary>
    public string PressedOffImage { get; init; }

    /// <summary>Colour used when the lamp is on, as <c>#RGB</c>, <c>#RRGGBB</c> or <c>#AARRGGBB</c>.</summary>
    public string LitColour { get; init; }

    /// <summary>Colour used while the lamp is off.</summary>
    public string DimColour { get; init; }

    /// <summary>Radius in device independent pixels of the glow around a lit button. Null uses the renderer default.</summary>
    public double? BloomRadius { get; init; }

    /// <summary>Colour of the glow behind a lit button, as <c>#RGB</c>, <c>#RRGGBB</c> or <c>#AARRGGBB</c>.</summary>
    public string GlowColour { get; init; }

    /// <summary>Peak opacity of the glow, 0 to 1. Null uses the renderer default.</summary>
    public double? HaloOpacity { get; init; }

    /// <summary>Keyboard binding that drives the same input as the on screen button.</summary>
    public KeyChord Key { get; init; }

    /// <summary>
    /// The cabinet input name this button drives.
    /// </summary>
    public string Input { get; init; }

    /// <summary>
    /// Which coin channel this coin slot feeds, starting at 0. Null keeps the positional default.
    /// </summary>
    public int? CoinChannel { get; init; }

    /// <summary>How many pence this coin stands for in the game's own money.</summary>
    public int? CoinPence { get; init; }

    /// <summary>How many pence this note stands for in the game's own money.</summary>
    public int? NotePence { get; init; }

    /// <summary>
    /// Point size of the caption font, in device independent pixels. Zero or less keeps the renderer
    /// default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double FontSize { get; init; }

    /// <summary>Caption font family name.</summary>
    public string FontFamily { get; init; }

    /// <summary>
    /// Opts in to drawing the button's face legend. Only takes effect when the button also carries a
    /// face value (see <see cref="DrawsFaceLegend"/>).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FaceLegend { get; init; }

    /// <summary>
    /// Whether this button's face legend is drawn: <see cref="FaceLegend"/> opted in <i>and</i> at least
    /// one of <see cref="Coin"/>, <see cref="Note"/>, <see cref="CoinChannel"/>, <see cref="CoinPence"/>
    /// or <see cref="NotePence"/> set.
    /// </summary>
    [JsonIgnore]
    public bool DrawsFaceLegend => FaceLegend && (Coin != null || Note != null || CoinChannel != null || CoinPence != null || NotePence != null);

    /// <summary>
    /// Bold weight for the caption font, <see langword="null"/> meaning the renderer default.
    /// </summary>
    public bool? FontBold { get; init; }

    /// <summary>
    /// Text colour while this button's lamp is lit, <c>#RGB</c>, <c>#RRGGBB</c> or <c>#AARRGGBB</c>.
    /// </summary>
    public string LitTextColour { get; init; }

    /// <summary>
    /// Text colour while this button's lamp is off, same colour-string rules as
    /// <see cref="LitTextColour"/>.
    /// </summary>
    public string TextColour { get; init; }

    /// <summary>
    /// Outline colour drawn behind the caption text, same colour-string rules as
    /// <see cref="LitTextColour"/>.
    /// </summary>
    public string BorderColour { get; init; }

    /// <summary>
    /// Declared corner rounding, in device independent pixels, where 0 means square corners.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadius { get; init; }
}
