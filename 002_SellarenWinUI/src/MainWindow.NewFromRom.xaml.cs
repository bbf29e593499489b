/*
 * Builds a searchable lamp picker and runs the flows that turn a ROM, or an already-open machine,
 * into a new layout. The picker is a flyout that lists the board's named lamps. Searching and the
 * check boxes rebuild the list, and while the flyout is open a timer in MachineControl repaints
 * each row's dot from the machine's live lamp levels. New from ROM asks the profiler to sort the
 * ROM into a triage class, then branches: an installed match, a cloned draft, a draft built from
 * scratch, a hand-picked profile.json, or an error. New Layout keeps the launch in
 * _pendingNewLayout until a machine has loaded, then builds the starter on it.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Interop;
using Path = System.IO.Path;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : ILayoutDesignerHost
{
    /// <summary>
    /// Each call builds a new flyout. The pick callback receives LampBinding.Named for a clicked
    /// row, or null from the "(none)" button, which appears only when allowNone is set. board
    /// selects both the named lamps and the usage counts, and a row whose name equals current's
    /// Name gets the accent style.
    /// </summary>
    private void OpenNamedLampPicker(Button anchor, LampBinding? current, bool allowNone, Action<LampBinding?> pick, int board, string? elementId = null)
    {
        // A searchable flyout rather than a combo box; the candidates are made ready when it opens.
        var flyout = new Flyout
        {
            Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
            ShouldConstrainToRootBounds = false,
            // Lets the search box inside take focus when clicked.
            AllowFocusOnInteraction = true
        };
        var searchBox = new TextBox { PlaceholderText = "Search lamp name or address, or paste a reference", HorizontalAlignment = HorizontalAlignment.Stretch, AllowFocusOnInteraction = true, IsTabStop = true };
        var litCheck = new CheckBox { Content = "Show only lit", IsChecked = false };
        var searchPanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        searchPanel.Children.Add(searchBox);
        searchPanel.Children.Add(litCheck);
        // Usage is read once for each picker, and every Refresh reuses this snapshot to decide
        // which rows are ringed as unused.
        var usage = ReadLampUsage();
        var unusedCheck = new CheckBox
        {
            Content = "Unused only",
            IsChecked = false,
        };
        ToolTipService.SetToolTip(unusedCheck, "Only the lamps no element in the layout uses yet.");
        var legend = new TextBlock { FontSize = 11, Foreground = _unusedLampRing, Margin = new Thickness(2, 0, 0, 0) };
        var list = new StackPanel { Spacing = 2 };
        var scroll = new ScrollViewer { MaxHeight = 360, Content = list, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled };
        // Holds one entry per row now listed; the first item is the lamp name. Refresh rebuilds
        // it, and the reading timer repaints only these dots.
        var dots = new List<(string Address, Ellipse Dot)>();
        Microsoft.UI.Dispatching.DispatcherQueueTimer? timer = null;
        // Stop then Start restarts the countdown, so Refresh runs 150 ms after the last keystroke.
        // The timer is assigned further down, before the flyout is shown and so before any
        // TextChanged can arrive.
        searchBox.TextChanged += (_, _) => { timer!.Stop(); timer.Start(); };
        litCheck.Checked += (_, _) => Refresh();
        litCheck.Unchecked += (_, _) => Refresh();
        unusedCheck.Checked += (_, _) => Refresh();
        unusedCheck.Unchecked += (_, _) => Refresh();
        // Fills the list before the panel is assembled, so the flyout opens with rows already in
        // it.
        Refresh();

        var panel = new StackPanel { Spacing = 8, Width = 320 };
        panel.Children.Add(searchPanel);
        panel.Children.Add(unusedCheck);
        panel.Children.Add(legend);
        panel.Children.Add(scroll);
        if (allowNone)
        {
            var none = new Button { Content = "(none) - remove lamp binding", HorizontalAlignment = HorizontalAlignment.Stretch };
            none.Click += (_, _) => { pick(null); flyout.Hide(); };
            panel.Children.Add(none);
        }
        // The last argument is true when there is a current binding whose Name is not zero-length.
        AddLampIdentifySwitch(panel, flyout, elementId, current is { Name: not { Length: 0 } });
        flyout.Content = panel;

        // Debounced: a TextChanged rises on every keystroke, and re-listing on each one lags.
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(150);
        timer.Tick += (_, _) => { timer.Stop(); Refresh(); };
        // Opening starts the live read and Closed stops it. MachineControl keeps one reader, so a
        // second picker also stops the first one's timer.
        flyout.Opening += async (_, _) => await EnsureLampCandidatesAsync();
        flyout.Closed += (_, _) => MachineControl.EndReading();
        flyout.Opened += (_, _) => searchBox.Focus(FocusState.Programmatic);
        flyout.ShowAt(anchor);

        // The board's named lamps as the search and the two filters leave them, one row each.
        void Refresh()
        {
            var named = BoardNamedLamps(board);
            // Applies the search text and the "Show only lit" filter, in the platform's lamp order
            // when a host is present. Each row pairs a lamp name with its level.
            var rows = NamedLampList.Select(named, searchBox.Text, litCheck.IsChecked == true, _host?.Platform.LampOrder);
            // Unused lamps are counted before the "Unused only" filter, so the legend is the same
            // whether that box is ticked or not. For example, 40 named lamps with a search leaving
            // 10, 3 of them unused, gives "3 of 40", because the denominator is every named lamp
            // on the board.
            int unused = rows.Count(row => !usage.UsesName(board, row.Key));
            if (unusedCheck.IsChecked == true) rows = rows.Where(row => !usage.UsesName(board, row.Key)).ToList();
            list.Children.Clear();
            dots.Clear();
            foreach (var (name, level) in rows)
            {
                // A dot starts lit when the level is at least LitThreshold. From then on the
                // reading timer updates it.
                var dot = MakeDot(level >= NamedLampList.LitThreshold);
                dots.Add((name, dot));
                var line = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                line.Children.Add(dot);
                line.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
                var row = new Button { Content = line, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
                if (current?.Name == name) row.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                if (!usage.UsesName(board, name)) MarkUnusedLamp(row);
                // Picking closes the flyout, and Closed then ends the live read.
                row.Click += (_, _) => { pick(LampBinding.Named(name)); flyout.Hide(); };
                list.Children.Add(row);
            }
            legend.Text = $"Ringed: not used in the layout yet ({unused:N0} of {named.Count:N0})";
        }

        // While the picker is open the dots follow the machine's lamps.
        Task EnsureLampCandidatesAsync()
        {
            // A new 150 ms timer for each opening. Every tick reads the board's lamps again and
            // paints each listed dot lit or dim, and a name missing from the reading is painted
            // dim. The work is synchronous, so a completed task is returned.
            var reading = DispatcherQueue.CreateTimer();
            reading.Interval = TimeSpan.FromMilliseconds(150);
            reading.Tick += (_, _) =>
            {
                var named = BoardNamedLamps(board);
                foreach (var (name, dot) in dots)
                    dot.Fill = named.TryGetValue(name, out var level) && level >= NamedLampList.LitThreshold ? _pickerLitFill : _pickerDimFill;
            };
            MachineControl.BeginReading(reading);
            return Task.CompletedTask;
        }
    }

    /// <summary>The live read of the machine's lamps behind the open lamp picker; one at a time.</summary>
    private static class MachineControl
    {
        /// <summary>
        /// Static, so a single reader is shared by every MainWindow in the process.
        /// </summary>
        private static Microsoft.UI.Dispatching.DispatcherQueueTimer? _reading;

        /// <summary>
        /// Any earlier reader is stopped before this one is stored and started, so no more than one
        /// timer ticks at a time.
        /// </summary>
        public static void BeginReading(Microsoft.UI.Dispatching.DispatcherQueueTimer reading)
        {
            EndReading();
            _reading = reading;
            reading.Start();
        }

        public static void EndReading()
        {
            _reading?.Stop();
            _reading = null;
        }
    }

    // ---- ROM → game set

    private async Task NewFromRomAsync(string? droppedRomPath = null)
    {
        // Unsaved changes must be confirmed first. A dropped path skips the file dialog, which
        // starts in the nearest roms folder or else the Layouts folder.
        if (_dirty && !await ConfirmDiscardAsync()) return;
        var path = droppedRomPath ?? FileDialog.PickSingleFile(_hwnd, RomsFolder() ?? LayoutsFolder(),
            ProgramPickerFilters(), "Choose a game ROM", null, 0);
        if (path == null) return;
        // A non-null reason means the file can't become a game set; that reason text is shown as
        // the error.
        var unsupported = Sellaren.Layout.Bundles.ProgramLayouts.UnsupportedReason(path);
        if (unsupported != null)
        {
            await ShowErrorDialogAsync("Could not open game set", unsupported);
            return;
        }
        await OpenProgramOrChooseAsync(path);
    }

    /// <summary>Resolves the install profile for a machine, or returns null (and reports) when it can't.</summary>
    private async Task<(RomProfile Profile, string RawJson, string Note)?> ResolveProfileForRomAsync(
        string fileName, byte[] romBytes, IReadOnlyList<Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerReference> references)
    {
        // Sorts the ROM into a triage class. Known returns the installed draft, or null without a
        // message when either draft part is missing. Unknown and Derivable hand off to the two
        // draft flows. DerivableNotPlayable, Noise and Ambiguous show why and return null, and any
        // other class returns null silently. The Note in the result is a message for the user.
        var result = Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerEngine.Profile(fileName, romBytes, references);
        switch (result.Prove.Class)
        {
            case Sellaren.Core.Profiler.RomTriageClass.Known:
                return result.Draft is null || result.DraftJson is null
                    ? null
                    : (result.Draft, result.DraftJson, $"Matched installed profile {result.Prove.ExactMatch?.Name ?? result.Draft.Name}.");

            case Sellaren.Core.Profiler.RomTriageClass.Unknown:
                return await ResolveSiblingDraftAsync(fileName, romBytes, references, result);

            case Sellaren.Core.Profiler.RomTriageClass.Derivable:
                return await ResolveDerivableIssaAsync(fileName, romBytes, references, result);

            case Sellaren.Core.Profiler.RomTriageClass.DerivableNotPlayable:
                await ShowErrorDialogAsync("Automatic set-up is not available for this ROM",
                    result.Prove.Reason + "\n\nSELLAREN emulates this board family, but it cannot build a starter cabinet " +
                    "for it automatically. Open a ready-made layout for one of these machines from Browse Machines instead.");
                return null;

            case Sellaren.Core.Profiler.RomTriageClass.Noise:
            case Sellaren.Core.Profiler.RomTriageClass.Ambiguous:
                await ShowErrorDialogAsync("ROM cannot be profiled", result.Prove.Reason +
                    "\n\nNew from ROM profiles 32 KB and 16 KB Electrocoin ROMs. For another machine, open " +
                    "its MFME game set (the .gam file beside the ROM) with File > Open.");
                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// The flow for a family match that has a donor. The user chooses to generate, pick a file by
    /// hand, or cancel. The profiler is then run again, with a play test if the user asked for one,
    /// and the counts of findings are shown. The draft is returned only after the user confirms and
    /// both output files are written. Cancel at any step returns null.
    /// </summary>
    private async Task<(RomProfile Profile, string RawJson, string Note)?> ResolveSiblingDraftAsync(
        string fileName,
        byte[] romBytes,
        IReadOnlyList<Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerReference> references,
        Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerResult initialResult)
    {
        var elcId = initialResult.Prove.ElcId ?? "(unknown)";
        var sibling = initialResult.Prove.NearestSibling?.Name ?? "(unknown)";
        var dialog = new ContentDialog
        {
            Title = "No exact profile - draft available",
            Content =
                $"The ROM was identified as game family {elcId}. A draft hardware profile " +
                $"can be generated by cloning curated donor {sibling}, with unverified fields " +
                "flagged. Behaviour may differ from the real machine.",
            PrimaryButtonText = "Generate draft profile",
            SecondaryButtonText = "Pick profile.json manually",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        var answer = await ShowDialogAsync(dialog);
        if (answer == ContentDialogResult.Secondary) return await PickManualProfileAsync(romBytes);
        if (answer != ContentDialogResult.Primary) return null;

        // The play test is offered only when the cloned autoplay map was fully re-pinned;
        // otherwise run stays false and no soak runs.
        var run = false;
        if (initialResult.GeorgeMapFullyRePinned)
        {
            var choice = new ContentDialog
            {
                Title = "Run a short automated play test?",
                Content = "It takes a minute or two, verifies the cloned autoplay map by actually playing the " +
                          "machine, and enables the George autoplay features if it passes. Skipping leaves them disabled.",
                PrimaryButtonText = "Run play test", SecondaryButtonText = "Skip",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot,
            };
            run = await ShowDialogAsync(choice) == ContentDialogResult.Primary;
        }
        var certified = await ProfileRomAsync(fileName, romBytes, references, run);
        if (certified?.Draft is null || certified.DraftJson is null) return null;
        // Findings marked Derived are reported as re-pinned, and those marked Unknown as not
        // determined. Other confidence levels are not counted.
        var derived = certified.Findings.Count(finding => finding.Confidence == Sellaren.Core.Profiler.FindingConfidence.Derived);
        var unresolved = certified.Findings.Count(finding => finding.Confidence == Sellaren.Core.Profiler.FindingConfidence.Unknown);
        var certification = certified.Certification?.Summary ?? "Certification was not completed.";
        var save = new ContentDialog
        {
            Title = "Draft profile result",
            Content = $"{certification} Re-pinned findings: {derived}; not determined: {unresolved}.",
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await ShowDialogAsync(save) != ContentDialogResult.Primary) return null;
        var written = await WriteDraftOutputsAsync(certified);
        // When the files could not be written, the draft is dropped and null returned, so the
        // caller never uses a profile that isn't on disk.
        return written is null
            ? null
            : (certified.Draft, certified.DraftJson, $"Draft profile: {written.Value.ProfilePath}; findings: {written.Value.HtmlPath}.");
    }

    /// <summary>For a recognised game with no curated donor installed: the draft is derived from scratch
    /// rather than cloned.</summary>
    private async Task<(RomProfile Profile, string RawJson, string Note)?> ResolveDerivableIssaAsync(
        string fileName,
        byte[] romBytes,
        IReadOnlyList<Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerReference> references,
        Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerResult initialResult)
    {
        // Follows the same steps as the sibling flow, but with no play-test question: the profiler
        // is always run with runSoak false.
        var elcId = initialResult.Prove.ElcId ?? "(unknown)";
        var dialog = new ContentDialog
        {
            Title = "No curated donor - from-scratch draft available",
            Content =
                $"The ROM was identified as game family {elcId}, but no curated donor from the same game is " +
                "installed. A draft hardware profile will be derived from scratch by probing the ROM " +
                "(board handshake, coin loom, coin inhibit), with the remaining hardware carried as " +
                "unverified lineage defaults. Behaviour may differ from the real machine.",
            PrimaryButtonText = "Generate from-scratch draft",
            SecondaryButtonText = "Pick profile.json manually",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        var answer = await ShowDialogAsync(dialog);
        if (answer == ContentDialogResult.Secondary) return await PickManualProfileAsync(romBytes);
        if (answer != ContentDialogResult.Primary) return null;

        var cert = await ProfileRomAsync(fileName, romBytes, references, runSoak: false);
        if (cert?.Draft is null || cert.DraftJson is null) return null;
        var derived = cert.Findings.Count(finding => finding.Confidence == Sellaren.Core.Profiler.FindingConfidence.Derived);
        var unresolved = cert.Findings.Count(finding => finding.Confidence == Sellaren.Core.Profiler.FindingConfidence.Unknown);
        var certification = cert.Certification?.Summary ?? "Certification was not completed.";
        var save = new ContentDialog
        {
            Title = "From-scratch draft result",
            Content = $"{certification} Derived findings: {derived}; not determined: {unresolved}.",
            PrimaryButtonText = "Continue", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot,
        };
        if (await ShowDialogAsync(save) != ContentDialogResult.Primary) return null;
        var written = await WriteDraftOutputsAsync(cert);
        return written is null
            ? null
            : (cert.Draft, cert.DraftJson, $"From-scratch draft profile: {written.Value.ProfilePath}; findings: {written.Value.HtmlPath}.");
    }

    /// <summary>
    /// Read failures and validation failures each show their own dialog and return null. The
    /// profile is checked against the ROM bytes, with App.ProfileHeals passed along, and the file
    /// text is returned unchanged as RawJson.
    /// </summary>
    private async Task<(RomProfile Profile, string RawJson, string Note)?> PickManualProfileAsync(byte[] romBytes)
    {
        var initialFolder = ProfilesFolder();
        var filters = new[] { ("ROM profile (*.json)", "*.json"), ("All files", "*.*") };
        var pickedPath = FileDialog.PickSingleFile(_hwnd, initialFolder ?? LayoutsFolder(), filters, "Choose a profile.json", null, 0);
        if (pickedPath is null) return null;
        string text;
        try { text = await File.ReadAllTextAsync(pickedPath); }
        catch (Exception fileException)
        {
            await ShowErrorDialogAsync("Could not read profile", fileException.Message);
            return null;
        }
        try
        {
            var profile = BundleProfileLoader.LoadValidated(romBytes, text, App.ProfileHeals);
            return (profile, text, $"Using manually selected profile {Path.GetFileName(pickedPath)}.");
        }
        catch (Exception validationException)
        {
            await ShowErrorDialogAsync("Profile does not match ROM", validationException.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the draft JSON and its HTML findings report side by side under Layouts/profiles,
    /// creating that folder if needed. When the folder or either draft part is missing, it shows a
    /// dialog and returns null instead.
    /// </summary>
    private async Task<(string ProfilePath, string HtmlPath)?> WriteDraftOutputsAsync(
        Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerResult result)
    {
        var layoutsFolder = LayoutsFolder();
        if (layoutsFolder is null || result.Draft is null || result.DraftJson is null)
        {
            await ShowErrorDialogAsync("Could not save draft profile", "The Layouts folder could not be located.");
            return null;
        }
        try
        {
            var outputFolder = Path.Combine(layoutsFolder, "profiles");
            Directory.CreateDirectory(outputFolder);
            var baseName = result.Draft.Name;
            var profilePath = Path.Combine(outputFolder, baseName + ".profile.json");
            var htmlPath = Path.Combine(outputFolder, baseName + ".findings.html");
            var suffix = 2;
            // Both names share one suffix, so the pair stays matched. If Name.profile.json exists,
            // the next try is Name-2.profile.json with Name-2.findings.html, then -3, and so on,
            // until neither file of the pair exists.
            while (File.Exists(profilePath) || File.Exists(htmlPath))
            {
                profilePath = Path.Combine(outputFolder, $"{baseName}-{suffix}.profile.json");
                htmlPath = Path.Combine(outputFolder, $"{baseName}-{suffix}.findings.html");
                suffix++;
            }
            await File.WriteAllTextAsync(profilePath, result.DraftJson);
            Sellaren.Core.Boards.Electrocoin.Harness.Profiler.ProfilerReport.WriteHtml(result, htmlPath);
            return (profilePath, htmlPath);
        }
        catch (Exception writeException)
        {
            await ShowErrorDialogAsync("Could not save draft profile", writeException.Message);
            return null;
        }
    }

    /// <summary>The roms folder, found in the nearest ancestor of the app's directory that has one.</summary>
    private static string? RomsFolder() => FindAncestorFolder("roms");

    /// <summary>
    /// Returns null when the profiles subfolder doesn't exist yet, so the manual picker falls back
    /// to the Layouts folder. This method does not create the folder.
    /// </summary>
    private static string? ProfilesFolder()
    {
        var layouts = LayoutsFolder();
        if (layouts is null) return null;
        var folder = Path.Combine(layouts, "profiles");
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>
    /// Walks upward from the app's base directory, which is itself checked first, to the root, and
    /// returns the first match. From base C:\app\bin it tries C:\app\bin\roms, then C:\app\roms,
    /// then C:\roms.
    /// </summary>
    private static string? FindAncestorFolder(string folderName)
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, folderName);
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>The sound ROM beside <paramref name="romPath"/>: the first .bin whose name mentions snd or
    /// sound. None when there is no such file or it cannot be read.</summary>
    private static (byte[]? Rom, string? FileName) TryReadSoundRom(string romPath)
    {
        // A path with no parent directory, such as a root, yields no sound ROM.
        var folder = Path.GetDirectoryName(romPath);
        if (folder is null) return (null, null);
        // The first matching name returns at once, so a file listed by both patterns is read only
        // once. A read failure ends the search with none rather than trying later candidates.
        foreach (var candidate in Directory.EnumerateFiles(folder, "*.bin")
                                           .Concat(Directory.EnumerateFiles(folder, "*.BIN")))
        {
            var name = Path.GetFileName(candidate);
            if (!(name.Contains("snd", StringComparison.OrdinalIgnoreCase) ||
                  name.Contains("sound", StringComparison.OrdinalIgnoreCase)))
                continue;
            try { return (File.ReadAllBytes(candidate), name); }
            catch { return (null, null); }
        }
        return (null, null);
    }

    // ---- new from scratch

    /// <summary>The name a fresh cabinet carries until the player types their own.</summary>
    private string MachineNameForNewLayout() => _baselineManifest.Name is { Length: > 0 } name ? name : _host.RomName;

    /// <summary>Asks which machine a fresh layout is for, starting beside the current layout when there
    /// is one.</summary>
    private string? PickRomForNewLayout()
    {
        // The starter program filters come first, with "All files" last. The dialog starts beside
        // the current layout when one has been saved, or else at the usual open folder.
        var filters = new List<(string Label, string Pattern)>(Sellaren.Layout.Bundles.ProgramLayouts.StarterProgramFilters())
        {
            ("All files", "*.*"),
        };
        var current = _currentFilePath is { Length: > 0 } file ? Path.GetDirectoryName(file) : null;
        return FileDialog.PickSingleFile(_hwnd, current ?? OpenDialogStartFolder(), filters.ToArray(),
            "Choose the machine this layout is for", null, 0);
    }

    /// <summary>Asks for another layout to take the machine from.</summary>
    private string? PickLayoutForNewLayout() => FileDialog.PickSingleFile(_hwnd, OpenDialogStartFolder(),
        new[] { Sellaren.Layout.Import.ImportPlatforms.OpenFilter, ("All files", "*.*") },
        "Choose a layout to take the machine from", OpenDialogShortcuts(), 0);

    /// <summary>Opens the chosen machine and, once it has loaded, builds the starter layout on it.</summary>
    private async Task NewLayoutOnChosenMachineAsync(string machinePath, Sellaren.Layout.Bundles.NewLayoutLaunch launch)
    {
        // The launch is recorded before the machine opens, so RunStartupNewLayoutAsync, or a
        // relaunched process, can find it. Comparing _layoutLoads before and after tells whether
        // this open loaded a layout; if the count is unchanged, for example 3 before and 3 after,
        // the status line explains and no starter is built.
        OpenLog.Write($"new layout: machine from \"{machinePath}\", {Sellaren.Layout.Bundles.NewLayoutArgument.Format(launch)}");
        _pendingNewLayout = launch;
        var loadCount = _layoutLoads;
        await ValidateAndOpenBundleAsync(machinePath);
        // The machine went away to open its own layout: nothing of THIS window is here to answer.
        if (_relaunching) return;
        // Cleared before the build, so the same launch can't be built a second time when the next
        // load completes.
        _pendingNewLayout = null;
        if (_layoutLoads == loadCount)
        {
            StatusText.Text = $"No new layout was made: {Path.GetFileName(machinePath)} did not open. Open it, then use New Layout again.";
            return;
        }
        await BuildNewLayoutFromLaunchAsync(launch);
    }

    /// <summary>Builds the starter at the launch's size, with its start resolved against the open board's
    /// new-layout choices.</summary>
    private Task BuildNewLayoutFromLaunchAsync(Sellaren.Layout.Bundles.NewLayoutLaunch launch)
    {
        // Choices come from the open board's program layouts and may be null. ResolveStart turns
        // launch.Start into a start against them.
        var choices = Sellaren.Layout.Bundles.ProgramLayouts.For(_baselineManifest.Board)?.NewLayoutChoices;
        return BuildNewLayoutAsync(launch.Width, launch.Height, Sellaren.Layout.Bundles.NewLayoutArgument.ResolveStart(choices, launch.Start));
    }

    /// <summary>The command the window was started with - empty unless File > New Layout swapped a process in.</summary>
    private static Sellaren.Layout.Bundles.NewLayoutLaunch? StartupNewLayout() =>
        Sellaren.Layout.Bundles.NewLayoutArgument.ReadFrom(Environment.GetCommandLineArgs().Skip(1));

    /// <summary>Once a layout has opened: if File &gt; New Layout had been asked for, build the starter the
    /// process swap could not wait for.</summary>
    private async Task RunStartupNewLayoutAsync()
    {
        // Runs once after a layout opens. The pending launch is cleared first, so the build
        // happens at most once, and it is skipped when no layout is open or the window is in kiosk
        // mode.
        if (_relaunching) return;
        if (_pendingNewLayout is not { } launch) return;

        _pendingNewLayout = null;
        if (!_layoutOpen || _kioskMode) { OpenLog.Write("new layout: the launched machine did not open, so no layout was built"); return; }
        OpenLog.Write($"new layout: building {Sellaren.Layout.Bundles.NewLayoutArgument.Format(launch)} on the launched machine");
        await BuildNewLayoutFromLaunchAsync(launch);
    }

    /// <summary>The platform runtime for this open document.</summary>
    private EmulatorHost _host
    {
        // Forwards to the active document, so switching _active changes the host, the cabinet
        // effects and the line preview together.
        get => _active.Host;
        set => _active.Host = value;
    }

    /// <summary>
    /// Reads and writes the active document's cabinet effects, like _host.
    /// </summary>
    private Sellaren.WinUI.Rendering.CabinetEffects _cabinetEffects
    {
        get => _active.CabinetEffects;
        set => _active.CabinetEffects = value;
    }

    /// <summary>
    /// Read-only: the active document owns its line preview.
    /// </summary>
    private Sellaren.WinUI.Rendering.LinePreview _linePreview => _active.LinePreview;
}
