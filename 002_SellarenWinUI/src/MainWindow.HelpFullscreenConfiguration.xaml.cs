/*
 * Gathers several window features that share the same document and mode flags: developer RAM dumps
 * to a text file, the help window with a shortcut list built from the layout, full screen with a
 * fading exit hint, routing of the Esc key, status bar and edit menu refreshes, and the
 * configuration window. Most methods read `_editMode`, `_kioskMode`, `_isFullscreen` and the key
 * maps, and are safe to call at any time. Configuration changes are worked out on copies of the
 * document's ROM and entry maps. They are committed only after every step succeeds, with a
 * snapshot taken before and after so the whole change undoes as one `ConfigurationAction`. A
 * change of board takes a separate path that saves and may relaunch the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Controls;

namespace Sellaren.WinUI;

// Code-behind here relies on XAML-generated named elements (MenuEdit, MenuInsert, MenuArrange, …).
public sealed partial class MainWindow : ILayoutDesignerHost
{
    private void SetSimulateLowCash(bool on)
    {
        // The field is set first, then the menu tick and the nodes are brought in line, so all
        // three agree whichever caller changes the setting.
        _simulateLowCash = on;
        MenuSimulateLowCash.IsChecked = on;
        ApplySimulateLowCashToNodes(on);
    }

    // Development builds only: writes the machine's RAM next to the executable.
    private void DumpRam()
    {
        // In public release builds this returns at once, writing nothing and leaving the status
        // text as it was.
        if (AppVersionInfo.IsPublicRelease) { return; }
        // The time uses hyphens where a time of day would have colons, since Windows file names
        // cannot contain colons. Two dumps within the same second share a name, and the later one
        // overwrites the earlier.
        var fileName = $"ram_dump_{_host.RomName}_{DateTime.Now:yyyy-MM-ddTHH-mm-ss}.txt";
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        try
        {
            // A board with its own RAM dump writes its diagnostics format. Any other board gets
            // the generic hex dump of battery RAM.
            if (BoardHasRamDump) { DumpBoardDiagnostics(path); }
            else { DumpBatteryRam(path); }
            StatusText.Text = "Wrote " + path;
            // Explorer is only opened after a successful write. If it fails, RevealInExplorer
            // replaces this status text with one that still names the path.
            if (_settings.OpenRamDumpAfterExport) { RevealInExplorer(path); }
        }
        catch (Exception ex)
        {
            // Any failure while dumping ends up here, so the menu command never throws.
            StatusText.Text = "Dump failed: " + ex.Message;
        }
    }

    private void DumpBatteryRam(string path)
    {
        // The snapshot and the cycle count come from one call, so the time printed in the header
        // matches the bytes that follow.
        var (nvram, cycles) = _host.CaptureNvram();
        var text = new StringBuilder();
        text.AppendLine($"RAM dump: {_host.RomName} ({_host.Platform.Board})");
        // Board time is cycles divided by the clock rate. For example, 6,000,000 cycles on a
        // 3,000,000 Hz clock print as 2.000 s.
        text.AppendLine($"Taken {DateTime.Now:dd/MM/yyyy HH:mm:ss}, board time {(double)cycles / _host.Board.ClockHz:F3} s ({cycles:N0} cycles)");
        text.AppendLine($"Battery RAM, {nvram.Length:N0} bytes:");
        // Each row holds EngineerDisplayWidth bytes, and only the last row may be shorter. With a
        // width of 16 and 40 bytes, rows start at 0, 16 and 32 and hold 16, 16 and 8 bytes.
        for (var offset = 0; offset < nvram.Length; offset += EngineerDisplayWidth)
        {
            var count = Math.Min(EngineerDisplayWidth, nvram.Length - offset);
            var row = nvram.AsSpan(offset, count).ToArray();
            // The offset is printed as at least four hex digits, so offsets past 0xFFFF simply
            // grow wider.
            text.Append(offset.ToString("X4", CultureInfo.InvariantCulture)).Append(": ");
            // Each byte takes three characters with its separator, so 48 columns hold 16 bytes.
            // Padding keeps the text column of a short last row aligned with the rows above it.
            text.Append(string.Join(' ', row.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))).PadRight(48));
            text.Append("  ");
            foreach (var b in row)
            {
                // Only printable ASCII from 32 to 126 is shown as characters. Every other byte
                // becomes a dot.
                text.Append(b < 32 || b >= 127 ? '.' : (char)b);
            }
            text.AppendLine();
        }
        // An existing file of the same name is overwritten. Write errors propagate to DumpRam,
        // which reports them.
        File.WriteAllText(path, text.ToString());
    }

    private void RevealInExplorer(string path)
    {
        try
        {
            // The /select switch opens the containing folder with the file highlighted. The path
            // is quoted so that spaces in it survive.
            var startInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true,
            };
            // The process handle is disposed at once, so nothing waits for Explorer.
            using (Process.Start(startInfo)) { }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Wrote {path} (could not open Explorer: {ex.Message})";
        }
    }

    private void OnMenuDevDumpRam(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        DumpRam();
        // Returns keyboard focus to the key sink after the menu command.
        FocusKeySink();
    }

    internal void OpenHelp(string tag = "welcome")
    {
        // In kiosk mode help never opens.
        if (_kioskMode) { return; }
        // Shortcut rows are rebuilt on every call, so the page always reflects the current
        // layout's bindings.
        var shortcuts = BuildLayoutShortcutRows();
        if (_helpWindow == null)
        {
            _helpWindow = new HelpWindow(tag, shortcuts);
            // Clearing the field when the window closes makes the next call build a new window
            // instead of reusing a closed one.
            _helpWindow.Closed += (_, _) => _helpWindow = null;
        }
        else
        {
            // An open help window is reused: it switches page and takes the fresh shortcut list.
            _helpWindow.ShowPage(tag, shortcuts);
        }
        SellarenWindowChrome.ActivateAndRaise(_helpWindow);
    }

    // The layout's own key bindings, sorted by key, for the help window's shortcuts page.
    private IReadOnlyList<LayoutShortcut> BuildLayoutShortcutRows()
    {
        var rows = new List<LayoutShortcut>();
        foreach (var element in _editorElements)
        {
            // Only button elements that have a key chord are listed; elements without a key are
            // skipped. Coin slots are buttons too, so they appear here.
            if (element.Source is ButtonElement button && button.Key is { } chord)
            {
                rows.Add(new LayoutShortcut(KeyChordInput.DescribeChord(chord), LayoutShortcutAction(button)));
            }
        }
        // Rows are ordered by their key text, ignoring case. Two buttons bound to the same keys
        // both stay in the list.
        rows.Sort((a, b) => string.Compare(a.Keys, b.Keys, StringComparison.OrdinalIgnoreCase));
        return rows;
    }

    private string LayoutShortcutAction(ButtonElement button)
    {
        if (CabinetRenderHelpers.IsCoinSlot(button))
        {
            // A coin slot is described by its money legend, or by "Insert coin" when the legend
            // comes back null.
            return "Insert " + (CabinetRenderHelpers.MoneyLegend(button, CoinLabel) ?? "coin");
        }
        // Blank parts are dropped before joining. A caption "Start" with subcaption "Game" gives
        // "Start Game", and "Hold" with a blank subcaption gives "Hold".
        var caption = string.Join(" ", new[] { button.Caption, button.SubCaption }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // With no caption at all, the button's own Button value is shown as text.
        return !string.IsNullOrWhiteSpace(caption) ? caption : button.Button.ToString();
    }

    private void OnMenuHelpDocumentation(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => OpenHelp("welcome");

    private void OnMenuHelpShortcuts(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => OpenHelp("shortcuts");

    private void SetFullscreen(bool on)
    {
        // The flag is set before the helpers below run, because they read `_isFullscreen` to
        // decide what to show.
        _isFullscreen = on;
        MenuFullscreen.IsChecked = on;
        if (on)
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            // In full screen the first grid row shrinks to zero height. Leaving full screen sizes
            // it back to Auto.
            RootGrid.RowDefinitions[0].Height = new GridLength(0);
            ApplyStatusBarVisibility();
            ApplyToolbarVisibility();
            ShowFullscreenHint();
            return;
        }
        AppWindow.SetPresenter(AppWindowPresenterKind.Default);
        RootGrid.RowDefinitions[0].Height = GridLength.Auto;
        ApplyStatusBarVisibility();
        ApplyToolbarVisibility();
        HideFullscreenHint();
    }

    // A short-lived hint on entering full screen, faded out after a moment. Esc is only offered
    // when the layout does not claim it for a button or coin.
    private void ShowFullscreenHint()
    {
        // No hint is shown in kiosk mode, or when the hint element does not exist.
        if (_kioskMode || FullscreenHint == null) { return; }
        var escapeChord = ((int)VirtualKey.Escape, 0);
        // A chord is a key code plus a modifier value, and 0 means plain Esc. Layout bindings
        // count as owning Esc only in play mode; in edit mode the hint always offers Esc.
        var escapeTaken = !_editMode && (_buttonKeyMap.ContainsKey(escapeChord) || _coinKeyMap.ContainsKey(escapeChord));
        FullscreenHintText.Text = escapeTaken ? "Press F11 to exit full screen" : "Press F11 or Esc to exit full screen";
        FullscreenHint.Opacity = 1;
        FullscreenHint.Visibility = Visibility.Visible;
        // Stopping the old timer means entering full screen again quickly restarts the countdown
        // rather than fading too early.
        _fullscreenHintTimer?.Stop();
        // The hint stays fully visible for 2.5 s and then fades over 0.5 s, so it is gone about 3
        // s after entering full screen.
        _fullscreenHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _fullscreenHintTimer.Tick += (_, _) =>
        {
            // The timer fires once; it is stopped and dropped before the fade starts.
            _fullscreenHintTimer?.Stop();
            _fullscreenHintTimer = null;
            var storyboard = new Storyboard();
            var fade = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = new Duration(TimeSpan.FromSeconds(0.5)),
            };
            Storyboard.SetTarget(fade, FullscreenHint);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
            // After the fade the hint is collapsed with its opacity at 0. Both the show and hide
            // paths set opacity back to 1.
            storyboard.Completed += (_, _) => FullscreenHint.Visibility = Visibility.Collapsed;
            storyboard.Begin();
        };
        _fullscreenHintTimer.Start();
    }

    private void HideFullscreenHint()
    {
        // Stopping the timer cancels a fade that has not yet started.
        _fullscreenHintTimer?.Stop();
        _fullscreenHintTimer = null;
        if (FullscreenHint != null)
        {
            FullscreenHint.Visibility = Visibility.Collapsed;
            // Opacity goes back to 1 so the next ShowFullscreenHint starts fully visible.
            FullscreenHint.Opacity = 1;
        }
    }

    internal void RegisterFullscreenAccelerator()
    {
        AddAppKey(VirtualKey.F11, VirtualKeyModifiers.None, () =>
        {
            // F11 toggles full screen except in kiosk mode, where it does nothing.
            if (!_kioskMode) { SetFullscreen(!_isFullscreen); }
        });
        // Esc is always caught at app level, and OnAppEscape decides what it means in the current
        // state.
        AddAppKey(VirtualKey.Escape, VirtualKeyModifiers.None, OnAppEscape);
        RegisterDesktopMachineAccelerator();
    }

    private void OnAppEscape()
    {
        var escapeChord = ((int)VirtualKey.Escape, 0);
        // The board owns Esc when any button or coin is bound to plain Esc.
        var boardOwnsEscape = _buttonKeyMap.ContainsKey(escapeChord) || _coinKeyMap.ContainsKey(escapeChord);
        // EscapeKeyRoute.Decide picks a single action from these flags. Each handled case does one
        // thing and returns, and any other result leaves Esc without effect here.
        switch (EscapeKeyRoute.Decide(boardOwnsEscape, _editMode, IsTextEntryFocused(), _kioskMode, _isFullscreen, _desktopMachine, MachinesOverlayOpen))
        {
            case EscapeKeyAction.CloseMachinesOverlay:
                CloseGallery();
                return;
            case EscapeKeyAction.Board:
                // Forwards Esc to the layout as if its bound button or coin key had been pressed.
                DispatchLayoutChord(escapeChord);
                return;
            case EscapeKeyAction.LeaveFullscreen:
                SetFullscreen(false);
                return;
            case EscapeKeyAction.LeaveDesktopMachine:
                SetDesktopMachine(false);
                return;
            default:
                return;
        }
    }

    internal void UpdateStatusBar()
    {
        // Visibility is applied even on the early returns below.
        ApplyStatusBarVisibility();
        // A multi-node master that is not a one-window club leaves these status texts as they are.
        if (_isMultiNodeMaster && !_oneWindowClub) { return; }
        StatusModeText.Text = _editMode ? "Edit" : "Play";
        if (!_layoutOpen)
        {
            StatusLayoutText.Text = string.Empty;
            StatusRomText.Text = string.Empty;
            return;
        }
        StatusLayoutText.Text = DisplayMachineName();
        // The game file name comes from scanning the document's ROM names, or is null when no
        // document is loaded.
        var gameFile = _document != null ? RomScanner.Scan(_document.Roms.Keys.ToList()).GameFile : null;
        var gameRom = _baselineManifest?.Roms.FirstOrDefault(r => r.Role == RomRole.Game);
        if (gameFile != null || gameRom != null)
        {
            var name = gameFile ?? string.Empty;
            // The hash is cut to its first 8 characters, shorter hashes are shown whole, and a
            // missing hash becomes empty. "game.bin" with hash "a1b2c3d4e5" shows "game.bin
            // [a1b2c3d4]"; a hash with no file name shows " [a1b2c3d4]".
            var hash = gameRom?.Sha256 is { Length: >= 8 } sha ? sha.Substring(0, 8) : gameRom?.Sha256 ?? string.Empty;
            StatusRomText.Text = hash.Length > 0 ? string.Concat(name, " [", hash, "]") : name;
            return;
        }
        StatusRomText.Text = string.Empty;
    }

    internal void UpdateEditMenuState(bool editOn)
    {
        // In play mode the Edit, Insert and Arrange menus disappear entirely, and the edit
        // commands are disabled.
        var visibility = editOn ? Visibility.Visible : Visibility.Collapsed;
        MenuEdit.Visibility = visibility;
        MenuInsert.Visibility = visibility;
        MenuArrange.Visibility = visibility;
        MenuUndo.IsEnabled = editOn;
        MenuRedo.IsEnabled = editOn;
        MenuSelectAll.IsEnabled = editOn;
        MenuPlayEdit.IsChecked = editOn;
        MenuLearnLampBits.IsEnabled = editOn;
        // Leaving edit mode also unticks lamp-bit learning, while entering edit mode leaves it
        // unticked.
        if (!editOn) { MenuLearnLampBits.IsChecked = false; }
        RefreshClipboardMenuState();
        UpdateGroupingMenuState();
    }

    /// <summary>
    /// Event handlers must return void, so the task is awaited inside an async void method.
    /// </summary>
    private async void OnMenuDevCliCommands(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ShowCliCommandsAsync();

    // The headless CLI recipes, ready to paste into PowerShell, filled in for the loaded machine.
    private string BuildCliCommandsText()
    {
        // Placeholders stand in when the checkout root or the loaded machine is unknown, so the
        // text is still complete enough to edit by hand.
        var checkout = CheckoutRootPath ?? "<path to your SELLAREN checkout>";
        var machine = _host?.RomName ?? "<machine>";
        var text = new StringBuilder();
        text.AppendLine("# SELLAREN headless CLI - run in PowerShell");
        text.AppendLine($"cd \"{checkout}\"");
        text.AppendLine();
        text.AppendLine("# Percentage sweep: every drivable ROM x every percentage, all cores");
        text.AppendLine("# -> sweep-results\\sweep-*.html (open in a browser) + .json + .csv");
        text.AppendLine("dotnet run --project src/Sellaren.Cli -c Release -- --sweep --spins 10000");
        text.AppendLine();
        text.AppendLine($"# Percentage sweep: just the loaded ROM ({machine})");
        text.AppendLine($"dotnet run --project src/Sellaren.Cli -c Release -- --sweep {machine} --spins 10000");
        text.AppendLine();
        text.AppendLine("# Soak test: the loaded ROM on its factory DIP");
        text.AppendLine($"dotnet run --project src/Sellaren.Cli -c Release -- --soak {machine} --spins 10000");
        text.AppendLine();
        text.AppendLine("# Soak test: every drivable ROM");
        text.AppendLine("dotnet run --project src/Sellaren.Cli -c Release -- --soak ALL --spins 10000");
        // TrimEnd drops the final line break so the text ends on the last command.
        return text.ToString().TrimEnd();
    }

    // Clipboard editing lives in the designer.
    private IReadOnlyList<LayoutElement> _clipboard => _designer.Clipboard;

    /// <summary>
    /// These members keep the window's call sites unchanged while the designer holds the clipboard
    /// and element state.
    /// </summary>
    private void RegisterClipboardAccelerators() => _designer.RegisterClipboardAccelerators();

    private void CopySelection() => _designer.CopySelection();

    private void CutSelection() => _designer.CutSelection();

    private void PasteClipboard() => _designer.PasteClipboard();

    private void RefreshClipboardMenuState() => _designer.RefreshClipboardMenuState();

    private void AddElements(IReadOnlyList<LayoutElement> records) => _designer.AddElements(records);

    private void OnMenuConfiguration(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Opens the configuration window, or focuses the one already open. The getter and setter
        // let the helper track the single instance, and the window receives ConfigurationContext
        // as a method rather than a built context.
        SellarenWindowChrome.OpenOrFocus<ConfigurationWindow>(
            () => _configurationWindow,
            w => _configurationWindow = w,
            () => new ConfigurationWindow(ConfigurationContext, ApplyConfigurationAsync),
            null);
    }

    private Task<IProgramLayouts> ShowConfigurationForNewProgramAsync(string programPath, IReadOnlyList<ProgramCandidate> candidates) =>
        ConfigurationWindow.ChooseBoardAsync(programPath, candidates);

    private ConfigurationPageContext ConfigurationContext()
    {
        // The manifest is built once and serves both as the manifest and as the source of the
        // board.
        var manifest = BuildCurrentManifest();
        // The ROM and entry maps are copied into new case-insensitive dictionaries, so edits in
        // the window do not touch the document's own maps.
        return new ConfigurationPageContext(
            _document.ProfileJson,
            manifest,
            new Dictionary<string, byte[]>(_document.Roms, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, byte[]>(_document.OtherEntries, StringComparer.OrdinalIgnoreCase),
            manifest.Board,
            _openedProgramPath != null,
            ShowConfigurationView);
    }

    private void ShowConfigurationView(string viewId)
    {
        // The running machine's board gets the first chance to show a view by id. Only when it
        // declines are the two built-in views tried, and any other id is reported in the status
        // bar.
        if (_host != null && _host.TryShowBoardWindow(viewId, this)) { return; }
        switch (viewId)
        {
            case "dip-switches":
                OnMenuCabinetDipSwitches(this, new Microsoft.UI.Xaml.RoutedEventArgs());
                return;
            case "rom-profile-editor":
                OnMenuDevRomProfileEditor(this, new Microsoft.UI.Xaml.RoutedEventArgs());
                return;
            default:
                StatusText.Text = "The running machine has no such window.";
                return;
        }
    }

    // Applies the configuration window's changes as one undoable step; a change of board takes
    // its own route.
    private async Task<bool> ApplyConfigurationAsync(ConfigurationChanges changes)
    {
        // A change of board is compared ordinally and goes through ChangeBoardAsync. Its result is
        // returned, and any other change in the same batch is not applied.
        if (!string.Equals(changes.Board, _workingManifest.Board, StringComparison.Ordinal))
        {
            return await ChangeBoardAsync(changes.Board);
        }
        var profileAfter = changes.ProfileJsonAfter;
        // All work happens on copies of the maps and the manifest, so a failure part way through
        // leaves the document unchanged.
        var roms = new Dictionary<string, byte[]>(_document.Roms, StringComparer.OrdinalIgnoreCase);
        var entries = new Dictionary<string, byte[]>(_document.OtherEntries, StringComparer.OrdinalIgnoreCase);
        var manifest = _workingManifest;
        var notes = new List<string>();
        try
        {
            // The program is replaced first, so the sound and battery steps see the new ROM set
            // and manifest.
            if (changes.ProgramPath is { } programPath)
            {
                (manifest, profileAfter) = await ReplaceProgramAsync(manifest, roms, programPath);
                notes.Add("the program is now " + Path.GetFileName(programPath) + ", with settings made afresh for it");
            }
            if (changes.SoundRomPath is { } soundRomPath)
            {
                var image = RomImage.Load(soundRomPath);
                var scan = RomScanner.Scan(roms.Keys.ToList());
                var stem = Path.GetFileNameWithoutExtension(scan.GameFile ?? "program");
                if (scan.SoundFile is { } oldSound) { roms.Remove(oldSound); }
                // The sound ROM is named after the game file. For example, "game.bin" gives
                // "game-sound.bin", and with no game file the name is "program-sound.bin". Any
                // earlier sound file is removed first so only one remains.
                roms[stem + "-sound.bin"] = image;
                notes.Add("sound ROM " + Path.GetFileName(soundRomPath) + " added (a board with a sound card setting needs it switched on)");
            }
            if (changes.BatteryPath is { } batteryPath)
            {
                // A board with no battery entry throws, and the catch below turns that into an
                // error dialog.
                var entry = ConfigurationPages.BatteryEntry(manifest.Board)
                    ?? throw new InvalidOperationException("This board's battery cannot be added here.");
                entries[entry] = File.ReadAllBytes(batteryPath);
                notes.Add("battery " + Path.GetFileName(batteryPath) + " added");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or InvalidDataException or FormatException or ProgramLayoutException or ArgumentException)
        {
            // Only the listed exception types are shown to the user and return false; any other
            // exception propagates.
            await ShowErrorDialogAsync("The change could not be applied", ex.Message);
            return false;
        }
        if (!string.Equals(changes.Name, manifest.Name, StringComparison.Ordinal))
        {
            manifest = manifest with { Name = changes.Name };
            notes.Add("name changed");
        }
        // The profile is applied straight away when it differs from the document's. It is noted
        // only when the window itself edited it, since a program replacement already has its own
        // note.
        if (profileAfter != null && !string.Equals(profileAfter, _document.ProfileJson, StringComparison.Ordinal))
        {
            ApplyBoardProfileEdit(new BoardProfileEdit(_document.ProfileJson ?? string.Empty, profileAfter, _ => { }));
            if (changes.ProfileJsonAfter != null)
            {
                notes.Add(ConfigurationPages.BoardName(manifest.Board) + " settings changed");
            }
        }
        // Records change through `with`, so a new manifest instance means something changed. The
        // before snapshot is taken ahead of the commit so the undo step restores the old state
        // exactly.
        if (!ReferenceEquals(manifest, _workingManifest) || changes.HasFiles)
        {
            var before = ConfigurationSnapshot.Take(this);
            _workingManifest = manifest;
            Replace(_document.Roms, roms);
            Replace(_document.OtherEntries, entries);
            PushAction(new ConfigurationAction(this, before, ConfigurationSnapshot.Take(this)));
        }
        UpdateTitle();
        StatusText.Text = "Configuration applied: " + string.Join("; ", notes) + ".";
        // When only the name changed, nothing needs reloading and no save is offered.
        if (profileAfter == null && !changes.HasFiles) { return true; }
        await OfferSaveAndReloadAsync(changes.NeedsRelaunch || changes.HasFiles
            ? "These changes alter what the cabinet is built with, which happens when the layout loads."
            : "The program reads its keys and switches when it boots, and the running machine was built from the old settings.");
        return true;
    }

    private async Task<(LayoutManifest Manifest, string ProfileJson)> ReplaceProgramAsync(LayoutManifest manifest, Dictionary<string, byte[]> roms, string programPath)
    {
        // Boards with no program layouts refuse a new program, and the refusal reaches the
        // caller's error dialog.
        var layouts = ProgramLayouts.For(manifest.Board)
            ?? throw new ProgramLayoutException("This board cannot take a new program here.");
        var context = ProgramContext(programPath, null, true) with { ResolveProfile = null };
        // The starter bundle is built on the thread pool to keep the UI responsive.
        var bundle = await Task.Run(() => layouts.StarterFor(programPath, context).Item1);
        // The bundle's own game ROM is preferred. Otherwise the file itself is loaded as the game
        // ROM.
        var gameRom = bundle.GameRom(null) ?? RomImage.Load(programPath);
        return (GameRomReplacement.Apply(manifest, roms, gameRom).Item1, bundle.ProfileJson);
    }

    private async Task<bool> ChangeBoardAsync(string newBoard)
    {
        // Clubs are refused outright, before any work is done.
        if (IsClub)
        {
            await ShowErrorDialogAsync("The board was not changed", "A club's machines cannot change board here; open the station's own layout instead.");
            return false;
        }
        var newName = ConfigurationPages.BoardName(newBoard);
        // An untouched program opened on its own is simply reopened on the new board.
        if (_openedProgramPath is { } programPath && !_history.CanUndo)
        {
            var layouts = ProgramLayouts.For(newBoard);
            if (layouts is { BuildsStarters: true })
            {
                // The board choice is remembered for this program, the configuration window
                // closes, and the program reopens on the new board.
                ProgramChoices.RememberBoard(programPath, newBoard, null);
                _configurationWindow?.Close();
                await OpenProgramAsync(layouts, programPath);
                return true;
            }
        }
        // Any other layout is rebuilt from the document, and the move is worked out off the UI
        // thread.
        var current = LayoutBundle.Rebuild(BuildCurrentManifest(), _document.Assets, _document.Roms, _document.ProfileJson,
            _document.VariantProfiles, _document.OtherEntries, null);
        var context = ProgramContext(null, null, true) with { ResolveProfile = null };
        StatusText.Text = "Working out the move to " + newName + "...";
        var result = await Task.Run(() => BoardChange.Apply(current, newBoard,
            (board, path) => (ProgramLayouts.For(board)
                    ?? throw new ProgramLayoutException("This build has no board '" + board + "' that builds layouts."))
                .StarterFor(path, context).Item1,
            ConfigurationPages.BoardName));
        if (!result.Applied)
        {
            // When the move cannot be applied, the first warning is shown in both the status bar
            // and a dialog.
            StatusText.Text = result.Warnings[0];
            await ShowErrorDialogAsync("The board was not changed", result.Warnings[0]);
            return false;
        }
        // The user sees every warning and can decline, which leaves the layout untouched.
        if (!await ConfirmBoardChangeAsync(newName, result.Warnings))
        {
            StatusText.Text = "The board was not changed.";
            return false;
        }
        var before = ConfigurationSnapshot.Take(this);
        _workingManifest = result.Manifest;
        _document.ProfileJson = result.ProfileJson;
        Replace(_document.OtherEntries, result.OtherEntries);
        // Added ROMs are merged into the existing set; a ROM with the same name is overwritten.
        foreach (var (name, rom) in result.AddedRoms)
        {
            _document.Roms[name] = rom;
        }
        PushAction(new ConfigurationAction(this, before, ConfigurationSnapshot.Take(this)));
        UpdateTitle();
        StatusText.Text = "The layout is now on " + newName + ". Save and reload to run it.";
        // The layout is saved at once. The app relaunches only if the save left it clean and the
        // file is a bundle; otherwise the user reloads it themselves.
        await SaveAsync();
        if (!_dirty && _currentFilePath is { } savedPath && BundleExtensions.IsBundlePath(savedPath))
        {
            RelaunchWith(savedPath);
        }
        return true;
    }

    // Copies first, since the source may be a view over the target.
    private static void Replace(Dictionary<string, byte[]> target, IReadOnlyDictionary<string, byte[]> source)
    {
        // The entries are copied before clearing, because the source may be the target itself and
        // clearing first would lose them.
        var items = source.ToArray();
        target.Clear();
        foreach (var (key, value) in items)
        {
            target[key] = value;
        }
    }

    private void OnAdornerRightTapped(object sender, RightTappedRoutedEventArgs e) => _designer.OnAdornerRightTapped(sender, e);
}
