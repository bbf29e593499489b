using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>Edit mode: toggling the editor, the Learn panel, the window title and the dirty state.</summary>
public sealed partial class MainWindow
{
    void RegisterDockSplitters() => _designer.RegisterDockSplitters();

    void InitialiseEditor()
    {
        // F2 is added directly rather than through AddAppKey, so AppChordGate never decides it;
        // only the machines overlay holds it back.
        var resetAccel = new KeyboardAccelerator { Key = Windows.System.VirtualKey.F2 };
        resetAccel.Invoked += (_, args) =>
        {
            // Marked handled before the overlay check, so F2 is consumed even when it does
            // nothing.
            args.Handled = true;
            if (MachinesOverlayOpen) return; // F2 waits while the machines overlay is open.
            ToggleEditMode();
        };
        RootGrid.KeyboardAccelerators.Add(resetAccel);
        RegisterFullscreenAccelerator();
        AddAppKey(Windows.System.VirtualKey.T, Windows.System.VirtualKeyModifiers.Control, () =>
        {
            // Chromeless, Ctrl+T toggles the arcade toolbar; otherwise it flips the toolbar setting.
            if (_arcadeChromeless) ToggleArcadeToolbar(); else SetToolbarShown(!_settings.ShowToolbar);
        });
        AddAppKey(Windows.System.VirtualKey.M, Windows.System.VirtualKeyModifiers.Control, () =>
        {
            if (_arcadeChromeless) ToggleArcadeMenu(); else SetSound(!MenuSound.IsChecked);
        });
        // Ctrl+R resets the emulated machine.
        AddAppKey(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control, () => OnMenuMachineReset(this, new()));
        // Ctrl+Shift+R asks before clearing RAM; Ctrl+R alone resets without asking.
        AddAppKey(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
            () => ConfirmAndClearRamAsync(true));
        AddAppKey(Windows.System.VirtualKey.P, Windows.System.VirtualKeyModifiers.Control, ToggleStatsPanel);
        InitialiseZoomChrome();
        InitialiseEditTools();
        InitialiseFileDrop();
        InitialiseToolbarOverflow();
    }

