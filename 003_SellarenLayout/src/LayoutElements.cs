/*
 * Immutable layout records whose every property is an init-only accessor over a readonly field, so
 * the field initialisers act as defaults whenever an object initialiser or System.Text.Json
 * deserialisation leaves a property unset. PriceOfPlayElement carries the text and sticker
 * styling, and PrizeCardElement holds a list of PrizeCardRow symbol and award rows plus pane
 * styling. Only the Reel and Live properties leave themselves out of serialised output, at their
 * null or false values.
 */
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// The price-of-play line: the denomination and the play multiplier printed together,
/// with a "PLAY" sticker carrying the multiplier.
/// </summary>
public sealed record PriceOfPlayElement : LayoutElement
{
  private readonly PriceOfPlayStyle style;
  /// <summary>
  /// Composite format string: the default puts argument 0 before "play" and argument 1 before a
  /// literal percent sign, so the arguments "10p" and 100 would read "10p play 100%".
  /// </summary>
  private readonly string format = "{0} play {1}%";
  private readonly double fontSize = 14.0;
  private readonly string? colour;
  private readonly string? fontFamily;
  private readonly bool bold;
  private readonly TextAlign align = TextAlign.Center;
  /// <summary>
  /// Sticker text, set apart from the Format string used for the main line.
  /// </summary>
  private readonly string playLabel = "PLAY";
  private readonly string stickerFill = "#FFCC0000";
  private readonly string stickerTextColour = "#FFFFFFFF";
  private readonly string borderColour = "#FFFFFFFF";
  private readonly double borderThickness = 2.0;

  public PriceOfPlayStyle Style { get => style; init => style = value; }
  public string Format { get => format; init => format = value; }
  public double FontSize { get => fontSize; init => fontSize = value; }
  public string? Colour { get => colour; init => colour = value; }
  public string? FontFamily { get => fontFamily; init => fontFamily = value; }
  public bool Bold { get => bold; init => bold = value; }
  public TextAlign Align { get => align; init => align = value; }
  public string PlayLabel { get => playLabel; init => playLabel = value; }
  public string StickerFill { get => stickerFill; init => stickerFill = value; }
  public string StickerTextColour { get => stickerTextColour; init => stickerTextColour = value; }
  public string BorderColour { get => borderColour; init => borderColour = value; }
  public double BorderThickness { get => borderThickness; init => borderThickness = value; }
}

public sealed record PrizeCardRow
{
  /// <summary>
  /// Starts as an empty collection, so a row built without Symbols enumerates as empty rather than
  /// failing on null; an explicit null assignment still replaces it.
  /// </summary>
  private readonly IReadOnlyList<string> symbols = [];
  private readonly string? award;

  public IReadOnlyList<string> Symbols { get => symbols; init => symbols = value; }
  public string? Award { get => award; init => award = value; }
}

/// <summary>The card-reel prize pane; <see cref="ReelIndex"/> is the Nth CardReel element.</summary>
public sealed record PrizeCardElement : LayoutElement
{
  /// <summary>
  /// Used to find the reel only when Reel is null, as the Reel property's comment says; the default
  /// 0 picks the first CardReel.
  /// </summary>
  private readonly int reelIndex = 0;
  private readonly string? reel;
  /// <summary>
  /// False by default, which together with WhenWritingDefault keeps panes that are not live from
  /// writing a Live entry.
  /// </summary>
  private readonly bool live = false;
  private readonly IReadOnlyList<PrizeCardRow> rows = [];
  private readonly string? caption;
  private readonly bool showCaption = true;
  private readonly string? panelColour = null;
  private readonly string? awardColour = null;
  private readonly string? captionColour = null;
  private readonly string? borderColour = null;
  /// <summary>
  /// Default corner radius of 10; unlike the nullable colours, this property always holds a value.
  /// </summary>
  private readonly double cornerRadius = 10;

  public int ReelIndex { get => reelIndex; init => reelIndex = value; }

  /// <summary>A reel name to find the reel by instead of by index. Null = count CardReels in
  /// document order. Not serialised when null.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Reel { get => reel; init => reel = value; }

  /// <summary>Reel flavour. Serialises only when true.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public bool Live { get => live; init => live = value; }

  public IReadOnlyList<PrizeCardRow> Rows { get => rows; init => rows = value; }
  public string? Caption { get => caption; init => caption = value; }
  public bool ShowCaption { get => showCaption; init => showCaption = value; }
  public string? PanelColour { get => panelColour; init => panelColour = value; }
  public string? AwardColour { get => awardColour; init => awardColour = value; }
  public string? CaptionColour { get => captionColour; init => captionColour = value; }
  public string? BorderColour { get => borderColour; init => borderColour = value; }
  public double CornerRadius { get => cornerRadius; init => cornerRadius = value; }
}
