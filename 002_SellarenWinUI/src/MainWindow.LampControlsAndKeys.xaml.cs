using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Rendering;
using Windows.System;
using WinRT.Interop;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds a lamp element -- line drawings, a lamp picture (backlit,
    /// bulb or cell pieces) or plain colour blocks -- and registers the
    /// per-frame updater that follows the lamp's level.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement BuildLamp(LampElement element)
    {
        // A colour set on the element wins, and a latched lamp falls back to its catalogue colour.
        // An LED binding has no catalogue colour, which leaves the shared lamp-on tone.
        var onBrush = HexColor.Brush(element.OnColour ?? CatalogueColour(element.Lamp), DefaultLampOn);
        var offBrush = HexColor.Brush(element.OffColour, DefaultLampOff);
        double radius = LampPieces.BloomRadius(element);

        // Line drawings win when the element has them and no chaser;
        // when nothing could be built from them the pictures or colour
        // blocks below still serve.
        if (element.Lines is { Count: > 0 } && element.Chaser is null &&
            LampPieces.BuildLines(element, _document.Image(element.OffImage),
                _document.Assets, _cabinetEffects, radius,
                LampGlowColour(element), _pendingUpdaters, _linePreview) is { } painted)
        {
            return painted;
        }
        // Without an on picture, the element becomes a cell panel or a colour block, and its off
        // picture goes unused.
        var onImage = _document.Image(element.OnImage);
        if (onImage is not null)
        {
            var offImage = _document.Image(element.OffImage);
            // The second picture is only looked up when a second lamp is bound.
            var secondImage = element.SecondLamp is not null
                ? _document.Image(element.SecondOnImage)
                : null;
            if (element.Backlit)
            {
                return LampPieces.BuildBacklit(
                    element, onImage, offImage, onBrush, offBrush,
                    _borderDimBrush, _borderLitBrush, _cabinetEffects,
                    radius, LampGlowColour(element), _pendingUpdaters);
            }

            // An overlay sprite bakes the on picture together with its
            // overlay data into the lit picture, delivered asynchronously.
            var overlayPicture = element.OnImage is not null
                && _document.Assets.TryGetValue(element.OnImage, out var ofittedBytes)
                && OverlaySprites.TryOverlay(element, _document.Assets, out var overlayBytes)
                ? OverlaySprites.PictureAsync(ofittedBytes, overlayBytes, element.Overlay)
                : null;
            // A bulb picture only takes the bulb route when it has no cells; a bulb with cells is
            // cut into pieces below.
            if (element.Shape == LampShape.Bulb
                && element.Cells is not { Count: > 0 })
            {
                return LampPieces.BuildBulbImage(
                    element, onImage, offImage, _cabinetEffects, radius,
                    LampGlowColour(element), DimGlowOpacity, _pendingUpdaters,
                    _document.Assets, overlayPicture);
            }

            // A picture with cells is cut into pieces, one per cell.
            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Source = offImage,
            };
            Microsoft.UI.Xaml.FrameworkElement lit = image;
            Action<ImageSource> setSource =
                source => image.Source = source;
            // Cells are only cut when the element has a positive size. Otherwise the whole picture
            // stays one Image, and setSource replaces its source.
            if (element.Cells is { Count: > 0 } &&
                element.Width > 0 && element.Height > 0)
            {
                (lit, setSource) =
                    LampPieces.ImagePieces(element, offImage);
            }
            CabinetEffects.GlowHandle? glow = null;
            // The returned element carries the lit pieces and the halo together.
            Microsoft.UI.Xaml.FrameworkElement returnElement = lit;
            // With a radius of 0 or bloom off, the lit element is returned bare and glow stays
            // null, so SetLit is skipped.
            if (radius > 0 && _cabinetEffects.IsLampBloomEnabled)
            {
                Microsoft.UI.Xaml.Controls.Border io;
                returnElement = CabinetEffects.WrapWithGlow(lit, out io);
                glow = _cabinetEffects.AttachLampGlow(
                    returnElement, io, lit,
                    LampGlowColour(element), radius, element.HaloOpacity ?? 0.85);
                // The halo is cut back to the picture; an explicit glow
                // colour is passed along to tint it.
                CabinetEffects.CutHaloFromPicture(
                    glow, element, _document.Assets, radius,
                    string.IsNullOrEmpty(element.GlowColour)
                        ? null : LampGlowColour(element));
            }
            // The lit picture arrives async: only act on it when that
            // state currently shows; otherwise its switch swaps it in.
            int lastLevel = -1;
            // Until the baked picture arrives, or when there is no overlay, a lit level shows the
            // plain on picture. lastLevel starts at -1, which matches no state key, so the first
            // frame always sets the source.
            ImageSource litSource = onImage;
            LampPieces.WhenBaked(overlayPicture, baked =>
            {
                litSource = baked;
                // Only levels 1 and 2 show the lit picture, so the baked picture is swapped in at
                // once only then. In the off or second-lamp state it waits in litSource for the
                // next switch to a lit level.
                if (lastLevel is 1 or 2) setSource(baked);
            });
            _pendingUpdaters.Add(snapshot =>
            {
                int level = LampPieces.Level(element, snapshot);
                // The second lamp only shows while this lamp is at level 0, so any lit level of
                // this lamp wins. Without a second on picture it never shows.
                bool secondOn = level == 0 && secondImage is not null
                    && snapshot.LampLevel(element.SecondLamp) >= 1;
                // State key 3 stands for the second lamp showing while this lamp is off. It is
                // kept apart from the lamp's own levels, so a switch between off and second-lamp
                // still counts as a change and repaints.
                int stateKey = secondOn ? 3 : level;
                // Frames with no state change touch nothing.
                if (lastLevel == stateKey) return;
                lastLevel = stateKey;
                bool on = level >= 1;
                setSource(on ? litSource : secondOn ? secondImage! : offImage);
                // Level 1 is the dim state: the lit picture at DimGlowOpacity. The off and
                // second-lamp states put opacity back to 1.
                lit.Opacity = level == 1 ? DimGlowOpacity : 1;
                glow?.SetLit(on);
            });
            return returnElement;
        }

        if (element.Cells is { Count: > 0 } &&
            element.Width > 0 && element.Height > 0)
        {
            // A panel of cells sharing the element bounds, lit in the
            // element's on colour and dark in its off colour.
            return LampPieces.BuildPanel(
                element, onBrush, offBrush, _borderDimBrush, _borderLitBrush,
                _cabinetEffects, radius, LampGlowColour(element), DimGlowOpacity,
                _pendingUpdaters);
        }

        return LampPieces.BuildColour(
            element, onBrush, offBrush, _borderDimBrush, _borderLitBrush,
            _cabinetEffects, radius, LampGlowColour(element), DimGlowOpacity,
            _pendingUpdaters, _document.Assets);
    }

    /// <summary>A hopper's motor pulse as a round indicator.</summary>
    private Microsoft.UI.Xaml.FrameworkElement BuildHopper(HopperIndicatorElement element)
    {
        var activeBrush = HexColor.Brush(element.ActiveColour, Windows.UI.Color.FromArgb(255, 0x40, 0xD8, 0x6F));
        var idleBrush = HexColor.Brush(element.IdleColour, DefaultLampOff);
        var indicator = new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = idleBrush };
        // Null matches neither motor state, so the first frame always sets the fill. After that
        // the brush changes only when the motor state does.
        bool? lastMotorOn = null;
        _pendingUpdaters.Add(snapshot =>
        {
            bool on = snapshot.HopperMotorOn(element.HopperIndex);
            if (lastMotorOn == on)
            {
                return;
            }
            lastMotorOn = snapshot.HopperMotorOn(element.HopperIndex);
            // Toggle the fill between active/idle brushes as the motor turns on/off.
            indicator.Fill = snapshot.HopperMotorOn(element.HopperIndex) ? activeBrush : idleBrush;
        });
        return indicator;
    }

    /// <summary>
    /// The payout chute: shows the payouts the platform reports for the
    /// element's board on each frame.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement BuildPayoutChute(PayoutChuteElement element)
    {
        var chute = new PayoutChuteView(element);
        // The platform and board index are read once here, so the updater keeps the platform the
        // host had at build time.
        var platform = _host.Platform;
        int boardIndex = element.BoardIndex;
        _pendingUpdaters.Add(frame => chute.OnPayouts(
            platform.PayoutsFor(frame, boardIndex)));
        return chute;
    }

    /// <summary>
    /// A win plan, credit meter or win bank element. "Segmented" is the
    /// readout's LED look; the numbers themselves are the same per-frame
    /// bindings both ways.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement? BuildStatsPanel(StatsPanelElement element)
    {
        switch (element.Kind)
        {
            case StatsPanelKind.WinPlan:
                // Each win plan element replaces this field, so only the last win plan panel built
                // is refreshed by UpdateCabinet.
                _winPlanPanel = new Sellaren.WinUI.Controls.WinPlanPanel
                {
                    Arrangement = _winPlanArrangement,
                };
                _winPlanRowLamps = element.WinRowLamps;
                _winPlanValueLamps = element.WinRowValueLamps;
                // Forces the next refresh to draw the arrangement's rows.
                _lastDipForWinPlan = 0xFF;
                return _winPlanPanel;
            case StatsPanelKind.CreditMeter:
                if (element.Style == ReadoutStyle.Segmented)
                {
                    return BuildLedDisplay(13, 2, true, 0, element.LedStyle,
                        element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                var creditMeter = new Sellaren.WinUI.Controls.CreditMeterPanel
                {
                    ShowCaption = element.ShowCaption,
                    CaptionText = CreditMeterCaptionText(element),
                    GlowIntensity = SegmentGlowStrength(),
                };
                _pendingUpdaters.Add(
                    snapshot => creditMeter.Update(snapshot));
                return creditMeter;
            case StatsPanelKind.WinBank:
                if (element.Style == ReadoutStyle.Segmented)
                {
                    return BuildLedDisplay(15, 4, true, 2, element.LedStyle,
                        element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                var winBank = new Sellaren.WinUI.Controls.WinBankPanel
                {
                    ShowCaption = element.ShowCaption,
                    CaptionText = WinBankCaptionText(element),
                    GlowIntensity = SegmentGlowStrength(),
                };
                _pendingUpdaters.Add(
                    snapshot => winBank.Update(snapshot));
                return winBank;
        }
        // Any other kind builds nothing, and the caller gets null.
        return null;
    }

    /// <summary>Only a caption the player typed beside the readout; the
    /// element's placed default name gives no caption.</summary>
    private static string? CreditMeterCaptionText(StatsPanelElement element)
    {
        string? name = element.Name?.Trim();
        // The check runs on the trimmed name: " credit METER " gives no caption, while " Bar
        // credits " gives "Bar credits".
        return string.IsNullOrWhiteSpace(name)
            || string.Equals(name, "Credit meter", StringComparison.OrdinalIgnoreCase)
            ? null
            : name;
    }

    /// <summary>
    /// The same rule as the credit meter, with "Win bank" as the default name.
    /// </summary>
    private static string? WinBankCaptionText(StatsPanelElement element)
    {
        string? name = element.Name?.Trim();
        return string.IsNullOrWhiteSpace(name)
            || string.Equals(name, "Win bank", StringComparison.OrdinalIgnoreCase)
            ? null
            : name;
    }

    /// <summary>
    /// The stats bar's standing visibility rule: only over the open layout
    /// outside edit mode, only if the kiosk override or the setting wants it shown.
    /// </summary>
    private void UpdateStatsPanelVisibility()
    {
        // When the kiosk override is set, it replaces the setting either way, including forcing
        // the bar off.
        bool wanted = _kioskStatsOverride ?? _settings.ShowStatsPanel;
        bool show = wanted
            && _layoutOpen && !_editMode;
        StatsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // At most one station panel shows: the one at _visibleStationStatsIndex. An index that
        // matches no panel hides them all.
        for (int i = 0; i < _stationStatsPanels.Count; i++)
            _stationStatsPanels[i].Visibility = show && i == _visibleStationStatsIndex
                ? Visibility.Visible : Visibility.Collapsed;
        // The menu tick follows the preference and the toggle follows actual visibility. In edit
        // mode, or with no layout open, the menu can stay ticked while the toggle is off.
        MenuStatsPanel.IsChecked = wanted;
        StatsPanelToggle.IsChecked = show;
    }

    private void UpdateCabinet(CabinetFrame snapshot, double[] renderPositions, double[] renderVelocities,
        double deltaSeconds, bool updateChrome)
    {
        foreach (var (view, reelIndex) in _reelViewById.Values)
        {
            // Reels whose index falls outside the render arrays are left unmoved. Only
            // renderPositions is bounds-checked, so renderVelocities must be at least as long.
            if (reelIndex >= 0 && reelIndex < renderPositions.Length)
                view.Update(renderPositions[reelIndex], renderVelocities[reelIndex], deltaSeconds);
        }
        foreach (var updaters in _updatersById.Values)
        {
            foreach (var updater in updaters)
            {
                updater(snapshot);
            }
        }
        UpdateBoardWinPlan(snapshot);
        _winPlanPanel?.ApplyLampState(
            (port, mask) => CabinetRenderHelpers.LampLevel(snapshot, port, mask));
        if (_active.StatsPanel is { } statsPanel)
            statsPanel.Update(snapshot, _active.Host?.Platform.Readouts);
        if (_active.IsMasterBox)
        {
            UpdateMasterLinkedStationsReadout();
        }
        // Reels, lamp updaters, the win plan and the stats refresh on every call; learn mode runs
        // only on calls that also update the chrome.
        if (!updateChrome)
        {
            return;
        }
        // Learn mode samples the lamps once per chrome update, counting frames.
        if (_learnModeActive)
        {
            long learnFrame = _learnFrameCounter++;
            // Named lamps are preferred, and the raw lamp array is fed only when it holds exactly
            // 24 entries. With neither, no sample is taken, yet the frame counter still advances
            // and the panel still refreshes.
            if (snapshot.NamedLamps is { Count: > 0 } named)
                _learnMode.FeedNamed(named);
            else if (snapshot.Lamps.Length == 24)
                _learnMode.Feed(snapshot.Lamps, learnFrame);
            UpdateLearnPanel();
        }
    }

    private void UpdateMasterLinkedStationsReadout()
    {
        if (!_isMultiNodeMaster)
        {
            return;
        }

        var stations = _clubStationNumbers;
        // The readout text is rebuilt only when the station list differs from the one last shown.
        if (LinkedStationsUnchanged(stations, _lastLinkedStationNumbers))
        {
            return;
        }

        // An empty list reads "none"; stations 3 and 5 read "Stations linked: 3,5".
        var list = stations.Count == 0
            ? "none"
            : string.Join(",", stations);
        // An int[] list is stored as it is, and any other list is copied to an array for the next
        // comparison.
        _lastLinkedStationNumbers = stations as int[] ?? stations.ToArray();
        StatsPanel.UpdateConnectionStatus("Stations linked: " + list);
    }

    /// <summary>
    /// The comparison is ordered: {1,2} after {2,1} counts as a change.
    /// </summary>
    private static bool LinkedStationsUnchanged(IReadOnlyList<int> stations, int[] lastRendered)
    {
        if (stations.Count != lastRendered.Length)
        {
            return false;
        }

        for (var i = 0; i < stations.Count; i++)
        {
            if (stations[i] != lastRendered[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A lamp's default colour from the board's own catalogue, for a
    /// latched (non-LED) binding.
    /// </summary>
    private string? CatalogueColour(LampBinding binding) =>
        !binding.IsLed
            ? _document.Catalogue.FindLamp(binding.Port, binding.Bit)?.DefaultColour
            : null;

    /// <summary>
    /// A lamp's glow colour -- its glow colour, else its on colour, else the
    /// catalogue's colour for the lamp, else the shared cabinet lamp-on tone.
    /// </summary>
    private Windows.UI.Color LampGlowColour(LampElement element) =>
        HexColor.Parse(element.GlowColour ?? element.OnColour ??
            CatalogueColour(element.Lamp), DefaultLampOn);

    /// <summary>
    /// A player button's light -- its own <c>#RRGGBB</c> field, else the
    /// binding's on colour, else the catalogue's designed colour for the
    /// latch, else the shared cabinet lamp-on tone.
    /// </summary>
    private Windows.UI.Color ButtonGlowColour(ButtonElement element) =>
        HexColor.Parse(element.GlowColour ?? element.LitColour ??
            (element.Lamp is { } lamp ? CatalogueColour(lamp) : null), DefaultLampOn);

    /// <summary>
    /// Whether a latched lamp bit reads as lit, straight off the snapshot's
    /// per-port bitmask.
    /// </summary>
    private static bool IsLampLit(CabinetFrame snapshot, int port, byte mask)
        => CabinetRenderHelpers.IsLatchLit(snapshot.Lamps, port, mask);

    /// <summary>
    /// In a one-window club every station's keyed buttons join the shared
    /// button and coin key maps; the first button on a chord keeps it.
    /// </summary>
    private void AddClubStationKeyBindings()
    {
        if (!_oneWindowClub)
        {
            return;
        }

        foreach (var context in _stationContexts)
        {
            foreach (var element in context.EditorElements)
            {
                if (element.Source is not ButtonElement button)
                {
                    continue;
                }

                var key = button.Key;
                if (key is null)
                {
                    continue;
                }

                // Money-slot buttons go to the coin map and all others to the button map. TryAdd
                // keeps the first button on a chord within each map; later ones on that chord are
                // dropped without notice. The same chord may still sit in both maps.
                if (CabinetRenderHelpers.IsMoneySlot(button))
                {
                    _coinKeyMap.TryAdd((key.Key, key.Modifiers), button);
                }
                else
                {
                    _buttonKeyMap.TryAdd((key.Key, key.Modifiers), button);
                }
            }
        }
    }

    /// <summary>
    /// The running board's own operator buttons (test, service, …), reached
    /// on the keyboard chord the platform gave them. A layout button already
    /// holding the same chord wins.
    /// </summary>
    private void AddBoardServiceKeyBindings()
    {
        // This list is cleared on every call, but _buttonKeyMap is not, so chords placed before
        // this call keep their owners.
        _serviceKeyElements.Clear();
        var inputs = _host?.Platform.ServiceKeyInputs;
        if (inputs is null || inputs.Count == 0)
        {
            return;
        }

        foreach (var (key, input) in inputs)
        {
            var button = new ButtonElement
            {
                Id = "service-key:" + input,
                Name = input,
                Input = input,
                Key = new KeyChord(key.Key, key.Modifiers),
            };
            // Only the button map is checked, so a service key can share a chord already held in
            // the coin map. A service input whose chord is taken is left out of
            // _serviceKeyElements.
            if (_buttonKeyMap.TryAdd((key.Key, key.Modifiers), button))
            {
                _serviceKeyElements.Add(button);
            }
        }
    }

    /// <summary>
    /// The board's panel buttons: one board input per free chord, taken by
    /// the first layout button on that input when there is one, synthesized
    /// otherwise.
    /// </summary>
    private void AddBoardPanelKeyBindings()
    {
        _panelKeyElements.Clear();
        var inputs = _host?.Platform.PanelKeyInputs;
        if (inputs is null || inputs.Count == 0)
        {
            return;
        }

        foreach (var (key, input) in inputs)
        {
            // A chord held in either map keeps its owner, and the board input behind it gets no
            // key.
            if (_buttonKeyMap.ContainsKey((key.Key, key.Modifiers)) ||
                _coinKeyMap.ContainsKey((key.Key, key.Modifiers)))
            {
                continue;
            }

            // The seat's own layout button is preferred, so the key acts as that button. Otherwise
            // a synthesized button carries only the input.
            var button = PanelButtonFor(input, ActiveHost?.KeyboardSeat)
                         ?? new ButtonElement
                         {
                             Id = "panel-key:" + input,
                             Name = input,
                             Input = input,
                         };
            _buttonKeyMap[(key.Key, key.Modifiers)] = button;
            _panelKeyElements.Add(button);
        }
    }

    /// <summary>
    /// The board's takeable coins with no chord of their own, held through
    /// a synthesized coin element so they are pressed exactly like a placed
    /// coin button.
    /// </summary>
    private void AddBoardTakenCoinKeys()
    {
        _takenCoinKeyElements.Clear();
        var coins = _host?.TakenCoins;
        if (coins is null || coins.Count == 0)
        {
            return;
        }

        var placedChords = _editorElements
            .Select(vm => vm.Source)
            .OfType<ButtonElement>();
        foreach (var (coin, chord) in CabinetCoinKeys.Unkeyed(
                     coins,
                     placedChords,
                     key => _buttonKeyMap.ContainsKey(key) || _coinKeyMap.ContainsKey(key)))
        {
            var button = new ButtonElement
            {
                Id = "coin-key:" + coin,
                Name = "Coin " + CoinDenominations.Label(coin),
                Coin = coin,
                Key = chord,
            };
            _coinKeyMap[(chord.Key, chord.Modifiers)] = button;
            _takenCoinKeyElements.Add(button);
        }
    }

    /// <summary>
    /// The platform's alias chords for coin buttons: each free alias chord
    /// reaches the coin button already bound to its canonical chord.
    /// </summary>
    private void AddBoardCoinKeyAliases()
    {
        _coinKeyAliases.Clear();
        var aliases = _host?.Platform.CoinKeyAliases;
        if (aliases is null || aliases.Count == 0)
        {
            return;
        }

        foreach (var (alias, canonical) in aliases)
        {
            var aliasKey = (alias.Key, alias.Modifiers);
            if (_buttonKeyMap.ContainsKey(aliasKey) || _coinKeyMap.ContainsKey(aliasKey))
            {
                continue;
            }
            // An alias whose canonical chord has no coin button is dropped. Otherwise the alias
            // maps to the same button object as its canonical chord, and the pair is recorded
            // below.
            if (!_coinKeyMap.TryGetValue((canonical.Key, canonical.Modifiers), out var button))
            {
                continue;
            }

            _coinKeyMap[aliasKey] = button;
            _coinKeyAliases[aliasKey] = (canonical.Key, canonical.Modifiers);
        }
    }

    /// <summary>
    /// A panel button: the layout button carrying the input on the seat's
    /// own board when a seat is given, else the first one carrying it.
    /// Money slots are passed over.
    /// </summary>
    private ButtonElement? PanelButtonFor(string input, int? seat)
    {
        ButtonElement? fallback = null;
        foreach (var vm in _editorElements)
        {
            if (vm.Source is not ButtonElement button ||
                CabinetRenderHelpers.IsMoneySlot(button) ||
                !string.Equals(button.Input, input, StringComparison.Ordinal))
            {
                continue;
            }

            // A seat match returns at once. Without one, the first matching button is kept, and
            // null comes back when no non-money button carries the input.
            if (seat is { } own && button.BoardIndex == own)
            {
                return button;
            }

            fallback ??= button;
        }

        return fallback;
    }

    /// <summary>
    /// Turns the bound button and coin chords into this window's keyboard
    /// accelerators; chords that cannot become one take the fallback route.
    /// </summary>
    private void RegisterLayoutAccelerators()
    {
        // Order matters here. Layout chords are already in the maps, so they win over every board
        // chord. Service keys claim chords before panel keys, which skip any taken chord. Taken
        // coin keys are added before aliases, because an alias only binds when its canonical chord
        // already has a coin button.
        AddBoardServiceKeyBindings();
        AddBoardPanelKeyBindings();
        AddBoardTakenCoinKeys();
        AddBoardCoinKeyAliases();
        // A chord may repeat across maps; one accelerator per chord.
        var registered = new HashSet<(int Key, int Modifiers)>();
        foreach (var chord in _buttonKeyMap.Keys)
        {
            registered.Add(chord);
        }
        foreach (var chord in _coinKeyMap.Keys)
        {
            registered.Add(chord);
        }

        foreach (var (key, modifiers) in registered)
        {
            // A bare Escape stays with the window.
            if (key == (int)VirtualKey.Escape && modifiers == 0)
            {
                continue;
            }
            // A chord the application uses for its own commands stays there.
            if (KeyChordRules.IsAppChordInPlay(key, modifiers))
            {
                KeyLog.Write(
                    $"layout key 0x{key:X2} modifiers {modifiers} " +
                    "left to the application's own command");
                continue;
            }
            // Only a code that really is a VirtualKey, without modifiers,
            // becomes an accelerator; anything else takes the fallback route
            // so a modified chord never fires on its bare letter.
            if (!Enum.IsDefined(typeof(VirtualKey), (VirtualKey)key) || modifiers != 0)
            {
                _fallbackKeyChords.Add((key, modifiers));
                continue;
            }

            var accelerator = new KeyboardAccelerator
            {
                Key = (VirtualKey)key,
                Modifiers = (VirtualKeyModifiers)(uint)modifiers,
            };
            accelerator.Invoked += OnLayoutKeyAccelerator;
            RootGrid.KeyboardAccelerators.Add(accelerator);
            _layoutAccelerators.Add(accelerator);
        }
    }

    /// <summary>
    /// Outside edit mode, parks keyboard focus on the key sink.
    /// </summary>
    private void FocusKeySink()
    {
        if (_editMode)
        {
            return;
        }
        ParkKeyFocus();
    }

    /// <summary>
    /// In edit mode, parks keyboard focus on the key sink.
    /// </summary>
    internal void ParkKeyFocusWhileEditing()
    {
        if (_editMode)
        {
            ParkKeyFocus();
        }
    }

    /// <summary>
    /// Moves focus to the key sink, but only while this window is in the
    /// foreground, so another window's focus is never taken away.
    /// </summary>
    private void ParkKeyFocus()
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        // Only this window's own handle in front counts. In the background the park is skipped and
        // only logged.
        if (GetForegroundWindow() != hwnd)
        {
            if (FocusLog.Recording)
            {
                FocusLog.Write(
                    $"park skipped: window not in front " +
                    $"(foreground 0x{GetForegroundWindow():X}, this 0x{hwnd:X})");
            }
            return;
        }
        // Focus can be refused; the result is only logged and nothing retries.
        bool took = KeyFocusSink.Focus(FocusState.Programmatic);
        if (FocusLog.Recording)
        {
            FocusLog.Write(
                $"park on key sink: {(took ? "done" : "refused")} " +
                $"(sink loaded {KeyFocusSink.IsLoaded})");
        }
    }

    /// <summary>True when a text box or the listening key capture owns keyboard focus.</summary>
    private bool IsTextEntryFocused()
    {
        var focus = FocusManager.GetFocusedElement(RootGrid.XamlRoot);
        // The listening key capture counts as text entry, so DeliversMachineKey treats keys typed
        // into it the same way.
        return focus is TextBox or RichEditBox or PasswordBox ||
               (focus is not null && ReferenceEquals(focus, _listeningKeyCapture));
    }

    /// <summary>
    /// Whether focus is on a combo box, combo box item or slider.
    /// </summary>
    private bool IsEditorFieldFocused() =>
        FocusManager.GetFocusedElement(RootGrid.XamlRoot) is ComboBox or ComboBoxItem or Slider;

    /// <summary>The pure rule of <see cref="MachineKeyGate"/>, bound to this window's state.</summary>
    private bool DeliversMachineKey(int key, int modifiers) =>
        MachineKeyGate.Delivers(
            key, modifiers, _editMode,
            IsTextEntryFocused(),
            _editMode && IsEditorFieldFocused(),
            MachinesOverlayOpen,
            _editMode && _designer.OutlineOpen);

    /// <summary>
    /// Test switch down-edge: bare T while the window is focused and the gate
    /// allows it. Modifier chords keep reaching the machine's bindings.
    /// </summary>
    private bool TryHandleTestSwitchKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.T)
        {
            return false;
        }
        var chord = ((int)args.Key, (int)KeyChordInput.CurrentModifiers());
        if (!DeliversMachineKey(chord.Item1, chord.Item2))
        {
            return false;
        }
        // The gate is asked with the real modifiers first. A modified T that passes it is then
        // left unhandled, so it reaches the machine's own chord bindings.
        if (chord.Item2 != 0)
        {
            return false;
        }
        // A layout button's chord owns the key.
        if (_buttonKeyMap.ContainsKey(chord) || _coinKeyMap.ContainsKey(chord))
        {
            return false;
        }
        // The switch takes the key only when the emulated board has one to drive.
        if (!BoardHasTestSwitch(ActiveHost))
        {
            return false;
        }
        args.Handled = true;
        // Handled is already set for every qualifying key-down, so repeats while T is held are
        // swallowed too. Only the first down edge presses the switch and stamps the time.
        if (!_testSwitchKeyHeld)
        {
            _testSwitchKeyHeld = true;
            _testSwitchKeyDownAt = DateTime.UtcNow;
            // The down edge presses the switch.
            SetBoardTestSwitch(ActiveHost, true);
        }
        return true;
    }
}