    void OnEditModeToggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; a null state counts as off.
        if (sender is Microsoft.UI.Xaml.Controls.AppBarToggleButton t) SetEditMode(t.IsChecked == true);
    }

    void ToggleEditMode() => SetEditMode(!_editMode);

    void OnPauseToggled(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.AppBarToggleButton t) SetPaused(t.IsChecked == true);
    }

    void SetEditMode(bool on)
    {
        // Only turning the editor on is refused, so a kiosk window can still always leave Edit
        // mode.
        if (on && _kioskMode) return; // a kiosk window never opens the editor

        _editMode = on;
        EditModeToggle.IsChecked = on;
        UpdateSharedIdBar();
        _designer.UpdateLampSpotEditing();
        if (!on) _designer.ResetOutline();
        // The docks, the overlay and the edit-only toolbar buttons show only in Edit mode.
        var editOnly = on ? Visibility.Visible : Visibility.Collapsed;
        LeftDockPanel.Visibility = editOnly;
        RightDockPanel.Visibility = editOnly;
        LeftDockSplitter.Visibility = editOnly;
        RightDockSplitter.Visibility = editOnly;
        EditOverlay.Visibility = editOnly;
        PauseToggle.Visibility = editOnly;
        SaveButton.Visibility = editOnly;
        RevertButton.Visibility = editOnly;
        GuideSnapToggle.Visibility = editOnly;
        LearnLampBitsToggle.Visibility = editOnly;
        ZoomDropDown.Visibility = editOnly;
        BodyView.EditModeActive = on;
        foreach (var view in _stationViews) view.EditModeActive = on;
        SyncZoomControl();
        ApplyViewModeVisibility();
        ApplyWinPlanHeightForMode();
        UpdatePlayResizeGrip();
        UpdateStatsPanelVisibility();
        // The host-only actions (Clear RAM, Reset, Turbo, Pause, Sound) show outside Edit mode.
        var hostOnly = on ? Visibility.Collapsed : Visibility.Visible;
        foreach (FrameworkElement item in new FrameworkElement[]
            { ClearRamButton, ResetButton, TurboToggle, PlayPauseToggle, GeorgeToggle, SoundToggleButton, HideToolbarButton })
            item.Visibility = hostOnly;
        ApplyToolbarVisibility();
        ApplyTurboAvailability();
        if (!on)
        {
            // Leaving edit mode resumes the machine and drops any held turbo.
            SetPaused(false);
            DropTurbo();
        }
        if (on) StatusText.Text = "Edit mode - click an element to select it.";
        else ShowHostStatus(); // drops edit-only notes carried over from selecting in edit mode
        UpdateEditMenuState(on);
        ApplyLampMatrixMenus(); // the Cabinet menu is in both modes, so it offers the lamp view either way
        UpdateStatusBar();
        if (on) ParkKeyFocusWhileEditing(); else FocusKeySink();
        // Learn mode is switched off on both entry and exit, so Edit mode always starts with an
        // empty Learn panel.
        SetLearnMode(false);
        // Leaving Edit with unsaved changes offers to save them.
        if (!on && _dirty) _ = PromptSaveOnExitEditAsync();
    }

    /// <summary>Leaving Edit mode with unsaved changes: save, discard, or stay.</summary>
    async System.Threading.Tasks.Task PromptSaveOnExitEditAsync()
    {
        var result = await ShowDialogAsync(new ContentDialog
        {
            Title = "Save layout changes?",
            Content = "This layout has unsaved changes.",
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Don't save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        });
        // Cancel changes nothing here: Edit mode stays off and the layout stays dirty, so the
        // title keeps its asterisk.
        if (result == ContentDialogResult.Primary) await SaveAsync();
        else if (result == ContentDialogResult.Secondary)
        {
            // Don't save only clears the flag; the edited cabinet stays on screen, unlike Revert.
            _dirty = false;
            UpdateTitle();
        }
    }

    void SetLearnMode(bool active)
    {
        _learnModeActive = active;
        // The controls are null-checked, so this can run before they exist.
        if (MenuLearnLampBits != null) MenuLearnLampBits.IsChecked = active;
        if (LearnLampBitsToggle != null) LearnLampBitsToggle.IsChecked = active;
        if (!active)
        {
            // Toggles seen in this session would otherwise sit there as the first rows the next
            // time Learn mode turns on.
            _learnMode.Clear();
            _learnFrameCounter = 0;
        }
        if (LearnPanel != null) LearnPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        UpdateLearnPanel();
    }

    void OnLearnLampBitsToggled(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.AppBarToggleButton t) SetLearnMode(t.IsChecked == true);
    }

    void OnMenuLearnLampBits(object sender, RoutedEventArgs e) => SetLearnMode(MenuLearnLampBits.IsChecked);

    /// <summary>Rebuilds the Learn panel from the live toggle sets.</summary>
    void UpdateLearnPanel()
    {
        // Without both controls there is nothing to rebuild into.
        if (LearnTogglesHost == null || LearnHint == null) return;

        // Rebuilt from scratch on every call, so rows never pile up across updates.
        LearnTogglesHost.Children.Clear();
        // Bind is enabled for the same two element types that BindLearnedLamp accepts.
        var canBind = Primary?.Source is LampElement or ButtonElement;
        LearnHint.Text = canBind
            ? "Flash the lamp on the cabinet, then click Bind next to the matching entry."
            : "Select a lamp or button element to enable binding.";

        if (_learnMode.WatchingNamedLamps)
        {
            // Named lamps are listed by slug rather than by port and bit.
            foreach (var entry in _learnMode.RecentNamed)
            {
                var captured = entry;
                AddLearnRow(entry.Slug, entry.Hits, canBind,
                    () => BindLearnedLamp(LampBinding.Named(captured.Slug), captured.Slug));
            }
            // While named lamps are watched, the port and bit list is not shown at all.
            return;
        }

        foreach (var toggle in _learnMode.Recent)
        {
            var captured = toggle;
            // The port prints as two-digit hex and the bit as decimal: port 3, bit 5 gives
            // "0x03.5".
            var address = $"0x{toggle.Port:X2}.{toggle.Bit}";
            AddLearnRow(address, toggle.Hits, canBind, () => BindLearnedLamp(new(captured.Port, captured.Bit), address));
        }
    }

    /// <summary>One Learn-panel row: the address or slug text, its hit count, and its Bind button.</summary>
    void AddLearnRow(string text, int hits, bool canBind, Action bind)
    {
        // The text takes the leftover width; the count and Bind button size to their content.
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Long slugs are cut with an ellipsis, so the count and Bind button stay visible.
        var address = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = text,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var count = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"x{hits}",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.7,
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(count,
            $"Changed state {hits} time(s) while watching.");

        var bindButton = new Microsoft.UI.Xaml.Controls.Button { Content = "Bind", IsEnabled = canBind };
        bindButton.Click += (_, _) => bind();

        Microsoft.UI.Xaml.Controls.Grid.SetColumn(count, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(bindButton, 2);
        row.Children.Add(address);
        row.Children.Add(count);
        row.Children.Add(bindButton);
        LearnTogglesHost.Children.Add(row);
    }

    /// <summary>Writes a learned lamp binding onto the selected lamp or button element.</summary>
    void BindLearnedLamp(LampBinding binding, string description)
    {
        var primary = Primary;
        // With no selection a Bind click does nothing.
        if (primary == null) return;

        switch (primary.Source)
        {
            case LampElement:
                CommitIf(primary, (LampElement s) => s with { Lamp = binding });
                break;
            case ButtonElement:
                CommitIf(primary, (ButtonElement s) => s with { Lamp = binding });
                break;
            // Any other element type leaves without touching the panel or reporting a binding.
            default:
                return;
        }
        UpdatePropertyPanel();
        StatusText.Text = $"Bound to {description}.";
    }

    void MarkDirty()
    {
        // Only ever turns on: anything that redraws the cabinet calls this, and must not wipe out
        // a request for an autosave that is still waiting its turn.
        _autosaveDirty = true;
        // The title is rebuilt only on the clean-to-dirty change, not on every edit.
        if (_dirty) return;
        _dirty = true;
        UpdateTitle();
    }

    void UpdateTitle()
    {
        string title;
        if (!_layoutOpen)
        {
            // With no layout open there is no name, asterisk or markers.
            title = BuildTagPrefix + DebugTagPrefix + "SELLAREN Cabinet";
        }
        else
        {
            var name = DisplayMachineName();
            var draftMarker = LoadedLayoutUsesDraftProfile() ? " [draft profile]" : string.Empty;
            // With name "Demo", unsaved changes and a draft profile this gives "SELLAREN Cabinet -
            // Demo* [draft profile]", after any tag prefixes.
            title = $"{BuildTagPrefix}{DebugTagPrefix}SELLAREN Cabinet - {name}{(_dirty ? "*" : string.Empty)}{draftMarker}{StakeAndPrizeSuffix()}";
        }
        Title = title;
        // The custom title bar text is null-checked, so this can run before it exists.
        if (TitleBarText != null) TitleBarText.Text = title;
        UpdateStatusBar();
    }

    /// <summary>The machine's display name: the .sellaren's own name, else the opened file's base name
    /// (dropping an openable extension); "SELLAREN" when neither is known.</summary>
    string DisplayMachineName()
    {
        var name = _baselineManifest?.Name;
        // A manifest named exactly "Untitled" counts as unnamed; the ordinal comparison keeps
        // "untitled" as a real name.
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Untitled", StringComparison.Ordinal)) return name;
        if (!string.IsNullOrEmpty(_currentFilePath))
        {
            var fileName = Path.GetFileName(_currentFilePath);
            // The name is the file with its openable extension taken off.
            foreach (var extension in Sellaren.Layout.Import.ImportPlatforms.OpenableExtensions)
            {
                // Only the first matching extension is removed, so the list order decides when one
                // extension ends another.
                if (!fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) continue;
                fileName = fileName[..^extension.Length];
                break;
            }
            // A file name that was nothing but the extension leaves an empty name and falls
            // through to "SELLAREN".
            if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
        }
        return "SELLAREN";
    }

    /// <summary>The title's DIP settings suffix, when the open board has a DIP plan.</summary>
    string StakeAndPrizeSuffix()
    {
        // No suffix without a running host, even when the board has a DIP plan.
        if (_host != null && BoardHasDipPlan) return "  -  " + DipSettingsLine();
        return string.Empty;
    }
}
