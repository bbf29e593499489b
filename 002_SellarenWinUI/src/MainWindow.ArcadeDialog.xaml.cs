/*
 * Builds and runs the arcade launch dialog. It loads the candidate layout bundles and offers a
 * grid size, taken from saved settings or suggested from the work area and display scale. It also
 * offers launch options, a multi-select machine list and a shelf picker backed by the machine
 * library. Local functions share the dialog's controls through closures, and every selection or
 * size change recounts and enables Launch only while a machine is selected. On Launch, the
 * selection goes through ArcadeSelector.Expand, the choices are written to settings and saved, and
 * the arcade is started.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout.Arcade;
using Sellaren.Layout.Library;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using Windows.Foundation;
using Windows.System;
namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    /// <summary>
    /// When shelfId is given, the dialog opens with the list shelf whose ArcadeUserId equals it
    /// already chosen in the picker; a missing match leaves the picker empty.
    /// </summary>
    private async Task RunArcadeBody(long? shelfId)
    {
        // With no candidates the method reports the error and returns before any dialog is built.
        var candidates = LoadArcadeCandidates();
        if (candidates.Count == 0)
        {
            await ShowErrorDialogAsync("Arcade", "No layout bundles found. The arcade lists every .sellaren in the checkout's Layouts folder.");
            return;
        }

        var area = ArcadeWorkArea();
        var scale = ArcadeDisplayScale();
        // A saved column or row count of 0 or less counts as no saved choice. For example,
        // ArcadeColumns 0 with a suggestion of 4 opens the Across box at 4, while a saved 3 wins
        // over the suggestion.
        var (suggestedCols, suggestedRows) = ArcadeGrid.Suggest(area.Width, area.Height, scale);
        var colsBox = new NumberBox { Header = "Across", Minimum = 1, Maximum = 999, Value = _settings.ArcadeColumns > 0 ? _settings.ArcadeColumns : suggestedCols, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = GalleryTileWidth };
        var rowsBox = new NumberBox { Header = "Down", Minimum = 1, Maximum = 999, Value = _settings.ArcadeRows > 0 ? _settings.ArcadeRows : suggestedRows, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = GalleryTileWidth };
        var suggest = new Button { Content = $"Suggest ({suggestedCols} x {suggestedRows})", VerticalAlignment = VerticalAlignment.Bottom };
        // Setting both boxes raises their ValueChanged handlers, so the count text follows without
        // an explicit recount.
        suggest.Click += (_, _) => { colsBox.Value = suggestedCols; rowsBox.Value = suggestedRows; };
        var gridRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        gridRow.Children.Add(colsBox);
        gridRow.Children.Add(rowsBox);
        gridRow.Children.Add(suggest);

        var warnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange) };
        var anchorChoice = new RadioButtons
        {
            Header = "Position on screen",
            MaxColumns = 3,
            Items = { "Left", "Centre", "Right" },
            SelectedIndex = ParseArcadeAnchor(_settings.ArcadeAnchor) switch { ArcadeAnchor.Left => 0, ArcadeAnchor.Right => 2, _ => 1 },
        };
        var georgeCheck = new CheckBox { Content = "Start George on every machine", IsChecked = _settings.ArcadeStartGeorge };
        var soundCheck = new CheckBox { Content = "Launch with sound", IsChecked = _settings.DefaultSoundOn };
        // Unlike the other boxes, stats always starts unchecked whatever was saved last time.
        var statsCheck = new CheckBox { Content = "Include stats panel", IsChecked = false };
        var transparentCheck = new CheckBox { Content = "Launch transparent (machines sit on the desktop)", IsChecked = _settings.ArcadeTransparent };
        var closeLauncherCheck = new CheckBox { Content = "Close this window when the arcade launches", IsChecked = _settings.ArcadeCloseLauncher };
        var machineList = new ListView { SelectionMode = ListViewSelectionMode.Multiple, ItemTemplate = ArcadeCandidateTemplate(), Height = 300 };
        var dxCount = candidates.Count(c => c.IsDx);
        // With no DX candidates the box is disabled and forced unchecked, so a saved DX-only
        // preference cannot hide every machine.
        var dxOnlyCheck = new CheckBox { Content = $"Show DX only ({dxCount} photo-real of {candidates.Count})", IsChecked = _settings.ArcadeDxOnly && dxCount > 0, IsEnabled = dxCount > 0 };
        var countText = new TextBlock();
        var capText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var selectAll = new Button { Content = "Select all" };
        var fillRandom = new Button { Content = "Fill remaining randomly" };
        // Last used is clickable only when settings hold at least one machine path from an earlier
        // launch.
        var selectLastButton = new Button { Content = "Last used", IsEnabled = _settings.ArcadeMachines.Count > 0 };
        var clearButton = new Button { Content = "Clear" };
        var machineActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        machineActions.Children.Add(selectAll);
        machineActions.Children.Add(fillRandom);
        machineActions.Children.Add(selectLastButton);
        machineActions.Children.Add(clearButton);

        var shelves = _library;
        // A writable library needs both an open library and one that is not read-only; the name
        // box, Save and Delete all depend on it.
        var shelvesWritable = shelves is not null && !shelves.IsReadOnly;
        var libraryBox = new ComboBox { Header = "Shelves", Width = 240, PlaceholderText = "Pick a shelf", IsEnabled = shelves is not null };
        var libraryNameBox = new TextBox { Header = "Name", Width = 200, PlaceholderText = ArcadeLibraryNameExample };
        libraryNameBox.IsEnabled = shelvesWritable;
        var saveLibraryButton = new Button { Content = "Save", VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = shelvesWritable };
        var deleteLibraryButton = new Button { Content = "Delete", VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = false };
        var libraryRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        libraryRow.Children.Add(libraryBox);
        libraryRow.Children.Add(libraryNameBox);
        libraryRow.Children.Add(saveLibraryButton);
        libraryRow.Children.Add(deleteLibraryButton);
        var libraryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var page = new StackPanel { Spacing = 12, MinWidth = 560, Margin = new Thickness(0, 0, 16, 0) };
        page.Children.Add(gridRow);
        page.Children.Add(warnText);
        page.Children.Add(anchorChoice);
        page.Children.Add(georgeCheck);
        page.Children.Add(soundCheck);
        page.Children.Add(statsCheck);
        page.Children.Add(transparentCheck);
        page.Children.Add(closeLauncherCheck);
        page.Children.Add(libraryRow);
        page.Children.Add(libraryStatus);
        page.Children.Add(new TextBlock { Text = "Machines (one process each):" });
        page.Children.Add(dxOnlyCheck);
        page.Children.Add(machineActions);
        page.Children.Add(machineList);
        page.Children.Add(countText);
        page.Children.Add(capText);

        // The scroll height is the work-area height in view units minus 260, kept within 320 to
        // 720; the 0.1 floor keeps a zero scale from dividing by zero. For example, height 1400 at
        // scale 1.25 gives 1120 - 260 = 860, clamped to 720; height 900 at 1.5 gives 340.
        var contentMaxHeight = Math.Clamp(area.Height / Math.Max(0.1, scale) - 260, 320, 720);
        var dialog = new ContentDialog
        {
            Title = "Arcade",
            Content = new ScrollViewer { Content = page, Height = contentMaxHeight },
            PrimaryButtonText = "Launch",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Raising the dialog's own limits lets it be 760 wide and 220 taller than the scrolling
        // content.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        dialog.Resources["ContentDialogMaxHeight"] = contentMaxHeight + 220;

        // UpdateArcadeCount writes dialog.IsPrimaryButtonEnabled, so the handlers are attached
        // only after the dialog exists.
        colsBox.ValueChanged += (_, _) => UpdateArcadeCount();
        rowsBox.ValueChanged += (_, _) => UpdateArcadeCount();
        // A named local function is used here so the bulk selection handlers below can detach and
        // reattach it.
        machineList.SelectionChanged += OnMachineListSelectionChanged;
        // Switching the filter swaps in a freshly built candidate list and recounts.
        dxOnlyCheck.Checked += (_, _) => { machineList.ItemsSource = visibleCandidates(); UpdateArcadeCount(); };
        dxOnlyCheck.Unchecked += (_, _) => { machineList.ItemsSource = visibleCandidates(); UpdateArcadeCount(); };
        fillRandom.Click += (_, _) =>
        {
            // An empty NumberBox reports NaN, which is read as 1; other values are truncated to
            // whole numbers.
            var cols = (int)(double.IsNaN(colsBox.Value) ? 1 : colsBox.Value);
            var rows = (int)(double.IsNaN(rowsBox.Value) ? 1 : rowsBox.Value);
            var needed = cols * rows;
            var pickedPaths = selectedCandidates().Select(c => c.BundlePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var freePool = visibleCandidates().Where(c => !pickedPaths.Contains(c.BundlePath)).ToArray();
            // Only the shortfall is filled. For example, a 3 x 2 grid with 2 picked and 10 free
            // gives min(6 - 2, 10) = 4; if the picks already cover the grid, nothing is added.
            var take = Math.Min(needed - pickedPaths.Count, freePool.Length);
            if (take <= 0) return;
            // Detaching avoids a recount for every added item, and the finally block reattaches
            // the handler even if adding throws; one recount follows at 136.
            machineList.SelectionChanged -= OnMachineListSelectionChanged;
            try
            {
                // Ordering by a random key shuffles the free pool before taking the first few.
                foreach (var m in freePool.OrderBy(_ => Random.Shared.Next()).Take(take)) machineList.SelectedItems.Add(m);
            }
            finally { machineList.SelectionChanged += OnMachineListSelectionChanged; }
            UpdateArcadeCount();
        };
        selectAll.Click += (_, _) => { machineList.SelectAll(); UpdateArcadeCount(); };
        selectLastButton.Click += (_, _) =>
        {
            // Paths from the last launch are matched ignoring case, and only among visible
            // candidates, so machines hidden by the DX filter are not restored.
            var lastUsed = _settings.ArcadeMachines.ToHashSet(StringComparer.OrdinalIgnoreCase);
            machineList.SelectionChanged -= OnMachineListSelectionChanged;
            try
            {
                machineList.SelectedItems.Clear();
                foreach (var m in visibleCandidates().Where(c => lastUsed.Contains(c.BundlePath))) machineList.SelectedItems.Add(m);
            }
            finally { machineList.SelectionChanged += OnMachineListSelectionChanged; }
            UpdateArcadeCount();
        };
        clearButton.Click += (_, _) => { machineList.SelectedItems.Clear(); UpdateArcadeCount(); };
        libraryBox.SelectionChanged += (_, _) =>
        {
            // Choosing a shelf copies its name into the name box, so Save then writes over that
            // shelf.
            var name = libraryBox.SelectedItem as string;
            libraryNameBox.Text = name ?? "";
            deleteLibraryButton.IsEnabled = shelvesWritable && name is not null;
        };
        saveLibraryButton.Click += (_, _) =>
        {
            // A null or whitespace-only name is refused before anything is collected.
            var name = (libraryNameBox.Text ?? "").Trim();
            if (name.Length == 0) { SetLibraryStatus("Give the shelf a name first."); return; }
            var paths = selectedCandidates().Select(c => c.BundlePath).ToList();
            if (paths.Count == 0) { SetLibraryStatus("Select at least one machine to save."); return; }
            var anchor = anchorChoice.SelectedIndex switch { 0 => ArcadeAnchor.Left, 2 => ArcadeAnchor.Right, _ => ArcadeAnchor.Centre };
            // Grid sizes are kept at least 1 and the anchor is stored in lowercase, such as
            // "left", in the same form the settings use.
            var launch = new LibraryShelfLaunch(Math.Max(1, double.IsNaN(colsBox.Value) ? 1 : (int)colsBox.Value),
                Math.Max(1, double.IsNaN(rowsBox.Value) ? 1 : (int)rowsBox.Value), anchor.ToString().ToLowerInvariant(),
                georgeCheck.IsChecked == true, soundCheck.IsChecked == true, statsCheck.IsChecked == true, transparentCheck.IsChecked == true, dxOnlyCheck.IsChecked == true);
            // A name that differs only in case replaces the list shelf of that name. _library is
            // non-null here because Save is enabled only when shelvesWritable, which requires it.
            if (_library!.SaveArcadeShelf(name, paths, launch, out _) is { } refused) { SetLibraryStatus(refused); return; }
            // The picker is rebuilt from the library and the saved name is selected again.
            UpdateLibraryBox(name);
            SetLibraryStatus($"Saved \u201c{name}\u201d ({paths.Count} machines).");
        };
        deleteLibraryButton.Click += (_, _) =>
        {
            // With no shelf chosen there is nothing to delete.
            var name = libraryBox.SelectedItem as string;
            if (name is null) return;
            // The library changes only when a shelf of that name is there to remove.
            if (LoadLibraryShelves().Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) is { } gone)
                _library!.DeleteShelf(gone.Id);
            // The picker is rebuilt from the library after the removal.
            UpdateLibraryBox(null);
            SetLibraryStatus($"Deleted \u201c{name}\u201d.");
        };

        // This initial fill happens before the library status messages and the shelf preselection
        // below.
        UpdateLibraryBox(null);
        machineList.ItemsSource = visibleCandidates();
        UpdateArcadeCount();
        // The status explains why the shelf controls are disabled: a child arcade window leaves
        // shelves to the main window, otherwise the library failed to open.
        if (shelves is null)
            SetLibraryStatus(_arcadeChild ? "Saved shelves belong to the main window." : "Saved shelves need the machine library, which could not be opened.");
        else if (!shelvesWritable)
            SetLibraryStatus("The machine library was made by a newer SELLAREN, so shelves can be used but not saved or deleted here.");
        if (shelfId is { } wanted)
        {
            // Setting SelectedItem raises the picker's SelectionChanged, which fills the name box
            // and updates Delete.
            var shelf = LoadLibraryShelves().Find(s => wanted == ArcadeUserId(s));
            if (shelf is not null) libraryBox.SelectedItem = shelf.Name;
        }

        // Cancel or any dismissal other than Launch returns without touching settings.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var columnCount = Math.Max(1, double.IsNaN(colsBox.Value) ? 1 : (int)colsBox.Value);
        var rowCount = Math.Max(1, double.IsNaN(rowsBox.Value) ? 1 : (int)rowsBox.Value);
        var anchor = anchorChoice.SelectedIndex switch { 0 => ArcadeAnchor.Left, 2 => ArcadeAnchor.Right, _ => ArcadeAnchor.Centre };
        var keepOpen = closeLauncherCheck.IsChecked == true;
        var options = new ArcadeLaunchOptions(georgeCheck.IsChecked == true, soundCheck.IsChecked == true, statsCheck.IsChecked == true, transparentCheck.IsChecked == true, dxOnlyCheck.IsChecked == true);
        // Expand receives the selection, the cell count and the shared Random; its result is what
        // gets saved and launched.
        var picked = ArcadeSelector.Expand(selectedCandidates(), columnCount * rowCount, Random.Shared);
        _settings.ArcadeColumns = columnCount;
        _settings.ArcadeRows = rowCount;
        _settings.ArcadeAnchor = anchor.ToString().ToLowerInvariant();
        _settings.ArcadeStartGeorge = options.StartGeorge;
        // The sound choice is saved as ArcadeSound, but the box is seeded from DefaultSoundOn, so
        // the next opening starts from that setting again.
        _settings.ArcadeSound = options.Sound;
        _settings.ArcadeIncludeStats = options.IncludeStats;
        _settings.ArcadeTransparent = options.Transparent;
        _settings.ArcadeDxOnly = dxOnlyCheck.IsChecked == true;
        _settings.ArcadeCloseLauncher = keepOpen;
        // The saved paths are the expanded picks, which Last used later matches against.
        _settings.ArcadeMachines = picked.Select(m => m.BundlePath).ToList();
        // Settings are written before LaunchArcade runs, so the choices persist whatever happens
        // during the launch.
        SaveSettings();
        LaunchArcade(picked, columnCount, rowCount, anchor, options);
        // The launcher window closes only when its checkbox was ticked.
        if (keepOpen) Close();

        void OnMachineListSelectionChanged(object sender, SelectionChangedEventArgs args) => UpdateArcadeCount();

        // Each call builds a new list from candidates, filtered to DX entries while the DX box is
        // checked.
        List<ArcadeCandidate> visibleCandidates() =>
            dxOnlyCheck.IsChecked == true ? candidates.Where(c => c.IsDx).ToList() : candidates.ToList();

        List<ArcadeCandidate> selectedCandidates() => machineList.SelectedItems.OfType<ArcadeCandidate>().ToList();

        void UpdateArcadeCount()
        {
            // Cells use the same NaN-as-1 rule; the text then reads, for example, "3 selected for
            // 6 cells". Launch stays disabled at zero selected.
            var cells = (int)(double.IsNaN(colsBox.Value) ? 1 : colsBox.Value) * (int)(double.IsNaN(rowsBox.Value) ? 1 : rowsBox.Value);
            var count = machineList.SelectedItems.Count;
            countText.Text = $"{count} selected for {cells} cells";
            dialog.IsPrimaryButtonEnabled = count > 0;
        }

        List<LibraryUserShelf> LoadLibraryShelves()
        {
            // Without a library the picker simply lists nothing.
            if (shelves is null) return new();
            // The arcade saves its grids as list shelves, so every list shelf can be launched.
            return shelves.Shelves.Where(s => s.Kind == LibraryShelfKind.List).ToList();
        }

        // The status keeps only the latest message and stays visible once shown.
        void SetLibraryStatus(string message)
        {
            libraryStatus.Text = message;
            libraryStatus.Visibility = Visibility.Visible;
        }

        // Repopulates the shelf picker from the saved shelves; pass a name to reselect it.
        void UpdateLibraryBox(string? select)
        {
            // Passing null keeps the picker's current selection if there is one.
            var keep = select ?? libraryBox.SelectedItem as string;
            libraryBox.ItemsSource = LoadLibraryShelves().Select(s => s.Name).ToList();
            if (keep is not null) libraryBox.SelectedItem = keep;
            deleteLibraryButton.IsEnabled = shelvesWritable && keep is not null;
        }
    }
}
