/*
 * Builds the property-panel editors for the selected layout element, choosing a set of rows from
 * the runtime type of its source record, plus the reel-window helpers those rows call. Almost
 * every row gets the current value and a callback that hands CommitIf a function turning the
 * record into a copy with one property changed through a `with` expression. Callbacks on the
 * controls built here check `_suppressPropertyPanel` before committing anything, so values set
 * while the panel is being filled are not written back. The reel helpers capture the window's box
 * before changing it and push the change as an undoable action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Dispatches on the source record's type. Each case creates its editors in the order of its
    /// calls. Any record not matched by a case, such as a display element, falls through to
    /// BuildDisplayEditors.
    /// </summary>
    private void BuildTypeSpecificEditors(EditorElement vm)
    {
        switch (vm.Source)
        {
            // A button offers its action, input, captions, key, colours, look, bloom, halo, lamp,
            // artwork, mask and key-out rows.
            case ButtonElement button:
                AddButtonActionRow(vm, button);
                AddNamedInputRow(vm, button);
                // The callback edits the record CommitIf passes in as `s`, not the captured
                // `button`. Each edit therefore rewrites one property and leaves the others as
                // CommitIf supplies them.
                AddTextEditor("Caption", button.Caption, v => CommitIf<ButtonElement>(vm, s => s with { Caption = v }));
                AddTextEditor("Sub-caption", button.SubCaption, v => CommitIf<ButtonElement>(vm, s => s with { SubCaption = v }));
                AddKeyCaptureRow(vm, button.Key, v => CommitIf<ButtonElement>(vm, s => s with { Key = v }));
                AddColourEditor("Lit colour (#AARRGGBB)", button.LitColour, v => CommitIf<ButtonElement>(vm, s => s with { LitColour = v }));
                AddColourEditor("Dim colour (#AARRGGBB)", button.DimColour, v => CommitIf<ButtonElement>(vm, s => s with { DimColour = v }));
                AddButtonLookRows(vm, button);
                // How far the button's lamp bloom spreads; an artwork button has its
                // own effective default.
                AddSliderEditor("Bloom radius",
                    CabinetEffects.EffectiveButtonBloomRadius(button.BloomRadius, button.OnImage is not null), 0, 40, 1,
                    v => CommitIf<ButtonElement>(vm, s => s with { BloomRadius = v }));
                AddColourEditor("Glow colour (#AARRGGBB)", button.GlowColour, v => CommitIf<ButtonElement>(vm, s => s with { GlowColour = v }));
                // An unset halo opacity shows as 0.85. Any slider move writes an explicit value,
                // so the slider itself never clears it back to null.
                AddSliderEditor("Halo opacity", button.HaloOpacity ?? 0.85, 0, 1, 0.05,
                    v => CommitIf<ButtonElement>(vm, s => s with { HaloOpacity = v }));
                AddButtonLampPickerRow(vm, button);
                // Both selector arguments return their first argument unchanged.
                AddBothStatesExtractRow(vm, (l, _) => l, (l, _) => l);
                AddButtonImageRows(vm, button);
                AddLitMaskRow(vm);
                AddKeyOutRows(vm);
                break;

            // A lamp is in exactly one of three modes, checked in this order: a chaser wins even
            // if Lines is also filled. Lines come next. Otherwise it is a plain lamp, which gets
            // the picker, blend-line, put-on-chaser and add-line rows.
            case LampElement lamp:
                if (lamp.Chaser is {} chaser) AddChaserRows(vm, chaser);
                else if (lamp.Lines is { Count: > 0 } lines) AddLampLineRows(vm, lamp);
                else { AddLampPickerRow(vm, lamp); AddBlendLineRows(vm, lamp); AddPutOnChaserRow(vm); AddAddLampLineRow(vm, lamp); }
                AddTextEditor("Caption", lamp.Caption, v => CommitIf<LampElement>(vm, s => s with { Caption = v }));
                AddCombo("Shape", Enum.GetValues<LampShape>(), lamp.Shape, v => CommitIf<LampElement>(vm, s => s with { Shape = v }));
                AddColourEditor("On colour (#AARRGGBB)", lamp.OnColour, v => CommitIf<LampElement>(vm, s => s with { OnColour = v }));
                AddColourEditor("Off colour (#AARRGGBB)", lamp.OffColour, v => CommitIf<LampElement>(vm, s => s with { OffColour = v }));
                AddCheckEditor("No outline", lamp.NoOutline, v => CommitIf<LampElement>(vm, s => s with { NoOutline = v }));
                AddLampLookRows(vm, lamp);
                // The slider starts from the bloom radius LampPieces works out for this lamp, not
                // the raw stored field.
                AddSliderEditor("Bloom radius", LampPieces.BloomRadius(lamp), 0, 40, 1,
                    // 0 is a real value here, not "no override": it is how the other
                    // emulator spells No Shadow, so the source carries an explicit 0
                    // rather than the blank that falls back to a lamp's standard bloom.
                    v => CommitIf<LampElement>(vm, s => s with { BloomRadius = v }));
                AddHint("A bloom radius of zero is the other emulator's No Shadow.");
                AddColourEditor("Glow colour (#AARRGGBB)", lamp.GlowColour, v => CommitIf<LampElement>(vm, s => s with { GlowColour = v }));
                AddSliderEditor("Halo opacity", lamp.HaloOpacity ?? 0.85, 0, 1, 0.05,
                    v => CommitIf<LampElement>(vm, s => s with { HaloOpacity = v }));
                // Mix-colour rows appear only for a plain lamp (no chaser, no lines) whose Blend
                // list has at least one entry.
                if (lamp.Chaser is null && lamp.Lines is not { Count: > 0 } && lamp.Blend is { Count: > 0 })
                    AddMixColourRows(vm, lamp, lamp.Blend);
                // Colour fade is offered only to a plain lamp that can change colour: one with
                // blend entries, or one whose lamp is an LED.
                if (lamp.Chaser is null && lamp.Lines is not { Count: > 0 }
                    && (lamp.Blend is { Count: > 0 } || lamp.Lamp.IsLed))
                {
                    // The slider shows the effective fade when none is stored. The committed value
                    // is rounded to whole milliseconds, for example 304.6 becomes 305.
                    AddSliderEditor("Colour fade (ms)", LampColourFade.EffectiveMs(lamp.ColourFadeMs), 0, 2000, 10,
                        // 0 is a real value here too: the other emulator's snap option. Only the
                        // colour offers to fade; an on/off lamp keeps the standard flash.
                        v => CommitIf<LampElement>(vm, s => s with { ColourFadeMs = (int)Math.Round(v) }));
                    AddHint("How long the lens takes to fade from one colour to the next. 0 snaps; 300 is the default.");
                }
                AddBothStatesExtractRow(vm, (l, _) => l, (l, _) => l);
                AddLampImageRows(vm, lamp);
                AddLitMaskRow(vm);
                AddLampOverlayRows(vm, lamp);
                AddKeyOutRows(vm);
                // Let light fall on the machine behind it - the backlit-artwork request.
                AddBacklitRow(vm, lamp);
                break;

            case ReelElement reel:
                // Reel index choices run from 0 up to the larger of 3 and the band set's reel
                // count, minus one. A count of 5 gives 0 to 4; a count of 0 or 2 still gives 0, 1
                // and 2.
                AddCombo("Reel index", Enumerable.Range(0, Math.Max(3, _host.ReelBands.ReelCount)).ToArray(), reel.ReelIndex,
                    v => CommitIf<ReelElement>(vm, s => s with { ReelIndex = v }));
                AddTextEditor("Reel device (id)", reel.Reel, v => CommitIf<ReelElement>(vm, s => s with { Reel = v }));
                AddHint("Optional. A fitted reel's id (Cabinet > Devices) in place of the index above.");
                // The style is read once, when the editors are built. A disc reel gets the disc
                // rows. Any other style gets symbol count, offset, orientation, fit, band picture,
                // artwork, band start and theme rows.
                var disc = reel.Style == ReelStyle.Disc;
                AddCombo("Style", Enum.GetValues<ReelStyle>(), reel.Style,
                    v => CommitIf<ReelElement>(vm, s => s with { Style = v }));
                if (disc)
                {
                    AddReelDiscRows(vm, reel);
                }
                else
                {
                    AddReelSymbolsInViewRow(vm, reel);
                    AddReelSymbolOffsetRow(vm, reel);
                }
                AddCheckEditor("Reversed", reel.Reversed, v => CommitIf<ReelElement>(vm, s => s with { Reversed = v }));
                if (!disc)
                {
                    AddCombo("Orientation", Enum.GetValues<ReelOrientation>(), reel.Orientation,
                        v => CommitIf<ReelElement>(vm, s => s with { Orientation = v }));
                    AddCombo("Symbol display", Enum.GetValues<ReelSymbolFit>(), reel.SymbolFit,
                        v => CommitIf<ReelElement>(vm, s => s with { SymbolFit = v }));
                    AddImagePickerRow(vm, "Band picture", reel.BandImage, true,
                        v => CommitIf<ReelElement>(vm, s => s with { BandImage = v }));
                    // Artwork is nullable, so the enum values are lifted to ReelArtwork? to match
                    // the record's property type in the combo.
                    AddCombo("Draw with", Enum.GetValues<ReelArtwork>().Select(a => (ReelArtwork?)a), reel.Artwork,
                        v => CommitIf<ReelElement>(vm, s => s with { Artwork = v }));
                    AddReelBandStartRow(vm, reel);
                    AddReelThemeEditor();
                }
                AddReelWindowLookRows(vm, reel);
                AddReelRowLampBlocks(vm, reel);
                break;

            case SegmentDisplayElement seg:
                // A seven-segment style readout: channel and digit count, with digit order, bezel,
                // decimal point, LED style and colours.
                AddIntEditor("Channel", seg.Channel, v => CommitIf<SegmentDisplayElement>(vm, s => s with { Channel = v }));
                AddIntEditor("Digits", seg.Digits, v => CommitIf<SegmentDisplayElement>(vm, s => s with { Digits = v }));
                AddCheckEditor("Reverse digits", seg.ReverseDigits, v => CommitIf<SegmentDisplayElement>(vm, s => s with { ReverseDigits = v }));
                AddCheckEditor("Bezel", seg.Bezel, v => CommitIf<SegmentDisplayElement>(vm, s => s with { Bezel = v }));
                // The label's convention applies: 0 means no decimal point.
                AddIntEditor("Decimal digit (0=none)", seg.DecimalDigit, v => CommitIf<SegmentDisplayElement>(vm, s => s with { DecimalDigit = v }));
                AddCombo("LED style", Enum.GetValues<SegmentLedStyle>(), seg.Style,
                    v => CommitIf<SegmentDisplayElement>(vm, s => s with { Style = v }));
                AddColourEditor("Background (transparent / #AARRGGBB)", seg.BackgroundColour,
                    v => CommitIf<SegmentDisplayElement>(vm, s => s with { BackgroundColour = v }));
                AddColourEditor("Lit colour (#AARRGGBB)", seg.LitColour, v => CommitIf<SegmentDisplayElement>(vm, s => s with { LitColour = v }));
                AddColourEditor("Unlit colour (#AARRGGBB)", seg.UnlitColour, v => CommitIf<SegmentDisplayElement>(vm, s => s with { UnlitColour = v }));
                AddSegmentDisplayLookRows(vm, seg);
                break;

            case TextLabelElement label:
                AddTextLabelRows(vm, label);
                break;

            case PriceOfPlayElement priceOfPlay:
                AddCombo("Style", Enum.GetValues<PriceOfPlayStyle>(), priceOfPlay.Style,
                    v => CommitIf<PriceOfPlayElement>(vm, s => s with { Style = v }));
                // Only the rows for the chosen style are shown. Fields that belong to the other
                // style stay in the record untouched.
                if (priceOfPlay.Style == PriceOfPlayStyle.Sticker)
                {
                    AddTextEditor("Play word", priceOfPlay.PlayLabel, v => CommitIf<PriceOfPlayElement>(vm, s => s with { PlayLabel = v }));
                    AddColourEditor("Fill (#AARRGGBB)", priceOfPlay.StickerFill, v => CommitIf<PriceOfPlayElement>(vm, s => s with { StickerFill = v }));
                    AddColourEditor("Text (#AARRGGBB)", priceOfPlay.StickerTextColour, v => CommitIf<PriceOfPlayElement>(vm, s => s with { StickerTextColour = v }));
                    AddColourEditor("Border (#AARRGGBB)", priceOfPlay.BorderColour, v => CommitIf<PriceOfPlayElement>(vm, s => s with { BorderColour = v }));
                    // The stored thickness is cast to int for display, so 2.7 shows as 2. Editing
                    // the box writes back a whole number.
                    AddIntEditor("Border thickness", (int)priceOfPlay.BorderThickness, v => CommitIf<PriceOfPlayElement>(vm, s => s with { BorderThickness = v }));
                }
                else
                {
                    AddTextEditor("Format ({0} = cost)", priceOfPlay.Format, v => CommitIf<PriceOfPlayElement>(vm, s => s with { Format = v }));
                    AddIntEditor("Font size", (int)priceOfPlay.FontSize, v => CommitIf<PriceOfPlayElement>(vm, s => s with { FontSize = v }));
                    AddColourEditor("Colour (#AARRGGBB)", priceOfPlay.Colour, v => CommitIf<PriceOfPlayElement>(vm, s => s with { Colour = v }));
                    AddFontFamilyEditor(priceOfPlay.FontFamily, v => CommitIf<PriceOfPlayElement>(vm, s => s with { FontFamily = v }));
                    // Weight goes through TextWeightChoice. Of reads the current choice from the
                    // record, and Apply builds the new record from a pick.
                    AddCombo("Weight", TextWeightChoice.PriceOfPlayChoices, TextWeightChoice.Of(priceOfPlay),
                        v => CommitIf<PriceOfPlayElement>(vm, s => TextWeightChoice.Apply(s, v)));
                    AddCombo("Align", Enum.GetValues<TextAlign>(), priceOfPlay.Align,
                        v => CommitIf<PriceOfPlayElement>(vm, s => s with { Align = v }));
                }
                break;

            case StatsPanelElement stats:
                AddCombo("Kind", Enum.GetValues<StatsPanelKind>(), stats.Kind,
                    v => CommitIf<StatsPanelElement>(vm, s => s with { Kind = v }));
                // Readout style rows apply only to the Analytics and AnalyticValue kinds. The LED
                // rows appear only when that style is Led.
                if (stats.Kind is StatsPanelKind.Analytics or StatsPanelKind.AnalyticValue)
                {
                    AddCombo("Style", Enum.GetValues<ReadoutStyle>(), stats.Style,
                        v => CommitIf<StatsPanelElement>(vm, s => s with { Style = v }));
                    AddCheckEditor("Show caption", stats.ShowCaption, v => CommitIf<StatsPanelElement>(vm, s => s with { ShowCaption = v }));
                    if (stats.Style == ReadoutStyle.Led)
                    {
                        AddCombo("LED style", Enum.GetValues<SegmentLedStyle>(), stats.LedStyle,
                            v => CommitIf<StatsPanelElement>(vm, s => s with { LedStyle = v }));
                        AddColourEditor("Background (transparent / #AARRGGBB)", stats.BackgroundColour,
                            v => CommitIf<StatsPanelElement>(vm, s => s with { BackgroundColour = v }));
                        AddColourEditor("Lit colour (#AARRGGBB)", stats.LitColour, v => CommitIf<StatsPanelElement>(vm, s => s with { LitColour = v }));
                        AddColourEditor("Unlit colour (#AARRGGBB)", stats.UnlitColour, v => CommitIf<StatsPanelElement>(vm, s => s with { UnlitColour = v }));
                    }
                }
                break;

            case HopperIndicatorElement hopper:
                // Per the hint, a blank id follows the first hopper.
                AddTextEditor("Hopper device (id)", hopper.Hopper, v => CommitIf<HopperIndicatorElement>(vm, s => s with { Hopper = v }));
                AddHint("Optional. A fitted hopper's id (Cabinet > Devices); blank follows the first hopper.");
                AddTextEditor("Active colour (#AARRGGBB)", hopper.ActiveColour, v => CommitIf<HopperIndicatorElement>(vm, s => s with { ActiveColour = v }));
                AddTextEditor("Idle colour (#AARRGGBB)", hopper.IdleColour, v => CommitIf<HopperIndicatorElement>(vm, s => s with { IdleColour = v }));
                break;

            case PayoutChuteElement chute:
                AddCombo("On finish", Enum.GetValues<PayoutChuteFinish>(), chute.Finish,
                    v => CommitIf<PayoutChuteElement>(vm, s => s with { Finish = v }));
                AddCheckEditor("Show tray (pile mode)", chute.ShowTray, v => CommitIf<PayoutChuteElement>(vm, s => s with { ShowTray = v }));
                AddPayoutTrayColourRow(vm, chute);
                // Per the label, a diameter of 0 fits the coins to the tray.
                AddDoubleEditor("Coin size (0 = fit the tray)", chute.CoinDiameter, 1,
                    v => CommitIf<PayoutChuteElement>(vm, s => s with { CoinDiameter = v }));
                // An unset brightness shows as 1.0. The slider keeps it between 0.3 and 1.0.
                AddSliderEditor("Coin brightness", chute.CoinBrightness ?? 1.0, 0.3, 1.0, 0.05,
                    v => CommitIf<PayoutChuteElement>(vm, s => s with { CoinBrightness = v }));
                // How worn the coins look, from brand new (0) to old (1).
                AddSliderEditor("Weathering (grimy old coins)", chute.Weathering ?? 0.0, 0.0, 1.0, 0.05,
                    v => CommitIf<PayoutChuteElement>(vm, s => s with { Weathering = v }));
                AddPayoutPreviewButton(vm);
                break;

            case StaticImageElement image:
                // A static picture with its fit, image rows, key-out rows and a reel-hole row
                // driven by the same image.
                AddCombo("Fit", Enum.GetValues<ImageFit>(), image.Fit,
                    v => CommitIf<StaticImageElement>(vm, s => s with { Fit = v }));
                AddStaticImageRows(vm, image);
                AddKeyOutRows(vm);
                AddReelHoleRow(vm, image.Image);
                break;

            // A background gets a fill, a fit and image rows. A blank fill means none.
            case BackgroundElement background:
                AddColourEditor("Fill (#AARRGGBB, blank for none)", background.Colour, v => CommitIf<BackgroundElement>(vm, s => s with { Colour = v }));
                AddCombo("Fit", Enum.GetValues<ImageFit>(), background.Fit,
                    v => CommitIf<BackgroundElement>(vm, s => s with { Fit = v }));
                AddBackgroundImageRows(vm, background);
                // No key-out row: anything behind a background gets overdrawn both states.
                break;

            // The glass image also feeds the reel-hole row, and an opacity slider from 0 to 1.
            case GlassOverlayElement glass:
                AddImagePickerRow(vm, "Image", glass.Image, true,
                    v => CommitIf<GlassOverlayElement>(vm, s => s with { Image = v }));
                AddGlassFitRow(vm, glass);
                AddKeyOutRows(vm);
                AddReelHoleRow(vm, glass.Image);
                AddSliderEditor("Opacity", glass.Opacity, 0, 1, 0.05,
                    v => CommitIf<GlassOverlayElement>(vm, s => s with { Opacity = v }));
                break;

            // Everything else is edited by the display editors.
            default:
                BuildDisplayEditors(vm);
                break;
        }
    }

    /// <summary>
    /// Builds the Action combo for a button. The choices depend on the button and on whether the
    /// board takes money itself.
    /// </summary>
    private void AddButtonActionRow(EditorElement vm, ButtonElement button)
    {
        var choices = ButtonActions.For(button, _host.BoardTakesMoneyItself);
        // Current must return one of the instances in `choices`, because IndexOf matches by
        // reference. Any other instance selects the first entry.
        var current = ButtonActions.Current(choices, button);
        var combo = new ComboBox
        {
            Header = "Action",
            ItemsSource = choices.Select(c => c.Label).ToList(),
            SelectedIndex = IndexOf(choices, current),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Starts at the initial selection. SelectedIndex was set before the handler was attached,
        // so that first selection does not commit.
        var last = combo.SelectedIndex;
        combo.SelectionChanged += (_, _) =>
        {
            var index = combo.SelectedIndex;
            // Ignores changes made while the panel is being filled, and a cleared selection (-1)
            // or out-of-range index. It also ignores re-picking the same entry. `last` moves only
            // when a pick is committed.
            if (_suppressPropertyPanel || index < 0 || index >= choices.Count || index == last)
                return;
            last = index;
            var pick = choices[index];
            // The chosen action builds the new button record from the one CommitIf passes in.
            CommitIf<ButtonElement>(vm, b => pick.ApplyTo(b));
        };
        ToolTipService.SetToolTip(combo,
            "What this button does: press a cabinet button, insert a coin " +
            "(making it a coin acceptor that drops that coin on a click or its " +
            "key), feed a coin to a validator channel, or insert a note (a note " +
            "slot).");
        PropertyHost.Children.Add(combo);
    }

    /// <summary>
    /// Returns the position of `choice` in `choices`, compared by reference. It returns 0 when no
    /// entry matches.
    /// </summary>
    private static int IndexOf(
        IReadOnlyList<ButtonAction> choices, ButtonAction choice)
    {
        for (var i = 0; i < choices.Count; i++)
        {
            if (ReferenceEquals(choices[i], choice)) return i;
        }

        return 0;
    }

    /// <summary>
    /// Builds a row with the symbols-in-view number box beside a Fit button. The number box takes
    /// the star column and fills the width; the button takes the auto column and keeps its natural
    /// size.
    /// </summary>
    private void AddReelSymbolsInViewRow(EditorElement vm, ReelElement r)
    {
        // "How many symbol pitches tall" - the stretch. Even shows a half symbol
        // top and bottom (the faithful glass at 2); odd shows whole symbols. Any
        // fraction is allowed: 1.5 is a quarter of the neighbour at top and bottom.
        var num = new NumberBox
        {
            Header = "Symbols in view (even = half top & bottom)",
            Value = r.SymbolsInView, Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 0.5, LargeChange = 1, VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(num,
            "How many symbol pitches tall the reel window is, centred on the win line. " +
            "Even shows a half symbol top and bottom (2 = the faithful glass); odd shows " +
            "whole symbols. Fractions are allowed: 1.5 shows a quarter of the neighbour top and bottom.");
        // A cleared NumberBox reports NaN, which is skipped. Other values are rounded to the
        // nearest half symbol with Math.Round: 1.3 doubles to 2.6, rounds to 3 and commits 1.5;
        // 1.2 commits 1.0; 1.25 doubles to 2.5, which rounds to even 2, giving 1.0.
        num.ValueChanged += (_, e) => { if (!_suppressPropertyPanel && !double.IsNaN(e.NewValue)) CommitReelSymbolsInView(vm, Math.Round(e.NewValue * 2) / 2); };

        // Match this window to the reel's symbol proportions: the length follows the
        // symbols in view at the symbol's own aspect ratio, keeping the cross size.
        var horizontal = r.Orientation == ReelOrientation.Horizontal;
        // The label and tooltip are chosen from the orientation at build time: width for a
        // horizontal window, height for a vertical one.
        var fit = new Button
        {
            Content = horizontal ? "Fit width" : "Fit",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(fit, horizontal
            ? "Fit width to symbols: set the width so the symbols fill the band at their true aspect ratio, keeping the current height."
            : "Resize to fit symbols in view: set the height so the symbols fill the window at their true aspect ratio, keeping the current width.");
        // A click is a direct user action, so no suppress check is needed here.
        fit.Click += (_, _) => FitReelHeightToSymbols(vm);

        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(num, 0); Grid.SetColumn(fit, 1);
        row.Children.Add(num); row.Children.Add(fit);
        PropertyHost.Children.Add(row);
    }

    /// <summary>
    /// Set the window length from the symbols in view and the symbol's own art.
    /// The height for a vertical window, the width for a horizontal one.
    /// </summary>
    private void FitReelHeightToSymbols(EditorElement vm)
    {
        // Needs a reel record with a box that has positive width and height. Otherwise nothing
        // changes and no undo entry is pushed.
        if (vm.Source is not ReelElement reel || vm.Width <= 0 || vm.Height <= 0) return;
        // A non-positive aspect cannot size the window, so the fit is abandoned.
        var aspect = ReelSymbolAspect(reel.ReelIndex);
        if (aspect <= 0) return;
        // The box is snapshotted before any change so the undo entry can restore it.
        var before = Capture(vm);
        // Keep the win line put: the fit grows symmetrically about it, so the band
        // still marks where the payline lands (see FitBoxHoldingWinLine).
        if (reel.Orientation == ReelOrientation.Horizontal)
        {
            (vm.X, vm.Width) = ReelWindowGeometry.FitBoxHoldingWinLine(
                vm.X, vm.Width, vm.Height, reel.SymbolsInView, aspect, reel.Orientation);
        }
        else
        {
            (vm.Y, vm.Height) = ReelWindowGeometry.FitBoxHoldingWinLine(
                vm.Y, vm.Height, vm.Width, reel.SymbolsInView, aspect, reel.Orientation);
        }
        // The element has already been moved and resized. This records its before-state as one
        // geometry change.
        PushGeometryChange(new[] { (vm, before) });
    }

    /// <summary>
    /// Turn the reel window end for end (vertical to horizontal, or back), keeping
    /// the footprint: the long dimension becomes the short one about the same
    /// centre, so a window sized from a drawn box fits the new orientation
    /// unchanged. One undo entry for the pair of changes.
    /// </summary>
    private void TurnReelWindow(EditorElement vm, ReelOrientation orientation)
    {
        // Does nothing if the source is not a reel or already has the requested orientation.
        if (vm.Source is not ReelElement reel || reel.Orientation == orientation) return;
        // Worked example: X=10, Y=20, W=32, H=106 becomes X=10+(32-106)/2=-27, Y=20+(106-32)/2=57,
        // W=106, H=32. The centre stays at (26, 73).
        var before = Capture(vm);
        // Long and short swap about the same centre: a vertical 32x106 becomes a
        // horizontal 106x32 in one turn. Round trips restore the box exactly.
        var after = before with
        {
            X = before.X + (before.Width - before.Height) / 2,
            Y = before.Y + (before.Height - before.Width) / 2,
            Width = before.Height,
            Height = before.Width,
        };
        // One FormatEdit carries both the orientation change on the record and the box change.
        // Applying it with useBefore false sets the after-state, and it goes onto the undo stack
        // as a single composite action.
        var edit = new FormatEdit(vm, reel, reel with { Orientation = orientation }, before, after);
        ApplyFormatEdit(edit, useBefore: false);
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, new List<FormatEdit> { edit }));
        // Runs last, after the edit and undo entry are in place. The Fit button's label and
        // tooltip depend on the orientation its row was built with.
        UpdatePropertyPanel();
    }

    /// <summary>
    /// One symbol's art proportions (width over height), taken from the first
    /// symbol image of this reel that has a size.
    /// </summary>
    private double ReelSymbolAspect(int reelIndex)
    {
        // A pinned reel's proportions come from the board - no art required.
        if (_host.BoardReelSymbolAspect is { } aspect && aspect > 0) return aspect;
        // Walks this reel's symbol positions in order and returns width over height for the first
        // uploaded image with a positive pixel height; 80x60 gives 1.333. Math.Max makes the loop
        // try position 0 even when the band reports no symbols.
        var bands = _host.ReelBands;
        for (var s = 0; s < Math.Max(1, bands.SymbolsPerReel); s++)
        {
            var key = (int)bands.SymbolAt(reelIndex, s);
            if (_document.ReelImage(key) is { PixelHeight: > 0 } image)
                return (double)image.PixelWidth / image.PixelHeight;
        }
        // When no symbol has a sized image, symbols are treated as square.
        return 1; // nothing uploaded: assume square symbols
    }

    /// <summary>
    /// Builds the symbol-offset box. Its header, range, tooltip and optional hint all come from
    /// ReelSymbolOffsetRange, using the board's limit.
    /// </summary>
    private void AddReelSymbolOffsetRow(EditorElement vm, ReelElement r)
    {
        // The band's start, in symbols above the centre. The range follows the
        // board's offset limit when one is pinned.
        var limit = _host.BoardReelSymbolOffsetLimit;
        var num = new NumberBox
        {
            Header = ReelSymbolOffsetRange.Header(limit),
            Minimum = ReelSymbolOffsetRange.Minimum(limit), Maximum = ReelSymbolOffsetRange.Maximum(limit),
            Value = ReelSymbolOffsetRange.Clamp(r.SymbolOffset, limit),
            SmallChange = 0.05, LargeChange = 0.25, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        ToolTipService.SetToolTip(num, ReelSymbolOffsetRange.ToolTip(limit));
        // A cleared box reports NaN, which is skipped; other values go to CommitReelSymbolOffset.
        num.ValueChanged += (_, e) => { if (!_suppressPropertyPanel && !double.IsNaN(e.NewValue)) CommitReelSymbolOffset(vm, e.NewValue); };
        PropertyHost.Children.Add(num);
        var hint = ReelSymbolOffsetRange.Hint(limit);
        if (hint is not null) AddHint(hint);
    }

    /// <summary>
    /// Clamps again at commit time. It reads the board's limit afresh rather than using the one
    /// captured when the box was built.
    /// </summary>
    private void CommitReelSymbolOffset(EditorElement vm, double offset)
    {
        if (vm.Source is ReelElement r)
            CommitSource(vm, r with { SymbolOffset = ReelSymbolOffsetRange.Clamp(offset, _host.BoardReelSymbolOffsetLimit) });
    }

    /// <summary>
    /// Commits the requested count with a floor of 1, so 0.5 becomes 1. No upper bound is applied.
    /// </summary>
    private void CommitReelSymbolsInView(EditorElement vm, double requested)
    {
        if (vm.Source is ReelElement r)
            CommitSource(vm, r with { SymbolsInView = Math.Max(1, requested) });
    }

    /// <summary>
    /// Turns a null, empty or whitespace-only string into null, so "  " becomes null. Any other
    /// text is returned as it is, untrimmed.
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
