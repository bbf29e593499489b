/*
 * Lets the user edit one layout's configuration, or pick a board at first run, in two modes set by
 * which constructor ran. In layout mode, Load fills the controls from a context, every edit
 * restarts a 250 ms timer whose tick runs Validate, and Validate sets whether Apply and OK are
 * enabled. ApplyAsync then packs the edits into a ConfigurationChanges, awaits the save callback,
 * and either closes or reloads from a fresh context. In first-run mode, ChooseBoardAsync returns a
 * task that the Start button completes with the picked board, or any close completes with null.
 * Both modes share Root for the scrolling frame with a fixed button row, and Prepare for sizing
 * and centring.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Interop;
using WinRT.Interop;

namespace Sellaren.WinUI;

/// <summary>The configuration window: shared General rows, then the board's own settings.</summary>
/// <remarks>
/// One window for every layout. Apply validates the whole window and saves once; OK does the same and closes. Choosing
/// another board hides the current board's section and hands the move to the save callback. In first-run mode the
/// window lists the boards that can start from a program and hands back the one picked.
/// </remarks>
internal sealed class ConfigurationWindow : Window
{
    private readonly TextBox _name = new() { Header = "Name", MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _board = new() { Header = "Board", MinWidth = 320 };
    /// <summary>
    /// Filled by OnBoardChanged with a sentence on what Apply will do for the board now selected.
    /// </summary>
    private readonly TextBlock _boardNote = ConfigurationControls.Caption(string.Empty);
    private readonly StackPanel _files = new() { Spacing = 4 };
    /// <summary>
    /// Lists the files picked but not yet saved; ShowStaged collapses it when there are none.
    /// </summary>
    private readonly TextBlock _staged = ConfigurationControls.Caption(string.Empty);
    private readonly ContentControl _section = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _sectionHeader = ConfigurationControls.Header(string.Empty);
    private readonly TextBlock _error = ConfigurationControls.Error();
    private readonly Button _apply = new() { Content = "Apply" };
    private readonly Button _ok = new() { Content = "OK" };
    private readonly Button _cancel = new() { Content = "Cancel" };
    /// <summary>
    /// Runs parallel to _board.Items: combo index i maps to _boardKeys[i], so both are cleared and
    /// filled together.
    /// </summary>
    private readonly List<string> _boardKeys = [];
    /// <summary>
    /// Debounces validation: each edit restarts it, and a single Validate runs once edits stop.
    /// </summary>
    private readonly DispatcherQueueTimer _validateTimer;
    /// <summary>
    /// _contextSource and _applyChanges are set only in layout mode and _choice only in picker
    /// mode; methods check these to tell the modes apart.
    /// </summary>
    private readonly Func<ConfigurationPageContext>? _contextSource;
    private readonly Func<ConfigurationChanges, Task<bool>>? _applyChanges;
    private readonly TaskCompletionSource<IProgramLayouts?>? _choice;
    private ConfigurationPageContext? _context;
    private IConfigurationSection? _sectionModel;
    /// <summary>
    /// Staged file paths from the pickers; each Load resets them to null.
    /// </summary>
    private string? _soundRomPath;
    private string? _batteryPath;
    private string? _programPath;
    /// <summary>
    /// Set by the Closed handler so ApplyAsync does not reload a window that was closed while the
    /// save was awaited.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Keeps Apply and OK disabled while the save callback runs, even if a timer tick calls
    /// Validate during the await.
    /// </summary>
    private bool _saving;

    /// <summary>Opens the window for a layout; the two callbacks do the rewriting and the reloading.</summary>
    public ConfigurationWindow(
        Func<ConfigurationPageContext> contextSource,
        Func<ConfigurationChanges, Task<bool>> applyChanges)
    {
        ArgumentNullException.ThrowIfNull(contextSource);
        ArgumentNullException.ThrowIfNull(applyChanges);
        _contextSource = contextSource;
        _applyChanges = applyChanges;
        Title = "Configuration";
        // The timer must exist before Load, because Load ends in OnBoardChanged, which schedules a
        // validate.
        _validateTimer = CreateValidateTimer();
        _apply.Click += async (_, _) => await ApplyAsync(close: false);
        _ok.Click += async (_, _) => await ApplyAsync(close: true);
        _cancel.Click += (_, _) => Close();
        _name.TextChanged += (_, _) => ScheduleValidate();
        _board.SelectionChanged += (_, _) => OnBoardChanged();
        // Stopping the timer keeps a pending tick from validating a window that is gone.
        Closed += (_, _) =>
        {
            _closed = true;
            _validateTimer.Stop();
        };
        Content = Root(BuildLayoutContent(), _apply, _ok, _cancel);
        // The first Validate runs about 250 ms after this Load, once the timer scheduled at its
        // end fires.
        Load(contextSource());
        Prepare(this, 640, 820);
    }

    /// <summary>Opens the window at first run, when several boards could run the program: it shows every board that
    /// can start from a program, the likely ones first, and hands back the picked board.</summary>
    public static Task<IProgramLayouts?> ChooseBoardAsync(string programPath, IReadOnlyList<ProgramCandidate> candidates)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        ArgumentNullException.ThrowIfNull(candidates);
        // The task completes when Start is pressed or the window closes; TrySetResult keeps
        // whichever result comes first.
        TaskCompletionSource<IProgramLayouts?> choice = new();
        new ConfigurationWindow(programPath, candidates, choice).Activate();
        return choice.Task;
    }

    private ConfigurationWindow(
        string programPath,
        IReadOnlyList<ProgramCandidate> candidates,
        TaskCompletionSource<IProgramLayouts?> choice)
    {
        _choice = choice;
        Title = "Configuration";
        _validateTimer = CreateValidateTimer();
        // Board keys named by the candidates, compared ordinally; used to order the list and to
        // mark entries as likely.
        HashSet<string> likely = new(candidates.Select(c => c.Board.BoardKey), StringComparer.Ordinal);
        // Boards that can build a starter and are not candidates, sorted by display name ignoring
        // case.
        IEnumerable<string> rest = ProgramLayouts.All
            .Where(b => b.BuildsStarters && !likely.Contains(b.BoardKey))
            .Select(b => b.BoardKey)
            .OrderBy(ConfigurationPages.BoardName, StringComparer.OrdinalIgnoreCase);
        // Candidate keys keep their given order with duplicates dropped, then the rest follow;
        // candidates A, B, A plus rest C give A, B, C.
        foreach (string key in candidates.Select(c => c.Board.BoardKey).Distinct(StringComparer.Ordinal).Concat(rest))
        {
            _boardKeys.Add(key);
            _board.Items.Add(likely.Contains(key)
                ? ConfigurationPages.BoardLabel(key) + " - likely"
                : ConfigurationPages.BoardLabel(key));
        }
        // With candidates the first likely board is preselected; with none, nothing is selected
        // and Start stays disabled until a pick.
        _board.SelectedIndex = candidates.Count > 0 ? 0 : -1;
        // Picker-mode handlers replace the layout-mode ones the public constructor wires.
        _board.SelectionChanged += OnCandidateChanged;
        // The Apply button serves as Start here; _ok is never shown in this mode.
        _apply.Content = "Start";
        _apply.IsEnabled = _board.SelectedIndex >= 0;
        _apply.Click += OnChoose;
        _cancel.Click += OnCancelChoice;
        // Closing by any route resolves the task with null unless OnChoose already set a board.
        Closed += OnChoiceClosed;
        string program = Path.GetFileName(programPath);
        string explanation = candidates.Count == 0
            ? "SELLAREN could not tell which board runs " + program + ". Choose the board; the window lists every board " +
              "that can start from a program."
            : "More than one board could run " + program + ". The likely ones are listed first; choose the board.";
        Content = Root(
            ConfigurationControls.Stack(
                Title2("Configuration"),
                ConfigurationControls.Caption(explanation),
                ConfigurationControls.Header("General"),
                _board,
                ConfigurationControls.Caption(
                    "Start builds a plain starter layout for the board: keys and DIP switches at the board's " +
                    "defaults, no sound ROM. Machine > Configuration sets them once it is open."),
                ConfigurationControls.Header("Files"),
                ConfigurationControls.Caption("Program: " + programPath)),
            _apply,
            _cancel);
        Prepare(this, 560, 520);
    }

    /// <summary>The General rows, the Files group and the board's section, which Load fills and Validate reads.</summary>
    private FrameworkElement BuildLayoutContent()
    {
        // Each button stores its pick through the keep callback into its own staging field.
        Button addSound = ConfigurationControls.ActionButton("Add sound ROM...", () => PickFile(
            path => _soundRomPath = path, "Choose the sound ROM", ("ROM image", "*.bin;*.rom;*.snd;*.hex;*.p1;*.p2")));
        Button addBattery = ConfigurationControls.ActionButton("Add battery...", () => PickFile(
            path => _batteryPath = path, "Choose the battery RAM image", ("Battery RAM", "*.ram;*.bin;*.nv")));
        Button replaceProgram = ConfigurationControls.ActionButton("Replace program...", () => PickFile(
            path => _programPath = path, "Choose the program", ("Program image", "*.bin;*.rom;*.hex;*.p1;*.p2;*.s19;*.mot")));
        // Marks the battery button so Load can disable it on boards without a battery entry.
        addBattery.Tag = "battery";
        // The action buttons ride on _files.Tag so Load can reach them to set IsEnabled.
        _files.Tag = new[] { addSound, addBattery, replaceProgram };
        return ConfigurationControls.Stack(
            Title2("Configuration"),
            ConfigurationControls.Header("General"), _name, _board, _boardNote,
            ConfigurationControls.Header("Files"), _files, ConfigurationControls.Row(addSound, addBattery, replaceProgram), _staged,
            _sectionHeader, _section, _error);
    }

    /// <summary>Fills the window from a fresh context: name, the Files list, the staged additions, the board's section.</summary>
    private void Load(ConfigurationPageContext context)
    {
        _context = context;
        // Each load starts with nothing staged, so files picked before an Apply are not offered
        // again after the reload.
        _programPath = _soundRomPath = _batteryPath = null;
        _name.Text = context.Manifest.Name;
        _boardKeys.Clear();
        _board.Items.Clear();
        // The current board comes first, then other boards that build starters or whose profile
        // entry is kept in OtherEntries, sorted by display name.
        foreach (string key in new[] { context.BoardKey }.Concat(ProgramLayouts.All
            .Where(b => b.BoardKey != context.BoardKey && (b.BuildsStarters ||
                context.OtherEntries.ContainsKey(BoardChange.ProfileEntryName(b.BoardKey))))
            .Select(b => b.BoardKey)
            .OrderBy(ConfigurationPages.BoardName, StringComparer.OrdinalIgnoreCase)))
        {
            _boardKeys.Add(key);
            string label = ConfigurationPages.BoardLabel(key);
            if (key == context.BoardKey)
            {
                label += " - this layout's board";
            }
            else if (context.OtherEntries.ContainsKey(BoardChange.ProfileEntryName(key)))
            {
                label += " - settings kept from before";
            }
            _board.Items.Add(label);
        }
        // Index 0 is always the layout's own board, so a fresh load shows no board change.
        _board.SelectedIndex = 0;
        _files.Children.Clear();
        // The scan classifies the ROM file names; each listed file is matched against its game,
        // sound and second-page picks, else shown as other.
        RomScan scan = RomScanner.Scan(context.Roms.Keys.ToList());
        foreach (string file in context.Roms.Keys.Order(StringComparer.OrdinalIgnoreCase))
        {
            string role = file == scan.GameFile ? "program"
                : file == scan.SoundFile ? "sound"
                : file == scan.GamePageBFile ? "program, second page" : "other";
            // N0 groups thousands, e.g. 32768 bytes shows as 32,768 in an English culture.
            _files.Children.Add(ConfigurationControls.Caption($"{file}  ({role}, {context.Roms[file].Length:N0} bytes)"));
        }
        if (context.Roms.Count == 0)
        {
            _files.Children.Add(ConfigurationControls.Caption("The layout carries no ROM files."));
        }
        // A factory battery line appears only when the board names a battery entry and the layout
        // stores it.
        string? factoryBattery = ConfigurationPages.BatteryEntry(context.BoardKey);
        if (factoryBattery is not null && context.OtherEntries.TryGetValue(factoryBattery, out byte[]? stored))
        {
            _files.Children.Add(ConfigurationControls.Caption($"{factoryBattery}  (factory battery, {stored.Length:N0} bytes)"));
        }
        if (_files.Tag is Button[] actions)
        {
            foreach (Button action in actions)
            {
                // Every action is enabled except the battery button when the board has no battery
                // entry.
                action.IsEnabled = (string?)action.Tag is not "battery" || ConfigurationPages.BatteryEntry(context.BoardKey) is not null;
            }
        }
        // A new section model is built for every load, and its Changed event restarts validation.
        _sectionModel = ConfigurationPages.Create(context.BoardKey, context);
        _sectionModel.Changed += (_, _) => ScheduleValidate();
        _sectionHeader.Text = ConfigurationPages.BoardName(context.BoardKey) + " settings";
        _section.Content = _sectionModel.View;
        ShowStaged();
        // Sets the section's visibility and the board note for the fresh selection, then schedules
        // a validate.
        OnBoardChanged();
    }

    /// <summary>
    /// Falls back to the context's board when nothing valid is selected (index -1 while items are
    /// replaced), so that reads as no change; before any Load it is empty.
    /// </summary>
    private string SelectedBoard => _board.SelectedIndex >= 0 && _board.SelectedIndex < _boardKeys.Count
        ? _boardKeys[_board.SelectedIndex] : _context?.BoardKey ?? string.Empty;

    /// <summary>Shows or hides the current board's section and says, plainly, what Apply will do.</summary>
    private void OnBoardChanged()
    {
        // Guards calls made before the first Load has set a context.
        if (_context is null)
        {
            return;
        }
        bool change = SelectedBoard != _context.BoardKey;
        // During a board change the section is hidden, because Validate and ApplyAsync ignore its
        // edits then.
        _section.Visibility = change ? Visibility.Collapsed : Visibility.Visible;
        _sectionHeader.Visibility = _section.Visibility;
        _boardNote.Text = !change
            ? "The board can be changed on any layout. Nothing is thrown away: this board's settings and devices " +
              "are kept in the layout and come back if you change back."
            : _context.IsStarter
                ? "Apply builds the starter again for " + ConfigurationPages.BoardName(SelectedBoard) + " if the " +
                  "layout has not been edited; otherwise it moves this layout to that board, keeping every element, " +
                  "and lists what may not carry over before anything changes."
                : "Apply moves this layout to " + ConfigurationPages.BoardName(SelectedBoard) + ", keeping every " +
                  "element, picture and ROM, and lists what may not carry over before anything changes. The layout " +
                  "is then saved and reloaded.";
        ScheduleValidate();
    }

    /// <summary>One ROM-sized file from a dialog into a staging variable, then a validate to refresh Apply.</summary>
    private void PickFile(Action<string> keep, string title, (string Name, string Pattern) filter)
    {
        (string Name, string Pattern)[] filters = [filter, ("All files", "*.*")];
        // A cancelled dialog returns null and leaves any earlier staged path as it was.
        string? path = FileDialog.PickSingleFile(WindowNative.GetWindowHandle(this), filters: filters, title: title);
        if (path is not null)
        {
            keep(path);
            ShowStaged();
            ScheduleValidate();
        }
    }

    private void ShowStaged()
    {
        List<string> lines = [];
        if (_programPath is not null)
        {
            lines.Add("Program to put in: " + Path.GetFileName(_programPath) + " (the board makes its settings afresh for it).");
        }
        if (_soundRomPath is not null)
        {
            lines.Add("Sound ROM to add: " + Path.GetFileName(_soundRomPath) + ".");
        }
        if (_batteryPath is not null)
        {
            lines.Add("Battery to add: " + Path.GetFileName(_batteryPath) + ".");
        }
        // One line per staged file, in the order program, sound ROM, battery.
        _staged.Text = string.Join(Environment.NewLine, lines);
        _staged.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private DispatcherQueueTimer CreateValidateTimer()
    {
        // The window's own dispatcher queue, so ticks run Validate on the UI thread.
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        // One-shot: edits 100 ms apart keep restarting it, and Validate runs once, 250 ms after
        // the last edit.
        timer.IsRepeating = false;
        timer.Tick += (_, _) => Validate();
        return timer;
    }

    private void ScheduleValidate()
    {
        if (_choice is not null)
        {
            // Picker mode has no validation; its Start button does everything.
            return;                               // the picker has no validation, its Start button is everything
        }
        _validateTimer.Stop();
        _validateTimer.Start();
    }

    /// <summary>Checks the section and the name, and enables Apply whenever there is something to do.</summary>
    private void Validate()
    {
        if (_context is null || _sectionModel is null)
        {
            return;
        }
        bool board = SelectedBoard != _context.BoardKey;
        // The section is validated only when the board stays the same, since a move rebuilds it.
        string? message = board ? null : _sectionModel.Validate();
        // A board change saves what the move produced, not edits made in something that is about to be rebuilt.
        if (message is null && board && (_soundRomPath, _programPath, _batteryPath) != (null, null, null))
        {
            message = "Change the board on its own, then add files once the layout has reloaded on the new board.";
        }
        _error.Text = message ?? string.Empty;
        _error.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // Any board move, section edit, trimmed name change or staged file counts as something to
        // save.
        bool changes = board || _sectionModel.HasChanges
            || !string.Equals(_name.Text.Trim(), _context.Manifest.Name, StringComparison.Ordinal)
            || _soundRomPath is not null || _batteryPath is not null || _programPath is not null;
        // Apply needs something to save, while OK is allowed with nothing to save, because OK then
        // just closes.
        _apply.IsEnabled = !_saving && message is null && changes;
        _ok.IsEnabled = !_saving && message is null;
    }

    /// <summary>Saves what changed, then either closes (OK) or reloads the window from the file it just wrote.</summary>
    private async Task ApplyAsync(bool close)
    {
        if (_context is null || _sectionModel is null || _applyChanges is null || _contextSource is null)
        {
            return;                               // the first-run picker has no layout to apply
        }
        // Validates now rather than waiting for the timer, so the checks below see the current
        // state; a disabled OK means an error or a save in progress.
        Validate();
        if (!_ok.IsEnabled)
        {
            return;
        }
        bool board = SelectedBoard != _context.BoardKey;
        // Section edits travel only when the board stays, matching what Validate checked.
        bool profile = !board && _sectionModel.HasChanges;
        ConfigurationChanges changes = new(
            _name.Text.Trim(), SelectedBoard,
            profile ? _sectionModel.ProfileJsonAfter() : null, profile && _sectionModel.NeedsRelaunch,
            _soundRomPath, _batteryPath, _programPath);
        // The callback runs only when something differs; with nothing to save, OK simply closes.
        if (board || profile || changes.HasFiles || !string.Equals(changes.Name, _context.Manifest.Name, StringComparison.Ordinal))
        {
            _apply.IsEnabled = _ok.IsEnabled = false;
            _saving = true;
            // The window may be closed during this await, which is why _closed is checked below.
            bool saved = await _applyChanges(changes);
            _saving = false;
            // A failed save with OK leaves the window open and reloads it instead of closing.
            if (saved && close)
            {
                Close();
                return;
            }
            if (!_closed)
            {
                // Reloading from a fresh context shows what the callback left on disk and clears
                // the staged files.
                Load(_contextSource());
            }
        }
        else if (close)
        {
            // Nothing to save, so OK just closes.
            Close();
        }
    }

    /// <summary>Settings window frame around content and a button row.</summary>
    private static FrameworkElement Root(UIElement content, params Button[] buttons)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (Button button in buttons)
        {
            // A shared minimum width keeps the buttons in the row the same size.
            button.MinWidth = 96;
            row.Children.Add(button);
        }
        // The star row takes all height the button row leaves, so only the content scrolls.
        Grid root = new()
        {
            Padding = new Thickness(20),
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        // Content scrolls when the views are too tall for the window; the button row stays put below it.
        ScrollViewer scroll = new()
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 0),
        };
        root.Children.Add(scroll);
        // The button row goes in the second, auto-height row, under the scroll area.
        Grid.SetRow(row, 1);
        root.Children.Add(row);
        return root;
    }

    /// <summary>Semibold heading for the window's own content.</summary>
    private static TextBlock Title2(string text) => new() { Text = text, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };

    /// <summary>Applies the shared frame treatment, sizes the window and centres it on the main window.</summary>
    private static void Prepare(Window window, int width, int height)
    {
        SellarenWindowChrome.TryApplyMica(window);
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        if (window.AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            // Lets the user resize the window from the starting size passed in.
            overlapped.IsResizable = true;
        }
        WindowPlacement.TrackSize(window);
        // Both modes open centred on the main window.
        WindowPlacement.CenterOnOwner(window, MainWindow.Instance);
    }

    /// <summary>The picker's Start button: hands back the picked board and closes.</summary>
    private void OnChoose(object sender, RoutedEventArgs e)
    {
        // Null when nothing is selected, though Start is disabled in that case.
        IProgramLayouts? layouts = _board.SelectedIndex >= 0 ? ProgramLayouts.For(_boardKeys[_board.SelectedIndex]) : null;
        // _choice is always set in picker mode; TrySetResult here wins over the null that the
        // Closed handler tries afterwards.
        _choice!.TrySetResult(layouts);
        Close();
    }
    private void OnCancelChoice(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Covers Cancel and the title-bar close alike; after a Start it changes nothing.
    /// </summary>
    private void OnChoiceClosed(object sender, WindowEventArgs e) => _choice!.TrySetResult(null);
    /// <summary>
    /// Start is usable only while a board is selected.
    /// </summary>
    private void OnCandidateChanged(object sender, SelectionChangedEventArgs e) => _apply.IsEnabled = _board.SelectedIndex >= 0;
}
