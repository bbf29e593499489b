using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>
/// Maps a PluTo 6 format element onto the Sellaren element it imports as.
/// One hundred per cent mapping is the goal; <see cref="LayoutElement"/>
/// carries anything this build cannot yet interpret, so an element that
/// fails to map at all is dropped rather than invented.
/// </summary>
public sealed class PfmeElementMapper
{
    private readonly PfmeImportReport _report;

    public PfmeElementMapper(PfmeImportReport report)
    {
        // The report is required because Col and Unmapped write to it on every call.
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    /// <summary>
    /// Map one format element, or null when its type has no import.
    /// The type is recorded in the report as unmapped — the element is
    /// NEVER invented as a placeholder, because a placeholder would look
    /// like cabinet.
    /// </summary>
    public LayoutElement? Map(Format.LayoutElement element)
    {
        // A null element throws rather than being reported as unmapped. Only a non-null element
        // whose type matches no arm reaches Unmapped.
        ArgumentNullException.ThrowIfNull(element);
        return element switch
        {
            Format.BackgroundElement background => Common(new BackgroundElement
            {
                Colour = Col(background.Colour),
                Image = background.Image,
                LitImage = background.LitImage,
                Fit = background.Fit,
            }, background),

            Format.StaticImageElement image => Common(new StaticImageElement
            {
                Image = image.Image,
                Fit = image.Fit,
            }, image),

            Format.TextLabelElement text => Common(MapText(text), text),

            Format.LampElement lamp => Common(MapLamp(lamp), lamp),

            Format.ButtonElement button => Common(MapButton(button), button),

            Format.ReelWindowElement window => Common(MapReel(window), window),

            Format.VfdDisplayElement vfd => Common(new AlphaDisplayElement
            {
                Cells = vfd.Cells,
                CellOffset = vfd.CellOffset,
                FontSize = vfd.FontSize,
                FontFamily = vfd.FontFamily,
                CharacterSpacing = vfd.CharacterSpacing,
                GlassColour = Col(vfd.GlassColour) ?? Theme("VfdGlassBrush"),
                BorderColour = Col(vfd.BorderColour) ?? Theme("VfdBorderBrush"),
                GlowColour = Col(vfd.GlowColour) ?? Theme("VfdGlowBrush"),
                CornerRadius = vfd.CornerRadius,
            }, vfd),

            Format.LedDisplayElement led => Common(new SegmentDisplayElement
            {
                Channel = 256,
                Digits = led.DigitCount ?? led.Digits,
                DigitOffset = led.DigitOffset,
                BackgroundColour = Col(led.GlassColour) ?? Theme("LedGlassBrush"),
                LitColour = Col(led.GlowColour) ?? Theme("LedGlowBrush"),
                BorderColour = Col(led.BorderColour) ?? Theme("VfdBorderBrush"),
                // On a raster back box the smoked frame is the art's;
                // the drawn bezel would double it, and this element is
                // no longer hittable to relight it.
                Bezel = false,
                Placeholder = led.Placeholder,
                FontSize = led.FontSize,
                FontFamily = led.FontFamily,
                CharacterSpacing = led.CharacterSpacing,
                CornerRadius = led.CornerRadius,
            }, led),

            Format.MuxLedDisplayElement mux => Common(new LampSegmentDisplayElement
            {
                Digits = new EquatableList<LampSegmentDigit>(mux.Digits.Select(d => new LampSegmentDigit
                {
                    Segments = new EquatableList<LampBinding>(d.Segments.Select(s => s is null ? null : LampBinding.Named(s)).ToList()),
                }).ToList()),
                GlassColour = Col(mux.GlassColour) ?? Theme("LedGlassBrush"),
                BorderColour = Col(mux.BorderColour) ?? Theme("VfdBorderBrush"),
                GlowColour = Col(mux.GlowColour) ?? Theme("LedGlowBrush"),
                CornerRadius = mux.CornerRadius,
            }, mux),

            Format.PayoutChuteElement chute => Common(new PayoutChuteElement
            {
                Finish = chute.Finish == global::Sellaren.Layout.Boards.Pluto6.Format.PayoutChuteFinish.Metal
                    ? PayoutChuteFinish.Metal
                    : PayoutChuteFinish.Gold,
                ShowTray = chute.ShowTray,
                CoinBrightness = chute.CoinBrightness,
                Weathering = chute.Weathering,
                CoinDiameter = chute.CoinDiameter,
                TrayColour = Col(chute.TrayColour) ?? Theme("PayoutTrayBrush"),
            }, chute),

            Format.WinPlanElement plan => Common(new PrizeCardElement
            {
                ReelIndex = plan.ReelIndex,
                Rows = new EquatableList<PrizeCardRow>(plan.Rows.Select(r => new PrizeCardRow
                {
                    Symbols = new EquatableList<string>(r.Symbols.ToArray()),
                    Award = r.Award,
                }).ToList()),
                Caption = plan.Caption,
                ShowCaption = plan.ShowCaption,
                PanelColour = Col(plan.PanelColour) ?? Theme("WinPlanPaperBrush"),
                AwardColour = Col(plan.AwardColour) ?? Theme("WinPlanAwardBrush"),
                CaptionColour = Col(plan.CaptionColour) ?? Theme("WinPlanCaptionBrush"),
                BorderColour = Col(plan.BorderColour) ?? Theme("WinPlanEdgeBrush"),
                CornerRadius = plan.CornerRadius,
            }, plan),

            Format.VideoDisplayElement video => Common(new VideoScreenElement
            {
                Source = video.Card,
                Fit = video.Fit,
                ScreenColour = Col(video.ScreenColour) ?? Theme("VideoScreenBrush"),
                BezelColour = Col(video.BezelColour) ?? Theme("VideoBezelBrush"),
                BezelThickness = video.BezelThickness,
                CornerRadius = video.CornerRadius,
            }, video),

            Format.GlassOverlayElement overlay => Common(new GlassOverlayElement
            {
                Image = overlay.Image,
                Opacity = overlay.Opacity ?? 1.0,
                Fit = overlay.Fit,
            }, overlay),

            Format.MoneyReadoutElement readout => Common(new MoneyReadoutElement
            {
                Source = readout.Source,
                FontSize = readout.FontSize,
                FontFamily = readout.FontFamily,
                Colour = Col(readout.Colour) ?? Theme("CabinetTextBrush"),
                Align = Align(readout.Align),
                BackgroundColour = Col(readout.BackgroundColour),
                BorderColour = Col(readout.BorderColour),
                BorderThickness = readout.BorderThickness,
                CornerRadius = readout.CornerRadius,
            }, readout),

            _ => Unmapped(element),
        };
    }

    private LayoutElement? Unmapped(Format.LayoutElement element)
    {
        // The runtime type name is recorded once per element, so three unknown elements of one
        // type add the same name three times.
        _report.UnmappedElements.Add(element.GetType().Name);
        return null;
    }

    /// <summary>
    /// Bold is true only for "bold" or "semiBold", in any letter case. Any other weight leaves Bold
    /// false, while Weight is still passed through as written.
    /// </summary>
    private TextLabelElement MapText(Format.TextLabelElement e) => new()
    {
        Text = e.Text,
        FontSize = e.FontSize,
        Colour = Col(e.Colour) ?? Theme("CabinetTextBrush"),
        FontFamily = e.FontFamily,
        Bold = e.Weight is not null && (
            e.Weight.Equals("bold", StringComparison.OrdinalIgnoreCase) ||
            e.Weight.Equals("semiBold", StringComparison.OrdinalIgnoreCase)),
        Weight = e.Weight,
        Align = Align(e.Align),
        VerticalAlign = e.VerticalAlign,
        CharacterSpacing = e.CharacterSpacing,
        Wrap = e.Wrap,
        BackgroundColour = Col(e.BackgroundColour),
        BorderColour = Col(e.BorderColour),
        BorderThickness = e.BorderThickness,
        CornerRadius = e.CornerRadius,
    };

    /// <summary>
    /// A lamp legend's font size when the format leaves it unset.
    /// </summary>
    public const double PfmeLampLegendSize = 15.0;

    /// <summary>
    /// A fascia button's legend, the same treatment as
    /// <see cref="PfmeLampLegendSize"/>.
    /// </summary>
    public const double PfmeButtonLegendSize = 14.0;

    /// <summary>
    /// The only typeface a PfmE legend face names.
    /// </summary>
    public const string PfmeLegendFace = "Segoe UI";

    private LampElement MapLamp(Format.LampElement e)
    {
        // An empty Lines list counts as no pictures here, though Lines below still maps it to an
        // empty list rather than null.
        var pictures = e.Lines is { Count: > 0 };
        var hasArt = !string.IsNullOrEmpty(e.Image) || !string.IsNullOrEmpty(e.LitImage);

        // A lamp built around its label is a legend in its own right:
        // the graphic is letterbox space around the word, and "lamp"
        // rendered it as a white-lit blob glowing out past the glass
        // with no word on it. A legend made for art is left alone.
        var backlit = e.Backlit;
        // A case (theme off colour, border and panel fill) is drawn only for a lamp without
        // picture lines, and then only when it has no art or is backlit. An image that is not
        // backlit gets no case. An image that is backlit gets a case but no legend.
        var hasCase = !pictures && (!hasArt || backlit);
        // A legend needs the case, no art at all and a non-empty caption. Only a legend gets the
        // default font size, the fixed face and the theme text colours below.
        var legend = hasCase && !hasArt && !string.IsNullOrEmpty(e.Caption);

        // OnImage falls back to Image only for a lamp without picture lines. With lines, an unset
        // LitImage stays null and each line's own OnImage carries the lit art.
        return new LampElement
        {
            Lamp = LampBinding.Named(e.Lamp),
            Caption = e.Caption,
            OffImage = e.Image,
            OnImage = pictures ? e.LitImage : e.LitImage ?? e.Image,
            OnColour = Col(e.OnColour) ?? Theme("LampOnBrush"),
            OffColour = Col(e.OffColour) ?? (hasCase ? Theme("LampOffBrush") : null),
            BloomRadius = e.BloomRadius,
            GlowColour = Col(e.GlowColour),
            HaloOpacity = e.HaloOpacity,
            Shape = e.Shape,
            Filled = hasCase && e.Shape == LampShape.Panel,
            NoOutline = e.NoOutline,
            MixColours = e.MixColours is null ? null : new EquatableList<string>(e.MixColours.Select(Col).ToList()),
            Backlit = e.Backlit,
            FontSize = legend && e.FontSize == 0.0
                ? PfmeLampLegendSize
                : e.FontSize,
            FontFamily = legend ? PfmeLegendFace : null,
            OnTextColour = Col(e.OnTextColour) ?? (legend ? Theme("LampOnTextBrush") : null),
            OffTextColour = Col(e.OffTextColour) ?? (legend ? Theme("CabinetTextMutedBrush") : null),
            BorderColour = Col(e.BorderColour) ?? (hasCase ? Theme("CabinetBorderBrush") : null),

            BorderThickness = e.BorderThickness,
            CornerRadius = e.CornerRadius,
            Blend = e.Blend is null ? null : new EquatableList<LampBlend>(e.Blend.Select(b => new LampBlend
            {
                Lamp = LampBinding.Named(b.Lamp),
                LitColour = Col(b.LitColour),
            }).ToList()),
            Lines = e.Lines is null ? null : new EquatableList<LampPictureLine>(e.Lines.Select(l => new LampPictureLine
            {
                Lamp = LampBinding.Named(l.Lamp),
                OnImage = l.LitImage,
                Mask = l.Mask,
                Spot = l.Spot,
            }).ToList()),
            Cells = e.Cells is null ? null : new EquatableList<LampCell>(e.Cells.Select(c => new LampCell
            {
                X = c.X,
                Y = c.Y,
                Width = c.Width,
                Height = c.Height,
            }).ToList()),
            Chaser = e.Chaser is null ? null : new LampChaser
            {
                Step = e.Chaser.Step,
                Steps = e.Chaser.Steps,
                StepMilliseconds = e.Chaser.StepMilliseconds,
            },
        };
    }

    private ButtonElement MapButton(Format.ButtonElement e)
    {
        global::Sellaren.Core.Money.CoinDenomination? coin = null;
        int? coinPence = null;
        // When the format gives a value, exactly one of Coin and CoinPence ends up set. 50 maps to
        // FiftyP with CoinPence null, while 25 has no denomination, so CoinPence keeps 25. A null
        // value leaves both null.
        if (e.CoinPence is { } coinValue)
        {
            coin = CoinFor(coinValue);

            // An off-value pulse is the operator's core test for a
            // non-standard token; every one must reach the manifest.
            if (coin is null)
            {
                coinPence = coinValue;
            }
        }

        NoteDenomination? note = null;
        int? notePence = null;
        // Notes split the same way: 1000 becomes TenPound with NotePence null, while 1500 stays as
        // NotePence 1500.
        if (e.NotePence is { } noteValue)
        {
            note = NoteFor(noteValue);
            if (note is null)
            {
                notePence = noteValue;
            }
        }

        // A lamp-driven face without art reads as a raised switch face
        // when unlit and takes the lamp-on text colour when lit; a button
        // with art leaves its colours to the art.
        var hasLamp = !string.IsNullOrEmpty(e.Lamp);
        var hasArt = !string.IsNullOrEmpty(e.Image) || !string.IsNullOrEmpty(e.LitImage);
        // Only a lamp-bound button without art gets the raised dim colour and the lamp-on text
        // colour. LitColour defaults for every lamp-bound button, art or not.
        var faceLit = hasLamp && !hasArt;
        // Caption and SubCaption must both be non-empty and there must be no art. A button with a
        // single caption is not a face legend and keeps its own font size, even zero.
        var legendOnly = !hasArt && !string.IsNullOrEmpty(e.Caption)
            && !string.IsNullOrEmpty(e.SubCaption);

        // An empty Input string is stored as null, so both mean no input.
        return new ButtonElement
        {
            Input = string.IsNullOrEmpty(e.Input) ? null : e.Input,
            CoinChannel = e.CoinChannel,
            Coin = coin,
            CoinPence = coinPence,
            Note = note,
            NotePence = notePence,

            Caption = e.Caption,
            SubCaption = e.SubCaption,

            Lamp = e.Lamp is null ? null : LampBinding.Named(e.Lamp),

            // The bitmap is one state's art, not two: an already-lit
            // import names the art as both, and doubling it would light
            // the face under the one the operator drew.
            OffImage = e.Image,
            OnImage = e.LitImage ?? e.Image,
            LitColour = Col(e.LitColour) ?? (hasLamp ? Theme("LampOnBrush") : null),
            DimColour = Col(e.DimColour)
                ?? (faceLit ? Theme("CabinetSurfaceRaisedBrush") : null),
            BloomRadius = e.BloomRadius,
            GlowColour = Col(e.GlowColour),
            HaloOpacity = e.HaloOpacity,
            Key = e.Key is null ? null : new KeyChord(e.Key.Key, e.Key.Modifiers),

            // A legend's glyph is kept in proportion to its button, same
            // as PfmeLampLegendSize.
            FontSize = legendOnly && e.FontSize == 0.0
                ? PfmeButtonLegendSize
                : e.FontSize,

            FaceLegend = legendOnly,
            LitTextColour = Col(e.LitTextColour)
                ?? (faceLit ? Theme("LampOnTextBrush") : null),

            // Without these, SurfaceLegendBrush met CabinetText on
            // CabinetSurface and every unlit legend drew the same pale
            // ivory as whatever it sat on.
            TextColour = Col(e.TextColour) ?? (hasArt ? null : Theme("CabinetTextBrush")),
            BorderColour = Col(e.BorderColour) ?? (hasArt ? null : Theme("CabinetBorderBrush")),
            CornerRadius = e.CornerRadius,
        };
    }

    /// <summary>
    /// This is added once for every reel mapped, whether or not the source set visible rows, so the
    /// report holds one entry per reel.
    /// </summary>
    private ReelElement MapReel(Format.ReelWindowElement e)
    {
        // Sellaren's window always shows ROWS + 2, so the visible-row setting
        // is recorded as dropped rather than half-applied.
        _report.DroppedFields.Add("reelWindow.visibleRows");

        // The three named row lamps are built only when at least one is set. The array is then
        // always top, middle, bottom, with null in any unset slot so each position keeps its
        // meaning.
        LampBinding?[]? rowLamps = null;
        if (e.TopRowLamp is not null || e.MiddleRowLamp is not null || e.BottomRowLamp is not null)
        {
            rowLamps = new[]
            {
                Named(e.TopRowLamp),
                Named(e.MiddleRowLamp),
                Named(e.BottomRowLamp),
            };
        }

        // Any SymbolFit other than Uniform, UniformToFill and None maps to Stretch.
        ReelElement element = new()
        {
            ReelIndex = e.ReelIndex,
            SymbolsInView = e.SymbolsInViewOrDefault,
            SymbolOffset = e.SymbolOffset,
            SymbolFit = e.SymbolFit switch
            {
                ImageFit.Uniform => ReelSymbolFit.Fit,
                ImageFit.UniformToFill => ReelSymbolFit.Fill,
                ImageFit.None => ReelSymbolFit.Centre,
                _ => ReelSymbolFit.Stretch,
            },
            RowLamps = rowLamps,
            ShowPayline = e.ShowPayline,
            ShowDiagnostics = e.ShowDiagnostics,
            CornerRadius = e.CornerRadius,
            FrameColour = Col(e.FrameColour),
            WindowColour = Col(e.WindowColour),
            PaylineColour = Col(e.PaylineColour),
            Orientation = e.Orientation,
            Reversed = e.Reversed,
            Style = e.Style,
            DiscImage = e.DiscImage,
            DiscPointerDegrees = e.DiscPointerDegrees,
            DiscAnticlockwise = e.DiscAnticlockwise,
            BandImage = e.BandImage,
            Artwork = e.DrawsBand ? ReelArtwork.Band : ReelArtwork.Strip,
            BandStart = e.BandStart,
        };

        // The format's RowLamps list is applied through WithRowLamps only when present. When it is
        // null, the element returns as built, carrying only the three-slot array above.
        if (e.RowLamps is null)
        {
            return element;
        }

        // In a grid, a null or empty cell name becomes a null binding in its slot rather than
        // being removed, so the cell order is kept.
        return element.WithRowLamps(new EquatableList<ReelRowLamp>(e.RowLamps.Select(light => new ReelRowLamp
        {
            Position = light.Position,
            Lamp = LampBinding.Named(light.Lamp),
            LitColour = Col(light.LitColour),
            Blend = light.Blend is null ? null : new EquatableList<LampBlend>(light.Blend.Select(b => new LampBlend
            {
                Lamp = LampBinding.Named(b.Lamp),
                LitColour = Col(b.LitColour),
            }).ToList()),
            Grid = light.Grid is { } grid
                ? new ReelRowLampGrid
                {
                    Columns = grid.Columns,
                    Rows = grid.Rows,
                    OtherCells = grid.OtherCells is null
                        ? null
                        : new EquatableList<LampBinding>(grid.OtherCells.Select(cell =>
                            cell is { Length: > 0 } ? LampBinding.Named(cell) : null).ToList()),
                }
                : null,
        }).ToList()));
    }

    /// <summary>
    /// The placement every element shares: a converted photo authored its
    /// geometry against the uncropped source, and carries the anchors that
    /// let the importer re-place it against the image as shipped.
    /// </summary>
    private static LayoutElement Common(LayoutElement mapped, Format.LayoutElement source)
    {
        // Board survives as recorded; clamping it to the board COUNT here
        // was the same silent relocation the Background guard closed for
        // the same element type, one branch further along.
        var result = mapped with
        {
            Id = source.Id,
            Name = source.Name,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            BoardIndex = source.Board,
            HideInViewMode = source.HideInViewMode,
            Locked = source.Locked,
        };

        // PhotoAnchor and ExtensionData are set on the copy made by with, never on mapped. The
        // anchor is rebuilt as a new instance, and a null anchor stays null. An empty extension
        // dictionary is stored as null, and a non-empty one is copied, so later edits to the
        // source dictionary do not reach the result.
        result.PhotoAnchor = source.PhotoAnchor is { } anchor
            ? new PhotoAnchor
            {
                X = anchor.X,
                Y = anchor.Y,
                Width = anchor.Width,
                Height = anchor.Height,
            }
            : null;

        // A member the writer has no place for is not discarded: it
        // travels beside the element as data rather than being rewritten.
        result.ExtensionData = source.ExtensionData is { Count: > 0 } extension
            ? new Dictionary<string, System.Text.Json.JsonElement>(extension)
            : null;

        return result;
    }

    /// <summary>
    /// Normalise one colour, recording a drop in the report rather than
    /// passing raw text through.
    /// </summary>
    private string? Col(string? value) => PfmeColours.Normalise(value, _report);

    /// <summary>
    /// This is only used after Col(...) ??, so the theme brush applies both when the format gives
    /// no colour and when Normalise yields null for the one it gives.
    /// </summary>
    private static string Theme(string brush) => PfmeColours.Brushes[brush];

    /// <summary>
    /// Only null becomes a null binding, and an empty name is still passed to LampBinding.Named.
    /// </summary>
    private static LampBinding? Named(string? name) =>
        name is null ? null : LampBinding.Named(name);

    /// <summary>
    /// Left, and any value without an arm, map to Left.
    /// </summary>
    private static TextAlign Align(Format.TextAlign align) => align switch
    {
        Format.TextAlign.Centre => TextAlign.Center,
        Format.TextAlign.Right => TextAlign.Right,
        _ => TextAlign.Left,
    };

    /// <summary>
    /// Keys are whole pence, so 100 is OnePound and 200 is TwoPound. Any other value yields null,
    /// and the caller keeps the raw pence.
    /// </summary>
    private static global::Sellaren.Core.Money.CoinDenomination? CoinFor(int pence) => pence switch
    {
        5 => global::Sellaren.Core.Money.CoinDenomination.FivePence,
        10 => global::Sellaren.Core.Money.CoinDenomination.TenPence,
        20 => global::Sellaren.Core.Money.CoinDenomination.TwentyPence,
        50 => global::Sellaren.Core.Money.CoinDenomination.FiftyPence,
        100 => global::Sellaren.Core.Money.CoinDenomination.Pound,
        200 => global::Sellaren.Core.Money.CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>
    /// Notes follow the same rule, with only 500, 1000 and 2000 pence recognised.
    /// </summary>
    private static global::Sellaren.Core.Money.NoteDenomination? NoteFor(int pence) => pence switch
    {
        500 => global::Sellaren.Core.Money.NoteDenomination.Five,
        1000 => global::Sellaren.Core.Money.NoteDenomination.Ten,
        2000 => global::Sellaren.Core.Money.NoteDenomination.Twenty,
        _ => null,
    };
}
