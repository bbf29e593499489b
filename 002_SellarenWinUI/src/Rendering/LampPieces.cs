/*
 * Builds the WinUI element trees that draw cabinet lamps: picture cells, shape-drawn panels,
 * coloured figures, boxes and discs, picture bulbs, per-line sprites and backlit legends. Each
 * Build method returns a finished element and appends one updater closure to the caller's list.
 * When the caller runs that closure with a CabinetFrame snapshot, it reads the lamp's level,
 * returns early when nothing has changed, and otherwise repaints fills, borders, captions, opacity
 * and glow. Glow wrapping through CabinetEffects happens only when the bloom radius is positive
 * and lamp bloom is enabled. Pictures baked in the background arrive through WhenBaked.
 * BlendReader mixes several channels into the colour of the shared lit brush.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Windows.Foundation;
using Windows.UI;
using LampBlendMixer = Sellaren.Cabinet.LampBlendMixer;

namespace Sellaren.WinUI.Rendering
{
    /// <summary>
    /// The pieces a lamp is drawn out of, gathered in one place: pictures cut into cells,
    /// geometry-drawn panels, bulbs and figures, line sprites and backlit legends.
    /// </summary>
    internal static class LampPieces
    {
        /// <summary>The opacity of a backlit lamp's legend while it is off.</summary>
        public const double DarkLegendOpacity = 0.35;

        /// <summary>
        /// Captured when the class is first initialised; the chaser clock counts from this
        /// timestamp.
        /// </summary>
        private static readonly long Start = Stopwatch.GetTimestamp();

        /// <summary>The lamp chaser's clock: milliseconds since this process first read it.</summary>
        public static double ChaserMilliseconds {
            // Converts the tick difference to milliseconds. With a Frequency of 10,000,000 and
            // 25,000,000 elapsed ticks this gives 2500 ms.
            get { return (Stopwatch.GetTimestamp() - Start) * 1000.0 / Stopwatch.Frequency; }
        }

        /// <summary>
        /// A drawn lamp's outline thickness: none without an outline or with an acrylic profile,
        /// else the border thickness, 1 where that is unset.
        /// </summary>
        public static double Outline(LampElement element) {
            // For example, a lamp with an outline and BorderThickness 0 gets 1, and NoOutline gets
            // 0 whatever its thickness.
            return element.NoOutline || element.Shape == LampShape.AcrylicProfile
                ? 0
                : element.BorderThickness == 0 ? 1 : element.BorderThickness;
        }

        /// <summary>
        /// The light round a lamp spreads past its own shape: the lamp's own radius, else 14 --
        /// except for an acrylic profile, which spreads nothing.
        /// </summary>
        public static double BloomRadius(LampElement element) {
            // Only a null radius falls back. An explicit 0 stays 0, so that lamp spreads no light
            // even when it is not an acrylic profile.
            return element.BloomRadius ?? (element.Shape != LampShape.AcrylicProfile ? 14 : 0);
        }

        /// <summary>
        /// What a lamp reads right now: its own level, or -- through its chaser -- off or fully lit.
        /// </summary>
        public static int Level(LampElement element, CabinetFrame snapshot) {
            LampChaser chaser = element.Chaser;
            // A chaser replaces the snapshot entirely and yields only 2 or 0, so a chased lamp
            // never shows the dim level 1.
            return chaser is null
                ? snapshot.LampLevel(element.Lamp)
                : chaser.IsLitAt(ChaserMilliseconds) ? 2 : 0;
        }

        /// <summary>
        /// A picture cut into the lamp's cells: each cell is a clipped window onto the whole
        /// picture. The returned action swaps the picture in every cell.
        /// </summary>
        public static (FrameworkElement Pieces, Action<ImageSource> Set) ImagePieces(LampElement element, ImageSource initial) {
            Grid pieces = new() { IsHitTestVisible = false };
            List<Image> images = [];
            // Null Cells gives an empty grid, and the returned Set action then has no images to
            // update.
            foreach (LampCell cell in element.Cells ?? []) {
                if (cell.IsEmpty) {
                    continue;
                }
                // Cell coordinates are fractions of the element. A cell with X 0.25 on a 200 px
                // wide lamp sits 50 px from the left.
                double width = cell.Width * element.Width;
                double height = cell.Height * element.Height;
                // The mask sits at the cell's offset and is clipped to the cell's own size, so
                // only that window of the picture shows.
                Grid mask = new() {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = width,
                    Height = height,
                    Margin = new Thickness(cell.X * element.Width, cell.Y * element.Height, 0, 0),
                    Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) }
                };
                // The image is the full lamp size, shifted back by the cell offset. With a cell at
                // 50 px the margin is -50, so picture pixel 50 lands on the mask's left edge,
                // which itself sits at 50 px.
                Image image = new() {
                    Source = initial,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = element.Width,
                    Height = element.Height,
                    Margin = new Thickness(-cell.X * element.Width, -cell.Y * element.Height, 0, 0)
                };
                mask.Children.Add(image);
                images.Add(image);
                pieces.Children.Add(mask);
            }
            // The closure keeps the images list, so one call swaps the picture in every cell
            // together.
            return (pieces, source => { foreach (Image image in images) { image.Source = source; } });
        }

        /// <summary>
        /// The cell-lamp panel, drawn as shapes: one piece per cell, each switching between its
        /// lit and dim fill and border, under an optional centred caption.
        /// </summary>
        public static FrameworkElement BuildPanel(
            LampElement element,
            SolidColorBrush onBrush,
            Brush offBrush,
            Brush borderDim,
            Brush borderLit,
            CabinetEffects effects,
            double bloomRadius,
            Color glowColour,
            double dimOpacity,
            List<Action<CabinetFrame>> updaters) {
            Grid host = new();
            // One paint action per non-empty cell; the updater runs them all with the same lit
            // flag.
            List<Action<bool>> pieces = [];
            // When a reader exists, each read recolours onBrush. Every lit piece shares that brush
            // object, so all of them show the mixed colour.
            LampPieces.BlendReader? blend = LampPieces.BlendReader.For(element, onBrush.Color);
            double outline = Outline(element);
            foreach (LampCell cell in element.Cells ?? []) {
                if (cell.IsEmpty) {
                    continue;
                }
                FrameworkElement piece;
                // A bulb panel draws each cell as a disc; every other shape draws a bordered box
                // with the element's corner radius.
                if (element.Shape == LampShape.Bulb) {
                    Ellipse disc = new() { Fill = offBrush, Stroke = borderDim, StrokeThickness = outline };
                    pieces.Add(lit => { disc.Fill = lit ? onBrush : offBrush; disc.Stroke = lit ? borderLit : borderDim; });
                    piece = disc;
                } else {
                    Border box = new() {
                        Background = offBrush,
                        BorderBrush = borderDim,
                        BorderThickness = new Thickness(outline),
                        CornerRadius = new CornerRadius(element.CornerRadius)
                    };
                    pieces.Add(lit => { box.Background = lit ? onBrush : offBrush; box.BorderBrush = lit ? borderLit : borderDim; });
                    piece = box;
                }
                // Cells are placed exactly as in ImagePieces: fractional position and size scaled
                // by the element's size.
                piece.HorizontalAlignment = HorizontalAlignment.Left;
                piece.VerticalAlignment = VerticalAlignment.Top;
                piece.Width = cell.Width * element.Width;
                piece.Height = cell.Height * element.Height;
                piece.Margin = new Thickness(cell.X * element.Width, cell.Y * element.Height, 0, 0);
                host.Children.Add(piece);
            }
            TextBlock? caption = null;
            string? text = element.Caption;
            // A null or empty caption adds no text block, and the updater then skips the caption
            // step.
            if (text is { Length: > 0 }) {
                caption = new TextBlock {
                    Text = text,
                    FontSize = element.FontSize == 0 ? 12 : element.FontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = HexColor.Brush(element.OffTextColour, Color.FromArgb(255, 0x90, 0x90, 0x90)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false
                };
                if (element.FontFamily is { Length: > 0 } fontFamily) {
                    caption.FontFamily = LayoutFont.Family(fontFamily, weighty: true);
                }
                host.Children.Add(caption);
            }
            FrameworkElement panel = host;
            CabinetEffects.GlowHandle? glow = null;
            // When glowing, the wrapper is returned. Opacity is still set on host, so the glow
            // wrapper itself is never dimmed.
            if (bloomRadius > 0 && effects.IsLampBloomEnabled) {
                panel = CabinetEffects.WrapWithGlow(host, out Border lampGlow);
                glow = effects.AttachLampGlow(panel, lampGlow, host, glowColour, bloomRadius, element.HaloOpacity ?? 0.85);
            }
            Brush litText = HexColor.Brush(element.OnTextColour, Color.FromArgb(255, 255, 255, 255));
            // Taken after the caption is built, so the dim caption colour is whatever its initial
            // foreground was.
            Brush dimText = caption?.Foreground ?? offBrush;
            // Starts at -1 so that the first snapshot normally differs and paints the initial
            // state.
            int last = -1;
            updaters.Add(snapshot => {
                int level = Read(element, snapshot, blend, onBrush);
                // An unchanged level with no colour change from the blend leaves every piece
                // untouched. A colour change alone still repaints.
                if (last == level && blend?.Changed != true) {
                    return;
                }
                last = level;
                // Level 1 counts as lit but dimmed. Level 1 with a dimOpacity of 0.5 shows the lit
                // fills at half opacity, while level 2 shows them at full opacity.
                bool lit = level >= 1;
                foreach (Action<bool> paint in pieces) {
                    paint(lit);
                }
                if (caption is not null) {
                    caption.Foreground = lit ? litText : dimText;
                }
                host.Opacity = level == 1 ? dimOpacity : 1;
                glow?.SetLit(lit);
            });
            return panel;
        }

        /// <summary>
        /// What a lamp reads right now: its plain level, or -- owning a blend -- the blended level.
        /// </summary>
        public static int Read(LampElement element, CabinetFrame snapshot, BlendReader? blend, SolidColorBrush litBrush)
            => blend is null ? Level(element, snapshot) : blend.Read(snapshot, litBrush);

        /// <summary>
        /// A geometry-drawn colour lamp -- a figure outline, a box (filled, captioned or an
        /// acrylic profile) or an ellipse -- with its caption centred on it.
        /// <paramref name="assets"/> resolves an overlay picture tinted over the lit colour
        /// (<see cref="OverlaySprites"/>).
        /// </summary>
        public static FrameworkElement BuildColour(
            LampElement element,
            SolidColorBrush onBrush,
            Brush offBrush,
            Brush borderDim,
            Brush borderLit,
            CabinetEffects effects,
            double bloomRadius,
            Color glowColour,
            double dimOpacity,
            List<Action<CabinetFrame>> updaters,
            IReadOnlyDictionary<string, byte[]>? assets = null) {
            LampPieces.BlendReader? blend = LampPieces.BlendReader.For(element, onBrush.Color);
            bool bulb = element.Shape == LampShape.Bulb;
            bool figure = LampShapeOutline.IsFigure(element.Shape);
            bool profile = element.Shape == LampShape.AcrylicProfile;
            // An acrylic profile is always a box. Any other shape is boxed only if it is neither
            // bulb nor figure and is filled or captioned; the rest become plain ellipses.
            bool boxed = profile || (!bulb && !figure && (element.Filled || !string.IsNullOrEmpty(element.Caption)));
            // A set border colour overrides both the dim and lit border brushes in every paint
            // below.
            Brush? fixedBorder = element.BorderColour is { Length: > 0 }
                ? HexColor.Brush(element.BorderColour, Color.FromArgb(255, 0x80, 0x80, 0x80))
                : null;
            double outline = Outline(element);
            // Extra alternatives are used only without a blend; a blended lamp ignores ExtraLamps.
            IReadOnlyList<LampLight> extras = blend is null ? element.ExtraLamps ?? [] : [];
            // Each alternative's lit brush comes from its own OnColour and falls back to onBrush's
            // colour at build time.
            Brush[] extraBrushes = extras.Select(x => HexColor.Brush(x.OnColour, onBrush.Color)).ToArray();
            double baseSize = element.FontSize == 0 ? 12 : element.FontSize;
            byte[] overlayBytes = [];
            // A tint is built only without a blend, with assets given, and when TryOverlay finds
            // an overlay; TryOverlay also fills overlayBytes.
            bool tinted = blend is null && assets is not null
                                        && OverlaySprites.TryOverlay(element, assets, out overlayBytes);
            Image? tint = null;
            // Baked tints keyed by alternative index, with -1 for the primary colour. Entries fill
            // in as bakes complete.
            Dictionary<int, ImageSource> tints = [];
            // int.MinValue means no tint is wanted; otherwise it holds the alternative that
            // TintLight last asked for.
            int tintShown = int.MinValue;
            FrameworkElement body;
            FrameworkElement glowTarget;
            Action<bool, int> paint;

            if (figure) {
                // A figure is one outline drawn under its caption.
                Brush litText = HexColor.Brush(element.OnTextColour, Color.FromArgb(255, 0, 0, 0));
                Brush dimText = HexColor.Brush(element.OffTextColour, Color.FromArgb(255, 0, 0, 0));
                Shape shape = FigureOutline(element);
                shape.Fill = offBrush;
                shape.Stroke = fixedBorder ?? borderDim;
                shape.StrokeThickness = outline;
                TextBlock text = new() { Text = element.Caption ?? string.Empty, FontFamily = LayoutFont.Family(element.FontFamily is { Length: > 0 } fontFamily ? fontFamily : "Segoe UI", weighty: false), FontSize = baseSize, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.WrapWholeWords, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = dimText, IsHitTestVisible = false };
                // A figure's caption may use the whole element, since the outline leaves no
                // separate border inset.
                CaptionFitting.Fit(text, baseSize, element.Width, element.Height);
                Grid figureBody = new() { Width = element.Width, Height = element.Height };
                figureBody.Children.Add(shape);
                // The tint is masked to the figure's outline.
                LampShape figureShape = element.Shape;
                // Copied into locals so the mask predicate keeps this shape and size.
                double figureW = element.Width, figureH = element.Height;
                tint = Tint(figureW, figureH, $"figure:{figureShape}:{figureW}x{figureH}",
                            (fx, fy) => LampShapeOutline.Contains(figureShape, figureW, figureH, fx * figureW, fy * figureH));
                if (tint is not null) { figureBody.Children.Add(tint); }
                figureBody.Children.Add(text);
                body = figureBody;
                glowTarget = shape;
                paint = (lit, light) => {
                    shape.Fill = lit ? LitFill(light) : offBrush;
                    shape.Stroke = fixedBorder ?? (lit ? borderLit : borderDim);
                    text.Foreground = lit ? litText : dimText;
                    // When lit, the caption and its fitted size switch to the lit alternative's.
                    // When dark, -1 restores the element's own caption and base size.
                    text.Text = CaptionFor(lit ? light : -1);
                    CaptionFitting.Fit(text, BaseSizeFor(lit ? light : -1), element.Width, element.Height);
                    TintLight(lit, light);
                };
            } else if (boxed) {
                // A box: rounded rect or plain square, filled or hollow.
                bool filled = element.Filled | profile;
                // Without an explicit colour, lit text is black on a filled box; on a hollow box
                // it uses onBrush, so the text itself carries the lamp colour.
                Brush litText = element.OnTextColour is { Length: > 0 }
                    ? HexColor.Brush(element.OnTextColour, Color.FromArgb(255, 255, 255, 255))
                    : filled ? new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) : onBrush;
                Brush dimText = element.OffTextColour is { Length: > 0 }
                    ? HexColor.Brush(element.OffTextColour, Color.FromArgb(255, 0x90, 0x90, 0x90))
                    : filled ? new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) : offBrush;
                Brush hollow = new SolidColorBrush(Color.FromArgb(0x99, 0x1a, 0x12, 0x08));
                TextBlock text = new() {
                    Text = element.Caption ?? string.Empty,
                    FontFamily = LayoutFont.Family(element.FontFamily is { Length: > 0 } ff2 ? ff2 : "Consolas", weighty: true),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = baseSize,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.WrapWholeWords,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = dimText
                };
                // The caption room shrinks by the outline, plus 2 px of padding on a hollow box.
                // An outline of 1 on a hollow box gives 2 × (1 + 2) = 6, leaving 94 of 100 px.
                double inset = 2 * (outline + (filled ? 0 : 2));
                double roomWidth = element.Width - inset;
                double roomHeight = element.Height - inset;
                CaptionFitting.Fit(text, baseSize, roomWidth, roomHeight);
                // A positive corner radius is kept, and a profile keeps even a zero radius; any
                // other box defaults to 4.
                double radius = element.CornerRadius > 0 || profile ? element.CornerRadius : 4;
                UIElement content = text;
                if (filled) {
                    // The tint follows the inner edge of the border, so its corner radius shrinks
                    // by the outline width and never goes below 0.
                    double insetRadius = System.Math.Max(0, radius - outline);
                    double interiorW = roomWidth, interiorH = roomHeight;
                    // Only filled boxes get a tint, and it covers just the interior inside the
                    // border.
                    tint = Tint(interiorW, interiorH, $"box:{interiorW}x{interiorH}:{insetRadius}",
                                (fx, fy) => InsideRoundedBox(fx * interiorW, fy * interiorH, interiorW, interiorH, insetRadius));
                    if (tint is not null) {
                        Grid layered = new();
                        layered.Children.Add(tint);
                        layered.Children.Add(text);
                        content = layered;
                    }
                }
                Border box = new() {
                    CornerRadius = new CornerRadius(radius),
                    BorderThickness = new Thickness(outline),
                    BorderBrush = fixedBorder ?? borderDim,
                    Background = filled ? offBrush : hollow,
                    Padding = new Thickness(filled ? 0 : 2),
                    Child = content
                };
                body = box;
                // A hollow box glows around its text, since the text is what lights up.
                glowTarget = filled ? box : text;
                paint = (lit, light) => {
                    text.Foreground = lit ? litText : dimText;
                    box.BorderBrush = fixedBorder ?? (lit ? borderLit : borderDim);
                    if (filled) {
                        box.Background = lit ? LitFill(light) : offBrush;
                    }
                    // Without alternatives the caption never changes, so it is neither replaced
                    // nor refitted.
                    if (extras.Count > 0) {
                        text.Text = CaptionFor(lit ? light : -1);
                        CaptionFitting.Fit(text, BaseSizeFor(lit ? light : -1), roomWidth, roomHeight);
                    }
                    TintLight(lit, light);
                };
            } else {
                // An ellipse; only a bulb carries a border.
                Ellipse disc = new() { Fill = offBrush };
                if (bulb) {
                    disc.Stroke = fixedBorder ?? borderDim;
                    disc.StrokeThickness = outline;
                }
                body = disc;
                double bodyWidth = element.Width, bodyHeight = element.Height;
                // This is a circle of radius 0.5 in unit coordinates, which is the ellipse in
                // pixels. (0.5, 0) gives 0.25 and is inside; the corner (0, 0) gives 0.5 and is
                // outside.
                tint = Tint(bodyWidth, bodyHeight, $"disc:{bodyWidth}x{bodyHeight}",
                            (fx, fy) => (fx - 0.5) * (fx - 0.5) + (fy - 0.5) * (fy - 0.5) <= 0.25);
                if (tint is not null) {
                    // Layers the tint over the disc at the lamp's size.
                    Grid hex = new() { Width = bodyWidth, Height = bodyHeight };
                    hex.Children.Add(disc);
                    hex.Children.Add(tint);
                    body = hex;
                }
                glowTarget = disc;
                paint = (lit, light) => {
                    disc.Fill = lit ? LitFill(light) : offBrush;
                    if (bulb) {
                        disc.Stroke = fixedBorder ?? (lit ? borderLit : borderDim);
                    }
                    TintLight(lit, light);
                };
            }

            void TintLight(bool lit, int light) {
                if (tint is null) {
                    return;
                }
                // The wanted alternative is recorded even when its tint has not arrived, so a
                // later bake can show itself.
                tintShown = lit ? light : int.MinValue;
                // If the wanted tint is not baked yet, the image is cleared and collapsed rather
                // than left showing a stale alternative.
                ImageSource? image = lit && tints.TryGetValue(light, out ImageSource? shaded) ? shaded : null;
                tint.Source = image;
                tint.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
            }
            // Every alternative is shaded at once; each one's tint is shown only while that
            // alternative is the one lit.
            Image? Tint(double width, double height, string shapeKey, Func<double, double, bool> inside) {
                // Returns no image when tinting is off or the area is empty. TintLight then
                // returns immediately on every paint.
                if (!tinted || width <= 0 || height <= 0) {
                    return null;
                }
                Image image = new() {
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false,
                    Width = width,
                    Height = height,
                    Visibility = Visibility.Collapsed
                };
                // Index 0 is the primary lit colour and the rest follow the extra alternatives in
                // order.
                Color[] alternatives = [onBrush.Color, .. extraBrushes.Select(Lit)];
                for (int light = 0; light < alternatives.Length; light++) {
                    // Shifts indices so the primary is stored under -1, as LitFill and CaptionFor
                    // expect. With two extras the keys are -1, 0 and 1.
                    int which = light - 1;
                    Task<WriteableBitmap?> loaded = OverlaySprites.FillAsync(
                        alternatives[light], width, height, shapeKey, inside, overlayBytes, element.Overlay);
                    // Each bake stores its tint when it completes. If that alternative is the one
                    // currently lit, it is shown at once instead of waiting for the next level
                    // change.
                    LampPieces.WhenBaked(loaded, baked => {
                        tints[which] = baked;
                        if (tintShown == which) {
                            TintLight(lit: true, which);
                        }
                    });
                }
                return image;
            }
            // Falls back to the primary colour for any alternative brush that is not a solid
            // colour.
            Color Lit(Brush brush) => brush is SolidColorBrush solid ? solid.Color : onBrush.Color;
            // An alternative without its own caption uses the element's caption, and then an empty
            // string.
            string CaptionFor(int light) => (light >= 0 ? extras[light].Caption : null) ?? element.Caption ?? string.Empty;
            // An alternative's font size is used only when positive; otherwise the element's base
            // size applies.
            double BaseSizeFor(int light) => light >= 0 && extras[light].FontSize > 0 ? extras[light].FontSize : baseSize;
            Brush LitFill(int light) => light >= 0 ? extraBrushes[light] : onBrush;

            FrameworkElement wrapped = body;
            CabinetEffects.GlowHandle? glow = null;
            if (bloomRadius > 0 && effects.IsLampBloomEnabled) {
                wrapped = CabinetEffects.WrapWithGlow(body, out Border lampGlow);
                glow = effects.AttachLampGlow(wrapped, lampGlow, glowTarget, glowColour, bloomRadius, element.HaloOpacity ?? 0.85);
            }
            int last = -1;
            updaters.Add(snapshot => {
                int level;
                int light;
                // Alternatives are read only for unblended lamps that have some. Otherwise light
                // stays -1, meaning the primary colour.
                if (blend is null && extras.Count > 0) {
                    (level, light) = ReadLights(element, snapshot);
                } else {
                    level = Read(element, snapshot, blend, onBrush);
                    light = -1;
                }
                // Packs level and alternative into one number. Level 2 with the primary gives 32,
                // with alternative 0 gives 33, and level 0 gives 0. Keys stay distinct while light
                // lies between -1 and 14.
                int key = level * 16 + light + 1;
                if (last == key && blend?.Changed != true) {
                    return;
                }
                last = key;
                bool lit = level >= 1;
                paint(lit, light);
                // Dimming applies to the body, not to the glow wrapper around it.
                body.Opacity = level == 1 ? dimOpacity : 1;
                glow?.SetLit(lit);
            });
            return wrapped;
        }

        /// <summary>
        /// Which alternative a multi-state lamp presents right now: while the lamp's own level is
        /// off and it has no chaser, the first listed alternative that is lit wins, with its index;
        /// otherwise the lamp's own level with no alternative.
        /// </summary>
        public static (int Level, int Light) ReadLights(LampElement element, CabinetFrame snapshot) {
            IReadOnlyList<LampLight>? extras = element.ExtraLamps;
            // Despite its name, this holds the lamp's own level, which comes through its chaser
            // when it has one.
            int chaser = Level(element, snapshot);
            // Alternatives are consulted only while the lamp itself is below 1, has no chaser, and
            // lists at least one alternative.
            if (chaser < 1 && element.Chaser is null && extras is { Count: > 0 }) {
                for (int i = 0; i < extras.Count; i++) {
                    int level = snapshot.LampLevel(extras[i].Lamp);
                    if (level >= 1) {
                        // The first lit alternative in list order wins. With alternatives at
                        // levels 0, 2 and 1, the result is (2, 1).
                        return (level, i);
                    }
                }
                // Nothing lit among the alternatives reads as off with no alternative.
                return (0, -1);
            }
            // Covers a lit own level, a chaser, or no alternatives: the own level with the primary
            // colour.
            return (chaser, -1);
        }

        /// <summary>The outline shape of a figure lamp: an ellipse for a round figure, else a polygon.</summary>
        private static Shape FigureOutline(LampElement element) {
            if (LampShapeOutline.IsRound(element.Shape)) {
                // A round figure takes its placement and size from LampShapeOutline; negative
                // sizes are clamped to 0.
                var (left, top, w, h) = LampShapeOutline.Ellipse(element.Shape, element.Width, element.Height);
                return new Ellipse { Width = Math.Max(0, w), Height = Math.Max(0, h), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(left, top, 0, 0) };
            }
            Polygon polygon = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // Polygon points are in the element's pixel coordinates, relative to its top-left
            // corner.
            foreach ((double x, double y) in LampShapeOutline.Polygon(element.Shape, element.Width, element.Height)) {
                polygon.Points.Add(new Point(x, y));
            }
            return polygon;
        }

        /// <summary>
        /// A drawn bulb from its picture pair, clipped round; a baked lit picture replaces the
        /// lit one once it arrives.
        /// </summary>
        public static FrameworkElement BuildBulbImage(
            LampElement element,
            ImageSource? onImage,
            ImageSource? offImage,
            CabinetEffects effects,
            double bloomRadius,
            Color glowColour,
            double dimOpacity,
            List<Action<CabinetFrame>> updaters,
            IReadOnlyDictionary<string, byte[]>? assets = null,
            Task<WriteableBitmap?>? litBake = null) {
            Image disc = new() {
                Source = offImage,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
                Width = element.Width,
                Height = element.Height
            };
            // Clips the bulb picture round to the element's size.
            RoundClip.Apply(disc, element.Width, element.Height);
            FrameworkElement body = disc;
            CabinetEffects.GlowHandle? glow = null;
            if (bloomRadius > 0 && effects.IsLampBloomEnabled) {
                body = CabinetEffects.WrapWithGlow(disc, out Border lampGlow);
                glow = effects.AttachLampGlow(body, lampGlow, disc, glowColour, bloomRadius, element.HaloOpacity ?? 0.85);
                // The halo is cut from the picture only when assets are supplied.
                if (assets is not null) {
                    CabinetEffects.CutHaloFromPicture(
                        glow, element, assets, bloomRadius,
                        element.GlowColour is { Length: > 0 } ? glowColour : null);
                }
            }
            int last = -1;
            // Starts as the given lit picture and is replaced by the baked one when that
            // completes.
            ImageSource? litSource = onImage;
            WhenBaked(litBake, baked => {
                litSource = baked;
                // A bulb that is already lit swaps to the baked picture at once; a dark one uses
                // it at its next lit update.
                if (last >= 1) {
                    disc.Source = baked;
                }
            });
            updaters.Add(snapshot => {
                // Bulb pictures follow the plain level or chaser; no blend reader is involved.
                int level = Level(element, snapshot);
                if (last == level) {
                    return;
                }
                last = level;
                bool lit = level >= 1;
                disc.Source = lit ? litSource : offImage;
                disc.Opacity = level == 1 ? dimOpacity : 1;
                glow?.SetLit(lit);
            });
            return body;
        }

        /// <summary>
        /// Is <c>(x, y)</c> inside a rounded corner box of the given width, height and corner
        /// radius? The tint's mask test: the full rectangle less what the corner arcs leave out.
        /// </summary>
        internal static bool InsideRoundedBox(double x, double y, double width, double height, double radius) {
            // Any point outside the rectangle is rejected before the corners are considered.
            if (x < 0 || y < 0 || x > width || y > height) {
                return false;
            }
            // Clamps the radius to half the shorter side. A 10 × 4 box with radius 5 uses r = 2.
            double r = Math.Min(radius, Math.Min(width, height) / 2);
            if (r <= 0) {
                return true;
            }
            // Measures the distance from the inner rectangle shrunk by r on each side. Along
            // straight edges dx or dy is 0. With a 10 × 10 box and r = 2, point (0, 0) gives 8 > 4
            // and is outside; (5, 0) gives 4 ≤ 4 and is inside.
            double dx = x - Math.Clamp(x, r, width - r);
            double dy = y - Math.Clamp(y, r, height - r);
            return dx * dx + dy * dy <= r * r;
        }

        /// <summary>
        /// Hands a bake's picture to the element waiting for it, once it arrives -- else nothing.
        /// </summary>
        internal static void WhenBaked(Task<WriteableBitmap?>? bake, Action<ImageSource> apply) {
            // A null bake does nothing. Otherwise the waiting task is discarded, and apply runs
            // later when the picture arrives.
            _ = bake is null ? null : ApplyWhenBakedAsync(bake, apply);
        }

        /// <summary>
        /// Waits for a bake and applies its picture when one comes out at all.
        /// </summary>
        private static async Task ApplyWhenBakedAsync(Task<WriteableBitmap?> bake, Action<ImageSource> apply) {
            // A bake that yields null never calls apply, so the caller's current picture stays.
            if (await bake is { } picture) {
                apply(picture);
            }
        }

        /// <summary>
        /// Builds one sprite per picture line of the lamp, each fading with its own lamp's filament
        /// brightness over an optional off picture. Returns null when no line has a usable picture.
        /// </summary>
        public static FrameworkElement? BuildLines(
            LampElement element,
            ImageSource? offImage,
            IReadOnlyDictionary<string, byte[]> assets,
            CabinetEffects effects,
            double bloomRadius,
            Color glowColour,
            List<Action<CabinetFrame>> updaters,
            LinePreview preview) {
            // Cell mode needs at least one cell and a positive width and height.
            bool cells = element.Cells is not null && element.Cells.Count > 0 && element.Width > 0 && element.Height > 0;
            // A bulb without cells gets round clipping on its off picture and its line sprites.
            bool round = element.Shape == LampShape.Bulb && !cells;
            IReadOnlyList<LampCell>? figure = cells ? element.Cells : null;
            List<(LampBinding Lamp, Image Sprite, LampFilament Filament, int Index)> bulbs = [];
            string id = element.Id;
            // Clears this lamp id's earlier preview registrations before its lines are registered
            // again below.
            preview.ForgetLamp(id);
            IReadOnlyList<LampPictureLine> lines = element.Lines ?? [];
            for (int index = 0; index < lines.Count; index++) {
                LampPictureLine line = lines[index];
                // A line's own on picture wins, then the element's. A name that is empty or
                // missing from assets skips the line.
                string onName = line.OnImage is { Length: > 0 } lineOn ? lineOn : element.OnImage ?? string.Empty;
                if (onName.Length == 0 || !assets.TryGetValue(onName, out byte[]? onBytes)) {
                    continue;
                }
                byte[]? maskBytes = null;
                // A named mask that is missing from assets skips the line. A line with no mask
                // name goes on with a null mask.
                if (line.Mask is { Length: > 0 } maskName && !assets.TryGetValue(maskName, out maskBytes)) {
                    continue;
                }
                Image sprite = new() {
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false,
                    Opacity = preview.IsLinePreviewed(id, index) ? 1 : 0
                };
                if (element.Width > 0 && element.Height > 0) {
                    sprite.Width = element.Width;
                    sprite.Height = element.Height;
                }
                LampFilament filament = new();
                preview.Register(id, index, new LineSpriteSource(sprite, filament, onBytes, maskBytes, figure, round));
                // The sprite's picture is built in the background and assigned when it is ready.
                _ = FillLineSpriteAsync(sprite, onBytes, maskBytes, line.Spot, figure, round);
                bulbs.Add((line.Lamp, sprite, filament, index));
            }
            // With no usable line there is nothing to draw, and no updater is registered.
            if (bulbs.Count == 0) {
                return null;
            }
            Grid layers = new() { IsHitTestVisible = false };
            // The off picture is the ground layer: cut into cells, or one image that is
            // round-clipped for a cell-less bulb.
            if (offImage is not null) {
                if (cells) {
                    layers.Children.Add(ImagePieces(element, offImage).Pieces);
                } else {
                    Image ground = new() { Source = offImage, Stretch = Stretch.Fill, IsHitTestVisible = false };
                    if (round) {
                        ground.Width = element.Width;
                        ground.Height = element.Height;
                        RoundClip.Apply(ground, element.Width, element.Height);
                    }
                    layers.Children.Add(ground);
                }
            }
            // Sprites stack above the ground in line order, so later lines draw on top.
            foreach ((LampBinding lamp, Image sprite, _, _) in bulbs) {
                layers.Children.Add(sprite);
            }
            FrameworkElement container = layers;
            CabinetEffects.GlowHandle? glow = null;
            if (bloomRadius > 0 && effects.IsLampBloomEnabled) {
                container = CabinetEffects.WrapWithGlow(layers, out Border lampGlow);
                glow = effects.AttachLampGlow(container, lampGlow, layers, glowColour, bloomRadius, element.HaloOpacity ?? 0.85);
                CabinetEffects.CutHaloFromPicture(
                    glow, element, assets, bloomRadius,
                    element.GlowColour is { Length: > 0 } ? glowColour : null);
            }
            double lastBrightest = -1;
            updaters.Add(snapshot => {
                double brightest = 0;
                foreach ((LampBinding lamp, Image sprite, LampFilament filament, int index) in bulbs) {
                    // A sprite's opacity is touched only when its filament reports a change. A
                    // previewed line stays at 1 regardless.
                    if (filament.Advance(snapshot.LampBrightness(lamp))) {
                        sprite.Opacity = preview.IsLinePreviewed(id, index) ? 1 : filament.Brightness;
                    }
                    // The brightest filament across all lines drives the glow, including lines
                    // whose filament did not change this frame.
                    brightest = Math.Max(brightest, filament.Brightness);
                }
                // The glow intensity is set only when the maximum changes. Starting lastBrightest
                // at -1 forces the first update.
                if (glow is not null && brightest != lastBrightest) {
                    lastBrightest = brightest;
                    glow.SetIntensity(brightest);
                }
            });
            return container;
        }

        /// <summary>
        /// Fills a line sprite once its picture is built; nothing when no picture comes out.
        /// </summary>
        private static async Task FillLineSpriteAsync(Image sprite, byte[] picture, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell>? cells, bool round) {
            // A null result leaves the sprite without a source.
            if (await LineSprites.BuildAsync(picture, mask, spot, cells, round) is { } filled) {
                sprite.Source = filled;
            }
        }

        /// <summary>
        /// The legend-picture panel of a backlit lamp: the off picture dimmed over the off fill in
        /// a bordered box; lit, the on picture over the lit fill.
        /// </summary>
        public static FrameworkElement BuildBacklit(
            LampElement element,
            ImageSource? onImage,
            ImageSource? offImage,
            SolidColorBrush onBrush,
            Brush offBrush,
            Brush borderDim,
            Brush borderLit,
            CabinetEffects effects,
            double bloomRadius,
            Color glowColour,
            List<Action<CabinetFrame>> updaters) {
            LampPieces.BlendReader? blend = LampPieces.BlendReader.For(element, onBrush.Color);
            Brush? fixedBorder = element.BorderColour is { Length: > 0 }
                ? HexColor.Brush(element.BorderColour, Color.FromArgb(255, 0x80, 0x80, 0x80))
                : null;
            // Falls back to the on picture when there is no off picture, and starts at the dark
            // legend opacity.
            Image legend = new() {
                Source = offImage ?? onImage,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(3),
                Opacity = DarkLegendOpacity
            };
            Border panel = new() {
                Background = offBrush,
                BorderBrush = fixedBorder ?? borderDim,
                BorderThickness = new Thickness(Outline(element)),
                CornerRadius = new CornerRadius(element.CornerRadius),
                Child = legend
            };
            FrameworkElement body = panel;
            CabinetEffects.GlowHandle? glow = null;
            if (bloomRadius > 0 && effects.IsLampBloomEnabled) {
                body = CabinetEffects.WrapWithGlow(panel, out Border lampGlow);
                glow = effects.AttachLampGlow(body, lampGlow, panel, glowColour, bloomRadius, element.HaloOpacity ?? 0.85);
            }
            int last = -1;
            updaters.Add(snapshot => {
                int level = Read(element, snapshot, blend, onBrush);
                if (last == level && blend?.Changed != true) {
                    return;
                }
                last = level;
                bool lit = level >= 1;
                panel.Background = lit ? onBrush : offBrush;
                panel.BorderBrush = fixedBorder ?? (lit ? borderLit : borderDim);
                legend.Source = lit ? onImage : (offImage ?? onImage);
                // Level 0 uses the dark legend opacity and level 1 uses 0.675. Every other level,
                // including negative ones, shows the legend fully opaque.
                legend.Opacity = level switch {
                    0 => DarkLegendOpacity,
                    1 => 0.675,
                    _ => 1
                };
                glow?.SetLit(lit);
            });
            return body;
        }

        /// <summary>
        /// The blend reader of a lamp: the primary <c>Lamp</c> with the
        /// <see cref="LampElement.Blend"/> channels and its <see cref="LampElement.MixColours"/>
        /// table, folded through <see cref="LampBlendMixer.Mix"/>. <c>null</c> where a lamp has
        /// no blend channels and is no led.
        /// </summary>
        internal sealed class BlendReader {
            /// <summary>
            /// Index 0 is the lamp's primary binding; the blend channels follow in order. _colours
            /// runs in parallel with the same indices.
            /// </summary>
            private readonly LampBinding[] _lamps;
            private readonly LampBlendMixer.Argb[] _colours;
            /// <summary>
            /// At most 16 table entries. A null entry marks a missing or unparsable colour.
            /// </summary>
            private readonly LampBlendMixer.Argb?[] _table;
            /// <summary>
            /// One line per lamp, overwritten in place on every read.
            /// </summary>
            private readonly LampBlendMixer.Line[] _scratch;
            private readonly LampColourFade? _fade;
            /// <summary>
            /// The previous mixed colour; _hasLast is false until the first read, so that read
            /// always counts as changed.
            /// </summary>
            private LampBlendMixer.Argb _last;
            private bool _hasLast;

            private BlendReader(LampBinding[] lamps, LampBlendMixer.Argb[] colours, LampBlendMixer.Argb?[] table, LampColourFade? fade) {
                _lamps = lamps;
                _colours = colours;
                _table = table;
                _fade = fade;
                _scratch = new LampBlendMixer.Line[lamps.Length];
            }

            /// <summary>Whether the last read's colour differs from the one before it.</summary>
            public bool Changed { get; private set; }

            public static BlendReader? For(LampElement element, Color onColour) {
                // A reader exists only for a lamp with blend channels or a led binding; every
                // other lamp reads its plain level, through its chaser where it has one.
                if (element.Blend is not { Count: > 0 } && !element.Lamp.IsLed) {
                    return null;
                }
                IReadOnlyList<LampBlend> blend = element.Blend ?? [];
                // The primary lamp goes first with the lamp's own lit colour.
                List<LampBinding> lamps = [element.Lamp];
                List<LampBlendMixer.Argb> colours = [Pack(onColour)];
                foreach (LampBlend channel in blend) {
                    lamps.Add(channel.Lamp);
                    // An unparsable channel colour falls back to the lamp's lit colour.
                    colours.Add(Pack(HexColor.Parse(channel.LitColour, onColour)));
                }
                // Only the first 16 table entries are kept.
                LampBlendMixer.Argb?[] table = (element.MixColours ?? []).Take(16).Select(TableColour).ToArray();
                return new BlendReader(lamps.ToArray(), colours.ToArray(), table, LampColourFade.For(element.ColourFadeMs));
            }

            // An unparsable entry parses to its default, so parsing against two different
            // defaults tells a real colour from no entry.
            private static LampBlendMixer.Argb? TableColour(string? entry) {
                if (entry is not { Length: > 0 }) {
                    return null;
                }
                Color probe = HexColor.Parse(entry, Color.FromArgb(0, 0, 0, 0));
                // A colour that parses to the same value against both defaults is real. An
                // unparsable entry yields (0,0,0,0) and then (1,1,1,1), which differ, so it
                // becomes null.
                return probe == HexColor.Parse(entry, Color.FromArgb(1, 1, 1, 1)) ? Pack(probe) : null;
            }

            /// <param name="litBrush">The brush the lamp's lit pieces take; it is recoloured to
            /// the mixed colour whenever that changes.</param>
            public int Read(CabinetFrame frame, SolidColorBrush litBrush) {
                LampBlendMixer.Argb colour = default;
                for (int i = 0; i < _lamps.Length; i++) {
                    // A led's own colour keeps the channel's alpha.
                    LampBlendMixer.Argb lit = frame.TryLedColour(_lamps[i], out colour) ? colour with { A = _colours[i].A } : _colours[i];
                    _scratch[i] = new LampBlendMixer.Line(frame.LampBrightness(_lamps[i]), lit);
                }
                LampBlendMixer.Mixed mixed = LampBlendMixer.Mix(_scratch, _table);
                if (_fade is not null) {
                    // A colour fade steps the mixed result along by emulated time before it is
                    // compared or applied.
                    mixed = _fade.Step(mixed, frame.EmulatedUs);
                }
                Changed = !_hasLast || mixed.Colour != _last;
                if (Changed) {
                    _last = mixed.Colour;
                    _hasLast = true;
                    // The brush is recoloured only when the colour actually differs from the last
                    // read.
                    litBrush.Color = Color.FromArgb(mixed.Colour.A, mixed.Colour.R, mixed.Colour.G, mixed.Colour.B);
                }
                // Mixed brightness of 1 or more reads as fully lit (2), anything above 0 as dim
                // (1), and otherwise off. A brightness of 0.4 gives 1.
                return mixed.Brightness >= 1 ? 2
                    : mixed.Brightness > 0 ? 1 : 0;
            }

            /// <summary>
            /// Keeps the colour's channel order: alpha, red, green, blue.
            /// </summary>
            private static LampBlendMixer.Argb Pack(Color c) => new(c.A, c.R, c.G, c.B);
        }
    }
}
