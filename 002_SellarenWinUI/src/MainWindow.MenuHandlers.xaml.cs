using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Windows.System;
using Sellaren.Core.Storage;
using Sellaren.Layout;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : ILayoutDesignerHost
{
    // The key-down fallback for chords that no accelerator handled: the
    // designer, the test switch, the trackball and the seat/station cycles get
    // the key first; a bound coin chord then inserts its denomination and a
    // bound button chord presses its control. Modifier chords log one line.
    private void OnLayoutKeyDownFallback(object sender, KeyRoutedEventArgs args)
    {
        // The overlay keeps the keys, so this returns without marking the event handled.
        if (MachinesOverlayOpen)
        {
            return;                                          // the overlay owns the keys
        }
        // The designer sees repeats too, through WasKeyDown, and a key it consumes reaches no
        // machine input.
        if (_designer.TryHandleKeyDown(
            (int)args.Key, (int)KeyChordInput.CurrentModifiers(), args.KeyStatus.WasKeyDown))
        {
            args.Handled = true;
            return;
        }
        if (TryHandleTestSwitchKeyDown(args))            // the board-edge input
        {
            return;
        }
        if (TryHandleTrackballKeyDown(args))             // trackball drive + fire
        {
            return;
        }
        if (TryHandleStationCycleKeyDown(args) || TryHandleSeatCycleKeyDown(args))
        {
            return;
        }
        if (_fallbackKeyChords.Count == 0)
        {
            return;
        }
        var chord = ((int)args.Key, (int)KeyChordInput.CurrentModifiers());
        if (!DeliversMachineKey(chord.Item1, chord.Item2))
        {
            return;
        }
        // Only chords with modifiers are logged, bound or not; plain keys log only when they
        // insert or press.
        if (chord.Item2 != 0)
        {
            KeyLog.Write(
                $"key down 0x{chord.Item1:X2} modifiers {chord.Item2}: {(_fallbackKeyChords.Contains(chord) ? "bound" : "not bound")}");
        }
        if (!_fallbackKeyChords.Contains(chord))
        {
            return;
        }
        // Every bound chord is marked handled, including held repeats that insert nothing.
        args.Handled = true;                                 // mark every delivery
        if (_coinKeyMap.TryGetValue(chord, out var coinElement))
        {
            // A held key's repeats insert nothing.
            if (!args.KeyStatus.WasKeyDown)
            {
                KeyLog.Write(
                    $"insert {coinElement.Id} ({((object?)coinElement.Note ?? coinElement.Coin ?? (object?)coinElement.CoinPence)}) from key 0x{chord.Item1:X2} modifiers {chord.Item2}");
                ActiveHost.InsertMoney(ResolveForSeat(coinElement, chord));
            }
        }
        else if (_buttonKeyMap.TryGetValue(chord, out var buttonElement))
        {
            PressButtonFromKey((int)args.Key, ResolveForSeat(buttonElement, chord));
        }
    }

    // A control-key press through the machine's input channel, shared by the
    // key-down fallback and the accelerator path.
    private void PressButtonFromKey(int key, ButtonElement element)
    {
        // Holds are keyed by virtual key alone, so while a key is down, a second chord on that key
        // presses nothing.
        if (_heldButtonKeys.ContainsKey(key))
        {
            return;                                      // a repeat delivery of a held key
        }
        var host = ActiveHost;
        // The host is stored with the press so the release goes to the same host even if
        // ActiveHost changes while the key is held. The time feeds the minimum hold on release.
        _heldButtonKeys[key] = (host, element, DateTime.UtcNow);
        // The seat's unit name, when there is one, is appended to the log line.
        string? seatRole = Rendering.SeatFocus.UnitName(element.BoardIndex, host.PlayerStations);
        string seatSuffix = seatRole != null ? ", " + seatRole : string.Empty;
        // The log shows Input, or else each extension-data entry as "key rawJson" joined by
        // spaces, or else "-".
        string input = element.Input ?? (element.ExtensionData is { Count: > 0 } inputData
            ? string.Join(" ", inputData.Select(kv => $"{kv.Key} {kv.Value.GetRawText()}"))
            : "-");
        KeyLog.Write(
            $"press {element.Id} ({element.Name}, input {input}{seatSuffix}) from key 0x{key:X2}");
        host.PressControl(element);
    }

    // The physical key came up: release the control it pressed, but never
    // sooner than the minimum hold time.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "An async void handler must catch internally: anything that escaped would be an unhandled task fault.")]
    private async void OnLayoutKeyUpFallback(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.T && _testSwitchKeyHeld)  // the board-test key
        {
            // The flag is cleared before the wait, so a second key-up during the delay cannot
            // release the switch twice.
            _testSwitchKeyHeld = false;
            try
            {
                // For example, a 30 ms tap against a minimum of 80 ms waits another 50 ms before
                // the switch opens.
                int tapMs = (int)(DateTime.UtcNow - _testSwitchKeyDownAt).TotalMilliseconds;
                if (tapMs < MinPressHoldMs)
                {
                    await Task.Delay(MinPressHoldMs - tapMs);
                }
                SetBoardTestSwitch(ActiveHost, false);
            }
            catch (Exception ex)
            {
                CrashLog.AppendUnhandled("OnLayoutKeyUpFallback(Test)", ex, null, false, null);
            }
            return;
        }
        if (TryHandleTrackballKeyUp(args))                 // a held direction ends
        {
            return;
        }
        // The coin hold ends on any key-up, whether or not a button was held on that key.
        _heldCoinKeys.Remove((int)args.Key);
        // The entry is removed before the wait, so a fresh press of the same key during the delay
        // is accepted as a new hold.
        if (!_heldButtonKeys.Remove((int)args.Key, out var held))
        {
            return;
        }
        try
        {
            int heldMs = (int)(DateTime.UtcNow - held.PressedAt).TotalMilliseconds;
            if (heldMs < MinPressHoldMs)
            {
                await Task.Delay(MinPressHoldMs - heldMs);
            }
            KeyLog.Write(
                $"release {held.Element.Id} from key 0x{(int)args.Key:X2} after {Math.Max(heldMs, MinPressHoldMs)} ms");
            // The release goes to the host that took the press, not to the current ActiveHost.
            held.Host.ReleaseControl(held.Element);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnLayoutKeyUpFallback", ex, null, false, null);
        }
    }

    // Releases every machine-control press still held by a key: the test
    // switch, the trackball, and the held control keys.
    private void ReleaseHeldButtonKeys()
    {
        if (_testSwitchKeyHeld)
        {
            _testSwitchKeyHeld = false;
            SetBoardTestSwitch(ActiveHost, false);
        }
        ReleaseTrackballKeys();                            // drives + the fire channel
        // These releases are immediate, with no minimum hold.
        foreach (var held in _heldButtonKeys.Values)
        {
            var (host, element, _) = held;
            host.ReleaseControl(element);
        }
        // The map is cleared after the loop so it is not changed while being enumerated.
        _heldButtonKeys.Clear();
        _heldCoinKeys.Clear();
    }

    // A layout chord arriving through its keyboard accelerator.
    private void OnLayoutKeyAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        if (!DeliversMachineKey((int)sender.Key, (int)sender.Modifiers))
        {
            return;
        }
        // The chord is consumed here, and unbound chords are consumed too once they pass the
        // delivery gate.
        args.Handled = true;
        DispatchLayoutChord(((int)sender.Key, (int)sender.Modifiers));
    }

    private void DispatchLayoutChord((int, int) chord)
    {
        // Key focus is parked before the chord acts, so later keys keep reaching the key sink.
        ParkKeyFocus();
        if (_coinKeyMap.TryGetValue(chord, out var coinElement))
        {
            int chordVk = chord.Item1;
            // The accelerator path has no WasKeyDown, so a coin key inserts once until its key-up
            // removes it from the set. The set is keyed by virtual key only.
            if (_heldCoinKeys.Add(chordVk))
            {
                KeyLog.Write(
                    $"insert {coinElement.Id} ({((object?)coinElement.Note ?? coinElement.Coin ?? (object?)coinElement.CoinPence)}) from accelerator 0x{chord.Item1:X2} modifiers {chord.Item2}");
                ActiveHost.InsertMoney(ResolveForSeat(coinElement, chord));
            }
        }
        else if (_buttonKeyMap.TryGetValue(chord, out var buttonElement))
        {
            PressButtonFromKey(chord.Item1, ResolveForSeat(buttonElement, chord));
        }
    }

    // MenuBarItems can take focus after a pointer click, and the key gestures
    // would then land on the bar; a focused bar item parks focus back on the
    // key sink.
    private void GuardMenuBarFocus()
    {
        foreach (var item in MainMenuBar.Items)
        {
            item.GotFocus += OnMenuBarItemGotFocus;
        }
    }

    // Outside edit mode, with a layout open and no popup showing, a menu bar
    // item that still holds focus a beat later gives it back to the key sink.
    private void OnMenuBarItemGotFocus(object sender, RoutedEventArgs e)
    {
        // The check is deferred at low priority, so focus is taken back only if the bar item still
        // holds it once the current input has settled.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            // With no XamlRoot there is no focus to inspect.
            if (_editMode || !_layoutOpen || RootGrid.XamlRoot == null)
            {
                return;
            }
            // Focus is left alone while a menu flyout or any other popup is open, so an open menu
            // keeps working.
            if (VisualTreeHelper.GetOpenPopupsForXamlRoot(RootGrid.XamlRoot).Count > 0)
            {
                return;
            }
            if (FocusManager.GetFocusedElement(RootGrid.XamlRoot) is MenuBarItem)
            {
                FocusKeySink();
            }
        });
    }

    // ------------------------------------------------------- Native menus
    private void OnMenuFileNew(object sender, RoutedEventArgs e) => _ = NewLayoutAsync();
    /// <summary>
    /// These file commands run without being awaited; their tasks are discarded.
    /// </summary>
    private void OnMenuFileOpen(object sender, RoutedEventArgs e) => _ = OpenAsync();
    private void OnMenuFileNewFromRom(object sender, RoutedEventArgs e) => _ = NewFromRomAsync(null);
    private void OnMenuFileSave(object sender, RoutedEventArgs e) => _ = SaveAsync();
    private void OnMenuFileSaveAs(object sender, RoutedEventArgs e) => _ = SaveAsAsync();
    private void OnMenuFileCloseLayout(object sender, RoutedEventArgs e) => CloseLayoutCommand();
    private void OnMenuFileExit(object sender, RoutedEventArgs e) => App.Current.Exit();
    private void OnMenuEditUndo(object sender, RoutedEventArgs e) => Undo();
    private void OnMenuEditRedo(object sender, RoutedEventArgs e) => Redo();
    private void OnMenuEditSelectAll(object sender, RoutedEventArgs e) => SelectAll();
    private void OnMenuEditCut(object sender, RoutedEventArgs e) => CutSelection();
    private void OnMenuEditCopy(object sender, RoutedEventArgs e) => CopySelection();
    private void OnMenuEditPaste(object sender, RoutedEventArgs e) => PasteClipboard();
    private void OnMenuEditDuplicate(object sender, RoutedEventArgs e) => DuplicateSelected();
    private void OnMenuEditDelete(object sender, RoutedEventArgs e) => DeleteSelected();
    private void OnMenuEditGroup(object sender, RoutedEventArgs e) => GroupSelected();
    private void OnMenuEditUngroup(object sender, RoutedEventArgs e) => UngroupSelected();
    private void OnMenuEditCopyFormat(object sender, RoutedEventArgs e) => _designer.CopyFormatCommand("Edit menu");
    private void OnMenuEditPasteFormat(object sender, RoutedEventArgs e) => _designer.PasteFormatCommand("Edit menu");
    private void OnMenuEditPasteGlow(object sender, RoutedEventArgs e) => PasteGlow();
    private void OnMenuEditLock(object sender, RoutedEventArgs e) => LockSelection();
    private void OnMenuEditUnlockAll(object sender, RoutedEventArgs e) => _designer.UnlockAll();
    private void OnMenuViewPlayEdit(object sender, RoutedEventArgs e) => SetEditMode(MenuPlayEdit.IsChecked);
    private void OnMenuViewFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(MenuFullscreen.IsChecked);

    // View > Stats panel.
    private void OnMenuViewStatsPanel(object sender, RoutedEventArgs e)
    {
        SetStatsPanelShown(MenuStatsPanel.IsChecked);
        // Each menu toggle returns focus to the key sink, so game keys work straight after a menu
        // click.
        FocusKeySink();                 // the game keeps the keys afterwards
    }

    // The game screen's own stats panel toggle.
    private void OnStatsPanelToggled(object sender, RoutedEventArgs e)
    {
        SetStatsPanelShown(StatsPanelToggle.IsChecked.GetValueOrDefault());
        FocusKeySink();
    }

    /// <summary>
    /// In kiosk mode the override wins. Until one is set, the saved setting is used.
    /// </summary>
    private void ToggleStatsPanel() =>
        SetStatsPanelShown(!(_kioskStatsOverride ?? _settings.ShowStatsPanel));

    // The one toggle path: a kiosk keeps the choice as an in-memory override,
    // otherwise it is saved in the settings.
    private void SetStatsPanelShown(bool on)
    {
        // A kiosk choice lives in memory only and never reaches the saved settings.
        if (_kioskMode)
        {
            _kioskStatsOverride = on;
            UpdateStatsPanelVisibility();
            return;
        }
        _settings.ShowStatsPanel = on;
        SaveSettings();
        UpdateStatsPanelVisibility();
    }

    // View > Show toolbar: persisted in the settings.
    private void SetToolbarShown(bool on)
    {
        _settings.ShowToolbar = on;
        SaveSettings();
        MenuShowToolbar.IsChecked = on;
        ApplyToolbarVisibility();
    }

    // The toolbar row collapses unless the chrome gates allow it.
    private void ApplyToolbarVisibility()
    {
        // Chromeless arcade mode uses its own flag and ignores every other gate. Elsewhere, edit
        // mode shows the toolbar even when the setting is off.
        bool show = _arcadeChromeless
            ? _arcadeToolbarShown
            : !_isFullscreen && !_kioskMode && !_desktopMachine && (_editMode || _settings.ShowToolbar);
        // Row 1 is the toolbar row; reordering the grid rows in XAML breaks this index.
        RootGrid.RowDefinitions[1].Height = show ? GridLength.Auto : new GridLength(0);
    }

    // The status line's gates: not fullscreen, not kiosk, not chromeless, not
    // a desktop machine, and not a multi-node master's strip.
    private void ApplyStatusBarVisibility()
    {
        // A multi-node master hides its status line unless it runs the one-window club.
        bool masterStrip = _isMultiNodeMaster && !_oneWindowClub;
        bool show = !_isFullscreen && !_kioskMode   // kiosk has no chrome
            && !_arcadeChromeless
            && !_desktopMachine
            && !masterStrip;
        // Row 4 is the status line row.
        RootGrid.RowDefinitions[4].Height = show ? GridLength.Auto : new GridLength(0);
    }

    private void OnMenuViewShowToolbar(object sender, RoutedEventArgs e)
    {
        SetToolbarShown(MenuShowToolbar.IsChecked);
        FocusKeySink();
    }

    // Always on top: persisted in the settings and mirrored by the menu check.
    private void SetAlwaysOnTop(bool on)
    {
        _settings.AlwaysOnTop = on;
        SaveSettings();
        MenuAlwaysOnTop.IsChecked = on;
        ApplyAlwaysOnTop();
    }

    // The persisted preference, for dialogs that must seat themselves
    // correctly.
    internal bool IsAlwaysOnTop => _settings.AlwaysOnTop;

    // The main window and its secondary windows follow the setting.
    private void ApplyAlwaysOnTop()
    {
        if (AppWindow.Presenter is OverlappedPresenter o)
        {
            o.IsAlwaysOnTop = _settings.AlwaysOnTop;
        }
        SellarenWindowChrome.SetSecondaryWindowsAlwaysOnTop(_settings.AlwaysOnTop);
    }

    private void OnMenuViewAlwaysOnTop(object sender, RoutedEventArgs e)
    {
        SetAlwaysOnTop(MenuAlwaysOnTop.IsChecked);
        FocusKeySink();
    }

    private void OnHideToolbarClick(object sender, RoutedEventArgs e)
    {
        SetToolbarShown(false);
        FocusKeySink();
    }

    private void OnMenuViewLampMatrix(object sender, RoutedEventArgs e)
    {
        // A sender that is not a toggle item flips the current state.
        SetLampMatrix(sender is ToggleMenuFlyoutItem checkedItem ? checkedItem.IsChecked : !_lampMatrixShown);
        FocusKeySink();
    }

    private async void OnMenuMachineClearRam(object sender, RoutedEventArgs e)
    {
        await ConfirmAndClearRamAsync(true, null);
    }

    private void OnMenuMachineReset(object sender, RoutedEventArgs e)
    {
        // A reset also clears turbo and the low-cash simulation.
        DropTurbo();
        SetSimulateLowCash(false);
        ActiveHost.Reset();
        FocusKeySink();
    }

    // Machine > Show Save File: flush the battery file, then reveal it in
    // Explorer.
    private void OnMenuMachineShowSaveFile(object sender, RoutedEventArgs e)
    {
        // The battery is flushed first, so a file from play that was not yet saved exists before
        // the check.
        _host.SaveBatteryNow();
        var path = _host.BatteryPath;
        if (File.Exists(path))
        {
            RevealInExplorer(path);
            StatusText.Text = $"Battery file: {path}";
        }
        else
        {
            StatusText.Text = "No battery file yet - play a game first.";
        }
        FocusKeySink();
    }

    // ------ Battery snapshots ------
    // Machine > Snapshots opens the manager; its save and restore gestures are
    // handed back to this window.
    private void OnMenuMachineSnapshots(object sender, RoutedEventArgs e)
    {
        SellarenWindowChrome.OpenOrFocus(
            () => _snapshotsWindow,
            w => _snapshotsWindow = w,
            () => new SnapshotsWindow(
                _host, DisplayMachineName(), OnSnapshotSave, OnSnapshotRestore,
                OnSaveStateSave, OnSaveStateRestore));
        FocusKeySink();
    }

    // The manager's named capture, with the meter stats in its header.
    private BatterySnapshot OnSnapshotSave(string name)
    {
        var (plays, winnings) = _host.CaptureMeterState();
        var stats = new SnapshotStats
        {
            GamesPlayed = plays,
            WinningsTenP = winnings,
        };
        // With no diagnostics panel, the stats hold only the two meter values.
        _diagnosticsPanel?.CaptureTracking(stats);
        // The store picks the snapshot path, and the host writes the battery image there.
        var snap = BatterySnapshotStore.Create(_host.BatteryPath, name, stats);
        _host.SaveBatterySnapshot(snap.BatteryPath);
        StatusText.Text = $"Snapshot saved: {name}.";
        return snap;
    }

    // The manager's restore: the host swaps in the snapshot off the UI thread.
    private async Task<string?> OnSnapshotRestore(BatterySnapshot snapshot)
    {
        DropTurbo(); // the acceleration must not survive the swap
        // The host is captured once, so the background restore and the work after it use the same
        // host.
        var host = _host;
        var stats = BatterySnapshotStore.ReadStats(snapshot);
        // A snapshot with no readable stats restores its meters as zero.
        var error = await Task.Run((() => host.RestoreBatterySnapshot(
            snapshot.BatteryPath, stats?.GamesPlayed ?? 0, stats?.WinningsTenP ?? 0L)));
        // A non-null string means the restore failed. Diagnostics tracking is left untouched and
        // the message goes to both the status line and the manager.
        if (error != null)
        {
            StatusText.Text = error;
            return error;
        }
        // Without saved stats, tracking is relaunched instead of rolled back.
        if (stats != null)
        {
            _diagnosticsPanel?.RestoreTracking(stats);
        }
        else
        {
            _diagnosticsPanel?.RelaunchTracking();
        }
        StatusText.Text = "Machine rolled back to a saved snapshot.";
        return $"Restored \"{snapshot.Name}\". The machine restarts on it; "
            + "one that power-cycles to restore takes a moment to come back.";
    }

    private SaveState OnSaveStateSave(string name)
    {
        var (plays, winnings) = _host.CaptureMeterState();
        var stats = new SnapshotStats
        {
            GamesPlayed = plays,
            WinningsTenP = winnings,
        };
        _diagnosticsPanel?.CaptureTracking(stats);
        // The header is created before the state is captured and written, so a failed write has to
        // remove it again.
        var info = SaveStateStore.Create(
            _host.BatteryPath, name, _host.RomSha, _host.RomName,
            spinIndex: stats.GamesPlayed, stats: stats);
        byte[] blob = _host.CaptureSaveState();
        try
        {
            AtomicFile.WriteAllBytes(info.StatePath, blob);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The header must not stay listed for a state that was not written.
            SaveStateStore.Delete(info);
            StatusText.Text = $"Save state failed: {ex.Message}";
            return info;
        }
        StatusText.Text = $"Save state saved: {name}.";
        return info;
    }

    private async Task<string?> OnSaveStateRestore(SaveState state)
    {
        DropTurbo(); // the acceleration must not survive the swap
        var host = _host;
        // The machine is paused for the read and the restore and resumed on every exit path,
        // including errors and early returns.
        host.Paused = true;
        try
        {
            var info = SaveStateStore.ReadInfo(state);
            // A missing header or missing stats restores the meters as zero.
            int gamesPlayed = info?.Stats?.GamesPlayed ?? 0;
            long winningsTenP = info?.Stats?.WinningsTenP ?? 0L;
            byte[] blob;
            try
            {
                blob = File.ReadAllBytes(state.StatePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                string unreadable = $"Could not read the save-state file: {ex.Message}";
                await ShowRestoreErrorAsync(unreadable);
                return unreadable;
            }
            // The restore runs off the UI thread, while the dialogs and the status text stay on
            // it.
            string? error = await Task.Run((() => host.RestoreSaveState(
                blob, gamesPlayed, winningsTenP)));
            if (error != null)
            {
                await ShowRestoreErrorAsync(
                    $"This save state does not match the current machine.\n\n{error}");
                return $"Not restored: {error}";
            }
            if (info?.Stats != null)
            {
                _diagnosticsPanel?.RestoreTracking(info.Stats);
            }
            else
            {
                _diagnosticsPanel?.RelaunchTracking();
            }
            StatusText.Text = "Machine restored to the saved state.";
            return $"Restored the machine to \"{state.Name}\".";
        }
        finally
        {
            host.Paused = false;
        }
    }

    // The Settings window: one at a time, re-opened focused.
    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        SellarenWindowChrome.OpenOrFocus(
            () => _settingsWindow,
            w => _settingsWindow = w,
            () => new SettingsWindow(
                _settings, _arcadeChild,
                ApplyGeorgeDriftStop, ApplyGeorgeSpinStop,
                ApplyMachineSoundState, ApplyDeveloperToolsVisibility, ApplyEmulateHopperLevels,
                ApplyVisualEffects, ApplyGlassReflection, ApplySaveGameStateOnFinish,
                ApplyPacDriveSettings, _host.Platform.SettingsPage,
                ApplyBoardSettings,
                CreateSettingsHooks()));
    }

    private void OnMenuMachineSound(object sender, RoutedEventArgs e)
    {
        SetSound(MenuSound.IsChecked);
        FocusKeySink();
    }

    private void OnMenuDevTurbo(object sender, RoutedEventArgs e)
    {
        SetTurbo(MenuTurbo.IsChecked);
        FocusKeySink();
    }

    private void OnMenuMachinePause(object sender, RoutedEventArgs e)
    {
        SetPaused(MenuPause.IsChecked);
        FocusKeySink();
    }

    private void OnMenuMachineGeorge(object sender, RoutedEventArgs e)
    {
        SetGeorge(MenuGeorge.IsChecked);
        FocusKeySink();
    }

    // Every node owns a full emulator, so the master's handlers apply their
    // change to all node hosts.
    private void BroadcastToAllNodes(Action<EmulatorHost> apply)
    {
        foreach (var host in AllNodeHosts())
        {
            apply(host);
        }
    }

    private void SetTurbo(bool on)
    {
        // Each host gets the change first, and then every toggle surface mirrors it.
        BroadcastToAllNodes(host => host.Turbo = on);
        TurboToggle.IsChecked = on;
        MenuTurbo.IsChecked = on;
    }

    private void SetPaused(bool on)
    {
        // Pause has three surfaces, and all three must agree.
        BroadcastToAllNodes(host => host.Paused = on);
        PlayPauseToggle.IsChecked = on;
        MenuPause.IsChecked = on;
        PauseToggle.IsChecked = on;
    }

    private void SetSound(bool on)
    {
        BroadcastToAllNodes(host => host.SoundEnabled = on);
        SoundToggleButton.IsChecked = on;
        MenuSound.IsChecked = on;
    }

    private void SetGeorge(bool on)
    {
        // An uncertified machine is disengaged anyway, and both toggles are unchecked, because the
        // click that got here has already checked one of them.
        if (on && !ActiveHost.AutoplayCertified)
        {
            ActiveHost.DisengageAutoplay();
            GeorgeToggle.IsChecked = false;
            MenuGeorge.IsChecked = false;
            StatusText.Text = $"{ActiveHost.ModelName} is not certified for George autoplay.";
            // Logs whether the document and startup profiles carry an
            // autoplay block.
            var profile = _document.ProfileJson;
            KeyLog.Write(
                $"George refused on '{ActiveHost.ModelName}': board {_document.Manifest.Board}, {ActiveHost.AutoplayDiagnostic}; " +
                $"document profile {(profile == null ? "none" : profile.Contains("\"autoplay\"", StringComparison.Ordinal) ? "has autoplay" : "no autoplay")}; " +
                $"startup profile {(_startupProfileJson == null ? "none" : _startupProfileJson.Contains("\"autoplay\"", StringComparison.Ordinal) ? "has autoplay" : "no autoplay")}");
            return;
        }
        if (on)
        {
            ActiveHost.EngageAutoplay();
        }
        else
        {
            ActiveHost.DisengageAutoplay();
        }
        GeorgeToggle.IsChecked = on;
        MenuGeorge.IsChecked = on;
    }

    // Mirrors the host's autoplay state on both surfaces.
    private void SyncGeorgeToggle()
    {
        bool engaged = ActiveHost.AutoplayEngaged;
        GeorgeToggle.IsChecked = engaged;
        MenuGeorge.IsChecked = engaged;
    }

    private void SetLampMatrix(bool show)
    {
        _lampMatrixShown = show;
        MenuLampMatrix.IsChecked = show;
        MenuViewLampMatrix.IsChecked = show;
        LampMatrixPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            // The boards are refreshed only when the panel is shown.
            RefreshLampMatrixBoards();
        }
        ApplyLampMatrixMenus();
    }

    private void OnMenuDevSimulateLowCash(object sender, RoutedEventArgs e)
    {
        SetSimulateLowCash(MenuSimulateLowCash.IsChecked);
        FocusKeySink();
    }
}
