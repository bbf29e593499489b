/*
 * Builds the WinUI elements for a cabinet layout's reels, player buttons and segment displays, and
 * ties each one to the emulator's frames. Most builders add a callback to _pendingUpdaters that
 * reads lamp, channel or display data from each frame and updates brushes, pictures or text, and
 * most of those callbacks skip work when the value is unchanged. Reel dragging shares the
 * _draggingReel and _lastReelDragY fields across three pointer handlers, so a press must start a
 * drag before moves and a release act on it. Buttons with a key binding are entered into
 * _coinKeyMap or _buttonKeyMap by key and modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.UI;
using LayoutImage = Microsoft.UI.Xaml.Media.Imaging.BitmapImage;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    #region Reel rendering

    /// <summary>
    /// Creates a ReelView from the reel's bands and layout settings and wraps its canvas in a
    /// Border styled as ReelFrameStyle. The pointer handlers are attached to that frame. Settings
    /// are passed as a lambda, so the view reads the _settings field each time it calls it rather
    /// than keeping one value.
    /// </summary>
    private Border BuildReel(ReelElement reel)
    {
        var view = new ReelView(_document!,
            _host!.ReelBandsFor(reel.ReelIndex),
            reel.ReelIndex,
            reel.Width,
            reel.Height,
            reel.SymbolsInView,
            ToStretch(reel.SymbolFit),
            reel.ShowPositionLabels,
            () => _settings!,
            reel.Orientation)
        {
            SymbolOffset = reel.SymbolOffset,
            Reversed = reel.Reversed,
            SymbolTheme = reel.SymbolTheme,
            BandImage = ReelView.BandFor(reel, _document!),
            BandStart = reel.BandStart,
            Disc = ReelView.DiscFor(reel, _document!),
        };
        _pendingReelView = view;
        ReelView.WireRowBacklights(reel, view, _pendingUpdaters!);
        // _cabinetEffects must already be set when reels are built, because its ReelGlowOpacity is
        // read here.
        ReelView.WireOpaqueBandAsync(reel, view, _cabinetEffects!.ReelGlowOpacity);

        var frame = new Border
        {
            Style = (Style)Application.Current.Resources["ReelFrameStyle"],
            Child = view.Canvas,
        };

        // A disc reel gets a transparent background and no border, so the frame draws nothing
        // around the disc.
        if (view.Disc is not null)
        {
            frame.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            frame.BorderThickness = new Thickness(0);
        }

        // Losing pointer capture is routed to the release handler, so a drag still ends if capture
        // is taken away. The null check in that handler means a release followed by a capture loss
        // ends the drag only once.
        frame.PointerPressed += (_, e) => OnReelPointerPressed(view, frame, e);
        frame.PointerMoved += (_, e) => OnReelPointerMoved(frame, e);
        frame.PointerReleased += (_, e) => OnReelPointerReleased(frame, e);
        frame.PointerCaptureLost += (_, e) => OnReelPointerReleased(frame, e);

        return frame;
    }

    /// <summary>
    /// Any fit not listed here falls back to Uniform.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Stretch ToStretch(ReelSymbolFit fit) => fit switch
    {
        ReelSymbolFit.Natural => Microsoft.UI.Xaml.Media.Stretch.None,
        ReelSymbolFit.Cover => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        ReelSymbolFit.Fill => Microsoft.UI.Xaml.Media.Stretch.Fill,
        _ => Microsoft.UI.Xaml.Media.Stretch.Uniform,
    };

    /// <summary>
    /// Starts a drag unless the window is in edit mode or the view refuses dragging. The drag is
    /// measured along the reel's axis: X for a horizontal reel, Y otherwise. Capturing the pointer
    /// keeps move and release events coming to this frame after the pointer leaves it.
    /// </summary>
    private void OnReelPointerPressed(ReelView view, Border frame, PointerRoutedEventArgs e)
    {
        if (_editMode || !view.CanDrag) return;
        _draggingReel = view;
        _lastReelDragY = view.IsHorizontal ? e.GetCurrentPoint(frame).Position.X : e.GetCurrentPoint(frame).Position.Y;
        view.BeginDrag();
        frame.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnReelPointerMoved(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null) return;
        // Passes the change since the last event. If the last position was 100 and this one is
        // 112, DragBy gets 12, and 112 becomes the base for the next move.
        double current = _draggingReel.IsHorizontal ? e.GetCurrentPoint(frame).Position.X : e.GetCurrentPoint(frame).Position.Y;
        _draggingReel.DragBy(current - _lastReelDragY);
        _lastReelDragY = current;
        e.Handled = true;
    }

    private void OnReelPointerReleased(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null) return;
        _draggingReel.EndDrag();
        _draggingReel = null;
        frame.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    #endregion

    /// <summary>
    /// Builds one player button in stages: it picks the slot kind and content (a picture or a drawn
    /// caption), adds the input handlers for that kind, attaches a bloom glow if a lamp drives the
    /// button, adds a per-frame lamp updater, and records the key binding.
    /// </summary>
    private FrameworkElement BuildButton(ButtonElement element)
    {
        bool isCoinSlot = CabinetRenderHelpers.IsCoinSlot(element);
        bool isNoteSlot = CabinetRenderHelpers.IsNoteSlot(element);
        bool isMoneySlot = isCoinSlot || isNoteSlot;
        var look = ButtonLook.From(element);
        var borderLit = look.Border ?? _borderLitBrush;
        var borderDim = look.Border ?? _borderDimBrush;
        EmulatorHost? owner = _host;
        LayoutImage? onImage = _document!.Image(element.OnImage);
        LayoutImage? offImage = _document.Image(element.OffImage);
        // The Image exists only when the element has an on-picture, and it starts by showing the
        // off-picture, which may be null.
        Image? image = onImage is not null ? new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, Source = offImage } : null;
        var button = new Controls.PlayButton
        {
            Style = (Style)Application.Current.Resources[isMoneySlot && image is null ? "CoinButtonStyle" : "PlayerButtonStyle"],
            Tag = element.Button.ToString(),
            Content = (UIElement?)image ?? BuildButtonContent(element, CabinetRenderHelpers.MoneyLegend(element, CoinLabel)),
        };
        if (isMoneySlot && image is null)
        {
            button.FontSize = 12;
            button.MinWidth = 0;
            button.Padding = new Thickness(0);
        }
        // A drawn button has its minimum sizes cleared so the caption-fitting step can size it to
        // the element's width and height.
        if (image is null)
        {
            button.MinWidth = 0;
            button.MinHeight = 0;
            if (element.DrawsFaceLegend)
            {
                CaptionFitting.FitFaceLegend(button, element.Width, element.Height);
            }
            else
            {
                CaptionFitting.FitButton(button, element.Width, element.Height);
            }
        }
        if (image is null)
        {
            look.ApplyTo(button);
        }
        // Manipulation is turned off so that pointer gestures on the button are not interpreted as
        // pans or zooms.
        button.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None;
        CabinetRenderHelpers.RememberElement(button, element);
        // One scope object holds the owner, element, button and border brushes that the press,
        // release and click handlers share.
        var scope = new PlayerButtonScope { owner = owner, element = element, button = button, borderLit = borderLit, borderDim = borderDim, window = this };
        if (isCoinSlot)
        {
            // Registering with handledEventsToo set to true lets the scope see pointer presses
            // even after the button has marked them handled.
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(scope.OnSlotPressed), true);
        }
        else if (isNoteSlot)
        {
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(scope.OnNoteSlotPressed), true);
        }
        else if (element.Toggle)
        {
            // Toggle state lives in its ToggleButtonScope and starts from ClosedAtPowerOn; every
            // click flips it and sets the control's switch to it.
            bool on = element.ClosedAtPowerOn;
            Brush lit = HexColor.Brush(element.LitColour, DefaultLampOn);
            Brush dim = HexColor.Brush(element.DimColour, DefaultLampOff);
            // A switch closed at power-on starts lit with a 2-pixel lit border. Otherwise it
            // starts dim with a 1-pixel dim border.
            button.Background = on ? lit : dim;
            button.BorderBrush = on ? borderLit : borderDim;
            button.BorderThickness = new Thickness(on ? 2 : 1);
            button.Click += new ToggleButtonScope { on = on, lit = (SolidColorBrush)lit, dim = (SolidColorBrush)dim, parent = scope }.OnClick;
        }
        else
        {
            button.Click += scope.OnClick;
            // A plain button presses its control on pointer press and releases it on release; a
            // Click the pointer did not make is a whole press.
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(scope.OnPressed), true);
            button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(scope.OnReleased), true);
            button.PointerCaptureLost += scope.OnCaptureLost;
        }

        CabinetEffects.GlowHandle? buttonGlow = null;
        // A button counts as a board button if it has its own lamp binding. A non-coin button also
        // counts if the board has a lamp for it, if it is Cancel and the board has a cancel lamp,
        // or if it is Collect and the board has a bank-collect lamp. A coin slot qualifies only
        // through its own binding.
        bool isBoardButton = element.Lamp is not null
            || (!isCoinSlot && (BoardButtonLamp(element.Button) is not null
                                || (element.Button == CabinetButton.Cancel && BoardHasCancelLamp)
                                || (element.Button == CabinetButton.Collect && BoardHasBankCollectLamp)));
        var radius = CabinetEffects.EffectiveButtonBloomRadius(element.BloomRadius, hasOnImage: image is not null);
        // A glow is attached only to a board button with a positive bloom radius, and only while
        // lamp bloom is enabled.
        if (isBoardButton && radius > 0 && _cabinetEffects!.IsLampBloomEnabled)
        {
            // A drawn button takes the bloom corner from its look, with 6 as the fallback. A
            // picture button uses a square corner of 0.
            var bloomCorner = image is null ? look.BloomCorner(6) : 0.0;
            buttonGlow = _cabinetEffects.AttachButtonGlow(GlowOverlay!, button,
                element.X, element.Y, element.Width, element.Height,
                bloomCorner, ButtonGlowColour(element), radius, element.HaloOpacity ?? 0.85);
            if (image is not null)
            {
                // The glow colour is passed only when the element names one. Otherwise null goes
                // through.
                CabinetEffects.CutButtonHaloFromPicture(buttonGlow, element, _document.Assets, radius, !string.IsNullOrEmpty(element.GlowColour) ? ButtonGlowColour(element) : null);
            }
        }

        if (image is not null)
        {
            // A picture button puts one transparent brush into every background and border theme
            // resource, so the hover, pressed and disabled states paint nothing over the picture.
            var glyphBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            button.Background = glyphBrush;
            button.BorderThickness = new Thickness(0);
            button.CornerRadius = new CornerRadius(0);
            // With an Exact fit, padding and minimum sizes are removed so the picture fills
            // exactly the element's bounds.
            if (_document.ButtonFit(element, _spriteAssetScale) == ImageButtonFit.Exact)
            {
                button.Padding = new Thickness(0);
                button.MinWidth = 0;
                button.MinHeight = 0;
            }
            button.Resources["ButtonBackground"] = glyphBrush;
            button.Resources["ButtonBackgroundPointerOver"] = glyphBrush;
            button.Resources["ButtonBackgroundPressed"] = glyphBrush;
            button.Resources["ButtonBackgroundDisabled"] = glyphBrush;
            button.Resources["ButtonBorderBrush"] = glyphBrush;
            button.Resources["ButtonBorderBrushPointerOver"] = glyphBrush;
            button.Resources["ButtonBorderBrushPressed"] = glyphBrush;

            LayoutImage? pressedOn = _document.Image(element.PressedOnImage);
            LayoutImage? pressedOff = _document.Image(element.PressedOffImage);
            // Captured locals that the press handlers, the lamp updater and Refresh all share.
            bool lampLit = false, held = false;
            if (pressedOn is not null || pressedOff is not null)
            {
                // Press and release tracking is added only when at least one pressed picture
                // exists. Otherwise held stays false.
                button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => { held = true; Refresh(); }), true);
                button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => { held = false; Refresh(); }), true);
                button.PointerCaptureLost += (_, _) => { held = false; Refresh(); };
            }
            LampBinding? imageBinding = element.Lamp;
            if (imageBinding is not null)
            {
                // Starting at -1 forces a refresh on the first frame, because the lamp level is
                // always 0 or 1.
                int lastLevel = -1;
                _pendingUpdaters!.Add(frame =>
                {
                    int on = imageBinding.Lit(frame.Lamps) ? 1 : 0;
                    if (on != lastLevel)
                    {
                        lampLit = on == 1;
                        lastLevel = on;
                        Refresh();
                    }
                });
            }

            // Picks the picture from the held and lit flags, falling back to the plain picture
            // when no pressed one is given. For example, held and unlit with no PressedOffImage
            // gives offImage. Without a lamp binding, lampLit stays false, so only the off and
            // pressed-off pictures appear.
            void Refresh()
            {
                LayoutImage? picked = held && lampLit ? pressedOn ?? onImage
                                       : held && !lampLit ? pressedOff ?? offImage
                                       : lampLit ? onImage
                                       : offImage;
                image.Source = picked;
            }
        }
        else if (!isCoinSlot && element.Button == CabinetButton.Cancel && BoardHasCancelLamp)
        {
            var lit = HexColor.Brush(element.LitColour, DefaultLampOn);
            var dim = HexColor.Brush(element.DimColour, DefaultLampOff);
            // A null start makes the first frame always apply the brushes. After that, the brushes
            // change only when the cancel lamp changes.
            bool? last = null;
            _pendingUpdaters!.Add(frame =>
            {
                bool on = frame.IsCancelLit;
                if (on == last) return;
                last = on;
                button.Background = on ? lit : dim;
                // The lit border is used only when the cancel lamp is on and a lit border brush
                // exists. Otherwise the dim border is used.
                button.BorderBrush = on && borderLit is not null ? borderLit : borderDim;
            });
        }
        else
        {
            // A drawn button outside the cancel-lamp case gets a tint updater only when it has its
            // own lamp binding.
            var lampBinding = element.Lamp;
            if (lampBinding is not null)
            {
                var lit = HexColor.Brush(element.LitColour, DefaultLampOn);
                var dim = HexColor.Brush(element.DimColour, DefaultLampOff);
                var boardLamp = isCoinSlot ? null : BoardButtonLamp(element.Button);
                var second = isCoinSlot || element.Button != CabinetButton.Collect ? null : BoardCollectSecondLamp;
                // The level function reports the button's board lamp if there is one. Failing
                // that, for Collect it reports the second board lamp. In all other cases it
                // returns 0. Tint.Update also receives the element's own lamp state from each
                // frame.
                var tint = new LampTint(button, frame => boardLamp is { } b ? (frame.IsBoardLampLit(b.Item1, b.Item2) ? 1 : 0)
                                                              : second is { } s && frame.IsBoardLampLit(s.Item1, s.Item2) ? 1 : 0, lit, dim, borderLit, borderDim);
                _pendingUpdaters!.Add(frame => tint.Update(frame, lampBinding.Lit(frame.Lamps)));
            }
        }

        if (element.Key is { } key)
        {
            if (isMoneySlot)
            {
                // A later element with the same key and modifiers replaces the earlier entry in
                // either map.
                _coinKeyMap[(key.Key, key.Modifiers)] = element;
            }
            else
            {
                _buttonKeyMap[(key.Key, key.Modifiers)] = element;
            }
        }

        if (image is null)
        {
            // Lit-text wiring applies only to drawn buttons. A picture button shows no caption.
            look.WireLitText(button, element, _pendingUpdaters!);
        }

        return button;
    }

    /// <summary>
    /// The caption is the element's Caption, then the coin fallback, then an empty string. A face
    /// legend is left to the look. Without a sub-caption, a single line at primary size 14 is used.
    /// With one, the two lines are stacked, with the primary at 12 and the secondary at 11 and
    /// slightly faded.
    /// </summary>
    private static UIElement BuildButtonContent(ButtonElement element, string? coinFallback = null)
    {
        var caption = element.Caption ?? coinFallback ?? string.Empty;
        var look = ButtonLook.From(element);

        if (element.DrawsFaceLegend)
        {
            return look.FaceLegend(element, caption);
        }

        if (string.IsNullOrEmpty(element.SubCaption))
        {
            var text = new TextBlock
            {
                Text = caption,
                TextAlignment = TextAlignment.Center,
                FontSize = look.PrimarySize(14),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            look.StyleLine(text);
            return text;
        }

        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var primary = new TextBlock
        {
            Text = caption,
            TextAlignment = TextAlignment.Center,
            FontSize = look.PrimarySize(12),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        };
        var secondary = new TextBlock
        {
            Text = element.SubCaption,
            TextAlignment = TextAlignment.Center,
            FontSize = look.SecondarySize(11),
            Opacity = 0.85,
        };
        look.StyleLine(primary);
        look.StyleLine(secondary);
        panel.Children.Add(primary);
        panel.Children.Add(secondary);
        return panel;
    }

    /// <summary>
    /// Uses the catalogue's display name for the first coin with this denomination. If there is
    /// none, it falls back to the built-in label.
    /// </summary>
    private string CoinLabel(CoinDenomination denomination) =>
        _document!.Catalogue.Coins.FirstOrDefault(c => c.Denomination == denomination)?.DisplayName ?? CoinDisplayLabel(denomination);

    /// <summary>
    /// FivePence is always labelled "5p". Every other denomination uses the library label.
    /// </summary>
    private static string CoinDisplayLabel(CoinDenomination denomination) => denomination == CoinDenomination.FivePence ? "5p"
        : Sellaren.Core.Money.CoinDenominations.Label(denomination);

    #region Segment displays

    /// <summary>
    /// Returns 0 when visual effects are off or segment glow is disabled, and the configured
    /// intensity otherwise. Callers divide the result by 100, so an intensity of 60 becomes a glow
    /// strength of 0.6.
    /// </summary>
    private int SegmentGlowStrength() =>
        _settings!.VisualEffectsQuality == VisualEffectsQuality.Off || !_settings.SegmentGlow
            ? 0
            : _settings.SegmentGlowIntensity;

    private Border BuildLedDisplay(int channel, int digits, bool reverseDigits, int decimalDigit,
        SegmentLedStyle style, string? backgroundColour, string? litColour, string? unlitColour, int digitOffset = 0)
    {
        var glow = SegmentGlowStrength();
        var panel = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var viewbox = new Viewbox
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = panel,
        };
        var border = new Border
        {
            Background = HexColor.Brush(backgroundColour, Color.FromArgb(255, 0, 0, 0)),
            Child = viewbox,
        };
        // A digit count of zero or less is raised to 1, so at least one cell is always drawn.
        digits = Math.Max(1, digits);
        byte[]? last = null;
        var current = new byte[digits];
        bool built = false;
        _pendingUpdaters!.Add(frame =>
        {
            // The frame's channel bytes are used when present. Only channel 80 falls back, first
            // to Redraws, then to Starburst, then to an empty array.
            var io = frame.ChannelData(channel) ?? channel switch
            {
                80 => frame.Redraws ?? frame.Starburst ?? [],
                _ => [],
            };
            // The codes are decoded again on the first frame, on every frame for channel 80, and
            // whenever the stored bytes differ from this frame's bytes or their count differs from
            // the digit count.
            if (!built || channel == 80
                       || last is null
                       || last.Length != digits
                       || !io.AsSpan().SequenceEqual(last))
            {
                built = true;
                last = io.ToArray();
                Array.Clear(current);
                for (var digitIndex = 0; digitIndex < digits; digitIndex++)
                {
                    // The byte index is counted from the opposite end when digits are reversed,
                    // then shifted by the offset. With 4 digits reversed and an offset of 2, digit
                    // 0 reads byte 5. A missing byte reads as 0x20, and the top bit is cleared
                    // with 0x7F.
                    var ledIndex = (reverseDigits ? digits - 1 - digitIndex : digitIndex) + digitOffset;
                    var value = ledIndex < io.Length ? io[ledIndex] : (byte)0x20;
                    current[digitIndex] = (byte)(value & 0x7F);
                }
            }
            // Every frame clears the panel and builds new cells, so the decimal mask and glow
            // strength are applied again each frame even when the codes are unchanged.
            var decimalMask = frame.Decimal(channel);
            panel.Children.Clear();
            for (var digitIndex = 0; digitIndex < digits; digitIndex++)
            {
                // A point is shown when this digit's bit is set in the frame's decimal mask, or
                // when the digit is the fixed 1-based decimalDigit. Both follow the reversed
                // order, but the digit offset does not apply. With 4 digits, not reversed,
                // decimalDigit 2 marks digit 1, and a mask of 0b0101 marks digits 0 and 2.
                bool showDecimal = decimalMask != 0 && ((decimalMask >> (reverseDigits ? digits - 1 - digitIndex : digitIndex)) & 1) != 0
                                   || decimalDigit != 0 && (reverseDigits ? (digits - 1 - digitIndex) == decimalDigit - 1 : digitIndex == decimalDigit - 1);
                var cell = SevenSegmentCell.Build(style, unlitColour, litColour,
                    out var onBrush, out var offBrush, out var body, out var headline, showDecimal);
                cell.SetGlowStrength(glow / 100.0);
                body.Foreground = offBrush;
                headline.Foreground = offBrush;
                body.Text = SevenSegmentCell.CharForCode(current[digitIndex]).ToString();
                headline.Text = SevenSegmentCell.HeadlineForCode(current[digitIndex]).ToString();
                SevenSegmentCell.ApplyCode(current[digitIndex], body, headline, onBrush, offBrush);
                panel.Children.Add(cell);
            }
        });
        return border;
    }

    /// <summary>
    /// Channel 80 always goes to the starburst renderer. Any other channel is drawn as text or as
    /// segment cells, then given the optional bezel, a 1-pixel border (grey if the colour cannot be
    /// read) and a corner radius clamped at 0.
    /// </summary>
    private Border BuildSegmentDisplay(SegmentDisplayElement element)
    {
        if (element.Channel == 80)
        {
            return BuildStarburstDisplay(element);
        }

        var border = SegmentDisplayText.DrawsAsText(element)
            ? BuildLedTextDisplay(element)
            : BuildLedDisplay(element.Channel, element.Digits, element.ReverseDigits,
                element.DecimalDigit, element.Style, element.BackgroundColour, element.LitColour,
                element.UnlitColour, element.DigitOffset);
        if (element.Bezel)
        {
            border.Style = (Style)Application.Current.Resources["LedPanelStyle"];
        }
        if (!string.IsNullOrEmpty(element.BorderColour))
        {
            border.BorderBrush = HexColor.Brush(element.BorderColour, Color.FromArgb(255, 128, 128, 128));
            border.BorderThickness = new Thickness(1);
        }
        if (element.CornerRadius is { } corner)
        {
            border.CornerRadius = new CornerRadius(Math.Max(0, corner));
        }
        return border;
    }

    private Border BuildLedTextDisplay(SegmentDisplayElement element)
    {
        // The lit colour comes from the element, then from the style's glow colour, then from a
        // fixed fallback.
        var (glowHex, _) = element.Style.Colours();
        var colour = HexColor.Brush(element.LitColour ?? glowHex, Color.FromArgb(255, 255, 59, 30));
        var family = new FontFamily(SegmentDisplayText.FontFamilyOf(element));
        var size = SegmentDisplayText.FontSizeOf(element);
        var spacing = element.CharacterSpacing ?? 0;
        var initial = element.Placeholder ?? string.Empty;

        // Every layer shares the font, size, spacing, colour and starting text. Layers ignore hit
        // testing so they never block pointer input.
        TextBlock MakeLayer(double scale)
        {
            var layer = new TextBlock
            {
                FontFamily = family,
                FontSize = size,
                CharacterSpacing = spacing,
                Foreground = colour,
                Text = initial,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
            };
            if (scale != 1)
            {
                // Scaling about the centre makes each halo copy grow evenly around the text
                // instead of drifting toward one corner.
                layer.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                layer.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
            }
            return layer;
        }

        var host = new Grid();
        var haloLayers = new List<(TextBlock Layer, double Alpha)>();
        // Three copies, each larger and fainter than the one before, are added to the grid ahead
        // of the core layer, so the core draws on top of its halo.
        foreach (var level in new[]
        {
            (scale: 1.04, alpha: 0.32),
            (scale: 1.10, alpha: 0.16),
            (scale: 1.18, alpha: 0.07),
        })
        {
            var layer = MakeLayer(level.scale);
            host.Children.Add(layer);
            haloLayers.Add((layer, level.alpha));
        }
        var core = MakeLayer(1);
        host.Children.Add(core);
        var display = new DisplayVisual(core, haloLayers);
        display.SetGlowStrength(SegmentGlowStrength() / 100.0);

        var border = new Border
        {
            Background = HexColor.Brush(element.BackgroundColour, Color.FromArgb(255, 0, 0, 0)),
            Child = host,
        };
        string? last = null;
        // Repaints only when the text changes. A null text from the frame falls back to the
        // placeholder, which is also the text shown before the first frame.
        _pendingUpdaters!.Add(frame =>
        {
            var text = frame.DisplayText(element) ?? initial;
            if (text == last) return;
            last = text;
            DisplayRenderer.Paint(display, text);
        });
        return border;
    }

    /// <summary>
    /// The starburst display is built entirely by its renderer, which adds its own per-frame
    /// updater.
    /// </summary>
    private Border BuildStarburstDisplay(SegmentDisplayElement element) =>
        StarburstDisplayRenderer.Build(element, _pendingUpdaters!);
    #endregion
}
