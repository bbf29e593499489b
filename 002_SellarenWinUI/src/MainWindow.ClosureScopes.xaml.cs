/*
 * Holds small state-carrying classes nested in MainWindow, each keeping the fields and handlers
 * that one UI feature needs. The features are a soak run on a worker, a deferred embedded-font
 * offer, the arcade launch dialog, and the buttons, lamps and displays of the cabinet play
 * surface. Fields are public and default to null!, so each is expected to be assigned before any
 * handler on the object runs. The per-frame classes take a CabinetFrame snapshot and compare it
 * with the last value they rendered, so a frame that changes nothing costs no UI work. Button
 * helpers reach the host, element, button and brushes through a shared PlayerButtonScope parent.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Soak;
using Sellaren.Layout;
using Sellaren.Layout.Arcade;
using Sellaren.Layout.Library;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    /// <summary>
    /// Runs one soak configuration on the worker and writes the report pair.
    /// </summary>
    private sealed partial class SoakRunScope
    {
        /// <summary>
        /// Builds the machine, runs the soak and then writes the report pair. It returns the
        /// verdict together with the report path, which is an empty string when the write failed
        /// with an IOException.
        /// </summary>
        internal (SoakResult Result, string ReportFile) Run()
        {
            // The seed comes from the soak config, so the same config rebuilds a machine that
            // starts in the same state. The ROMs, profile and dip byte come from ciy.
            var machine = BuildSoakMachine(ciy.rom, ciy.cit.owner._startupGamePageBRom, ciy.profile, config.Seed, ciy.dipByte);
            // Progress is not applied inside the runner's callback. Each report is queued through
            // TryEnqueue, so UpdateSoakProgress runs wherever that queue dispatches its work.
            var result = SoakRunner.Run(machine, ciy.sha, config, p => ciy.cit.dq.TryEnqueue(() =>
                UpdateSoakProgress(ciy.cit.progress, ciy.cit.statusText, p)), ciy.ct);

            // A failed report write still hands back the verdict.
            string report = string.Empty;
            // Only IOException is caught here. Any other exception from the report write still
            // propagates to the caller.
            try
            {
                // Reports go into a soak-results folder under the app's data directory.
                var dir = Path.Combine(SellarenStorage.DataDirectory, "soak-results");
                // The stamp is local time in year, month, day, hour, minute, second order. It is
                // formatted with the invariant culture so the digits and calendar do not vary with
                // the user's locale.
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                // SoakReport.Write takes a sequence of results, so the single result is wrapped in
                // an array. Item1 of the returned tuple is kept as the report path.
                report = SoakReport.Write(new[] { result }, dir, stamp).Item1;
            }
            catch (IOException) { }

            return (result, report);
        }
    }

    /// <summary>
    /// Retries the embedded-font offer once the root grid has loaded.
    /// </summary>
    private sealed class EmbeddedFontsOffer
    {
        /// <summary>
        /// These three fields are read only when the Loaded event fires, so they must be assigned
        /// before the handler is attached.
        /// </summary>
        public MainWindow window = null!;
        public string bundlePath = null!;
        public LayoutBundle bundle = null!;

        /// <summary>
        /// The handler unsubscribes before offering the fonts. A later Loaded event on the same
        /// grid therefore does not show the offer a second time.
        /// </summary>
        internal void OnRootGridLoaded(object sender, RoutedEventArgs e)
        {
            window.RootGrid.Loaded -= OnRootGridLoaded;
            window.OfferEmbeddedFonts(bundlePath, bundle);
        }
    }

    /// <summary>
    /// State and handlers of the arcade launch dialog: grid size, machine
    /// selection and the saved arcade shelves.
    /// </summary>
    private sealed class ArcadeLaunchDialog
    {
        /// <summary>
        /// These fields are the dialog's controls plus the candidate list, the shelf service and
        /// the counters that the handlers below share.
        /// </summary>
        public NumberBox colsBox = null!;
        public int suggestedCols;
        public NumberBox rowsBox = null!;
        public int suggestedRows;
        public ListView machineList = null!;
        public TextBlock warnText = null!;
        public TextBlock capText = null!;
        public TextBlock countText = null!;
        public ContentDialog dialog = null!;
        public CheckBox dxOnlyCheck = null!;
        public List<ArcadeCandidate> candidates = null!;
        public MainWindow window = null!;
        public LibraryService? shelves;
        public ComboBox libraryBox = null!;
        public Button deleteLibraryButton = null!;
        public bool shelvesWritable;
        public TextBlock libraryStatus = null!;
        public TextBox libraryNameBox = null!;
        public RadioButtons anchorChoice = null!;
        public CheckBox georgeCheck = null!;
        public CheckBox soundCheck = null!;
        public CheckBox statsCheck = null!;
        public CheckBox transparentCheck = null!;
        /// <summary>
        /// dxCount is used only to stop a saved shelf from switching on the DX filter when there
        /// are no DX candidates to show.
        /// </summary>
        public int dxCount;
        public long wanted;

        internal void OnSuggestedSizeClick(object sender, RoutedEventArgs e)
        {
            colsBox.Value = suggestedCols;
            rowsBox.Value = suggestedRows;
        }

        /// <summary>
        /// An empty NumberBox reports NaN, which counts as 1. Casting truncates and values below 1
        /// are clamped, so 3 columns and 0 rows give 3 × 1 = 3 cells, and 2.7 columns count as 2.
        /// </summary>
        internal int GridCellCount()
        {
            int cols = double.IsNaN(colsBox.Value) ? 1 : (int)colsBox.Value;
            int rows = double.IsNaN(rowsBox.Value) ? 1 : (int)rowsBox.Value;
            return Math.Max(1, cols) * Math.Max(1, rows);
        }

        /// <summary>
        /// Rebuilds the warning, capacity and count texts from the current grid size and selection.
        /// It runs after every size, selection or filter change.
        /// </summary>
        internal void RefreshSummary()
        {
            int cells = GridCellCount();
            int selected = machineList.SelectedItems.Count;
            warnText.Text = $"{cells} machines: each is a full emulator process, so a grid this "
                + "size may make your PC unresponsive. Close Arcade on this window shuts them all down again.";
            warnText.Visibility = cells > ArcadeWarnMachineCount ? Visibility.Visible : Visibility.Collapsed;

            // With 6 cells and 2 selected, the grid repeats layouts to fill every cell. With 8
            // selected and 6 cells, the selection is trimmed. With no selection, neither case
            // applies.
            bool repeats = selected > 0 && cells > selected;
            bool trimmed = selected > cells;
            if (repeats)
            {
                capText.Text = $"The {cells}-machine grid repeats your {selected} selected layout{(selected == 1 ? "" : "s")} "
                    + "(uniques first) to fill every cell. Each layout's first window owns its battery; any repeat runs as a scratch copy, so its play is not saved.";
            }
            else
            {
                capText.Text = trimmed
                    ? $"More machines are selected than grid cells: a random {cells} of the {selected} will launch."
                    : "";
            }
            capText.Visibility = repeats || trimmed ? Visibility.Visible : Visibility.Collapsed;

            countText.Text = selected != 0
                ? $"{selected} machine{(selected == 1 ? "" : "s")} selected - {cells} will launch."
                : "Select at least one machine.";
            // Launch is allowed only when at least one machine is selected, whatever the grid
            // size.
            dialog.IsPrimaryButtonEnabled = selected > 0;
        }

        /// <summary>
        /// With the DX filter off, this returns the candidates list itself rather than a copy.
        /// </summary>
        internal List<ArcadeCandidate> VisibleCandidates()
        {
            if (!dxOnlyCheck.IsChecked.GetValueOrDefault())
            {
                return candidates;
            }
            return candidates.Where(c => c.IsDx).ToList();
        }

        internal List<ArcadeCandidate> SelectedCandidates()
            => machineList.SelectedItems.Cast<ArcadeCandidate>().ToList();

        /// <summary>
        /// Matching ignores case. Paths that are not in the current ItemsSource, for example
        /// candidates hidden by the DX filter, are silently left unselected.
        /// </summary>
        internal void SelectPaths(IEnumerable<string> paths)
        {
            var wantedPaths = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            machineList.SelectedItems.Clear();
            // ItemsSource is expected to hold ArcadeCandidate items, since only VisibleCandidates
            // ever assigns it in this class.
            foreach (var candidate in (IEnumerable<ArcadeCandidate>)machineList.ItemsSource)
            {
                if (wantedPaths.Contains(candidate.BundlePath))
                {
                    machineList.SelectedItems.Add(candidate);
                }
            }
        }

        /// <summary>
        /// The selection is captured as paths before ItemsSource is replaced, so it can be restored
        /// afterwards by path. Selected machines that the new filter hides are dropped.
        /// </summary>
        internal void ApplyFilter()
        {
            var selected = SelectedCandidates().Select(c => c.BundlePath).ToList();
            machineList.ItemsSource = VisibleCandidates();
            SelectPaths(selected);
            RefreshSummary();
        }

        internal void OnColsChanged(NumberBox sender, NumberBoxValueChangedEventArgs e) => RefreshSummary();

        internal void OnRowsChanged(NumberBox sender, NumberBoxValueChangedEventArgs e) => RefreshSummary();

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSummary();

        internal void OnDxOnlyChecked(object sender, RoutedEventArgs e) => ApplyFilter();

        internal void OnDxOnlyUnchecked(object sender, RoutedEventArgs e) => ApplyFilter();

        /// <summary>
        /// The fill target is capped at the visible pool size, so a 12-cell grid over 5 visible
        /// candidates asks ArcadeSelector.Fill for at most 5. Returned candidates that are already
        /// selected are not added again.
        /// </summary>
        internal void OnFillClick(object sender, RoutedEventArgs e)
        {
            var pool = VisibleCandidates();
            foreach (var candidate in ArcadeSelector.Fill(SelectedCandidates(), pool,
                Math.Min(GridCellCount(), pool.Count), Random.Shared))
            {
                if (!machineList.SelectedItems.Contains(candidate))
                {
                    machineList.SelectedItems.Add(candidate);
                }
            }
        }

        internal void OnSelectAllClick(object sender, RoutedEventArgs e) => machineList.SelectAll();

        /// <summary>
        /// Reselects the machines stored in the settings' ArcadeMachines, subject to the current
        /// filter.
        /// </summary>
        internal void OnSelectLastClick(object sender, RoutedEventArgs e) => SelectPaths(window._settings.ArcadeMachines);

        internal void OnClearClick(object sender, RoutedEventArgs e) => machineList.SelectedItems.Clear();

        /// <summary>
        /// When the shelf service is null, this yields an empty list, so the library box simply
        /// shows no shelves.
        /// </summary>
        internal List<LibraryUserShelf> ArcadeShelves()
            => shelves?.Shelves.Where(s => s.Kind == LibraryShelfKind.Arcade).ToList()
                ?? new List<LibraryUserShelf>();

        /// <summary>
        /// Passing null clears the selection and disables Delete. Delete is also disabled whenever
        /// shelves are not writable.
        /// </summary>
        internal void RefreshLibraryBox(string? select)
        {
            libraryBox.ItemsSource = ArcadeShelves().Select(s => s.Name).ToList();
            libraryBox.SelectedItem = select;
            deleteLibraryButton.IsEnabled = select != null && shelvesWritable;
        }

        /// <summary>
        /// Returns the first arcade shelf whose name matches, ignoring case, or null for a null
        /// name or no match.
        /// </summary>
        internal LibraryUserShelf? FindShelf(string? name)
        {
            if (name != null)
            {
                return ArcadeShelves().Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        internal void ShowLibraryStatus(string message)
        {
            libraryStatus.Text = message;
            // An empty message hides the status line instead of leaving a blank gap.
            libraryStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Loads the chosen shelf into the dialog. Stored launch settings replace the current
        /// options, and the shelf's machines replace the selection.
        /// </summary>
        internal void OnLibrarySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var shelf = FindShelf(libraryBox.SelectedItem as string);
            if (shelf is null || shelves == null)
            {
                return;
            }

            libraryNameBox.Text = shelf.Name;
            deleteLibraryButton.IsEnabled = shelvesWritable;
            var launch = shelf.Launch;
            if (launch is not null)
            {
                // A stored column or row count of 0 or less leaves the current box value
                // unchanged.
                if (launch.Columns > 0)
                {
                    colsBox.Value = launch.Columns;
                }
                if (launch.Rows > 0)
                {
                    rowsBox.Value = launch.Rows;
                }
                // Radio index 0 is left, 2 is right, and any other parsed anchor falls to index 1,
                // centre. This mirrors the mapping used when saving.
                anchorChoice.SelectedIndex = ParseArcadeAnchor(launch.Anchor) switch
                {
                    ArcadeAnchor.Left => 0,
                    ArcadeAnchor.Right => 2,
                    _ => 1,
                };
                georgeCheck.IsChecked = launch.StartGeorge;
                soundCheck.IsChecked = launch.Sound;
                statsCheck.IsChecked = launch.IncludeStats;
                transparentCheck.IsChecked = launch.Transparent;
                // The DX filter is switched on only if the shelf asked for it and at least one DX
                // candidate exists. This keeps the list from going empty.
                dxOnlyCheck.IsChecked = launch.DxOnly && dxCount > 0;
            }

            // The list is rebuilt under the shelf's DX setting before selecting. ShelfPaths is
            // given only the visible bundle paths to choose from.
            machineList.ItemsSource = VisibleCandidates();
            SelectPaths(shelves.ShelfPaths(shelf.Id, VisibleCandidates().Select(c => c.BundlePath).ToList()));
            RefreshSummary();

            var members = shelves.ShelfMembers(shelf.Id);
            int gameSets = members.Count(m =>
                string.Equals(Path.GetExtension(m.Path), ".gam", StringComparison.OrdinalIgnoreCase));
            // With 10 members, 2 of them .gam game sets and 6 selected, 2 are reported as skipped.
            // Those are members outside the Layouts folder or hidden by the DX filter.
            int skipped = members.Count - gameSets - SelectedCandidates().Count;
            var lines = new List<string>
            {
                $"Loaded \"{shelf.Name}\": {SelectedCandidates().Count} of its {members.Count} machines.",
            };
            if (gameSets > 0)
            {
                lines.Add($"{gameSets} {(gameSets == 1 ? "is a game set" : "are game sets")}, which the Arcade skips for now; it launches Layouts folder bundles only.");
            }
            if (skipped > 0)
            {
                lines.Add($"{skipped} {(skipped == 1 ? "is" : "are")} not in the Layouts folder (or hidden by the DX filter) and {(skipped == 1 ? "was" : "were")} skipped.");
            }
            ShowLibraryStatus(string.Join(" ", lines));
        }

        /// <summary>
        /// Validation runs in order: name first, then the selection. A null shelf service returns
        /// silently, with no message.
        /// </summary>
        internal void OnSaveLibraryClick(object sender, RoutedEventArgs e)
        {
            string name = libraryNameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowLibraryStatus("Type a name to save this setup as a library.");
                return;
            }
            var selected = SelectedCandidates();
            if (selected.Count == 0)
            {
                ShowLibraryStatus("Select at least one machine before saving a shelf.");
                return;
            }
            if (shelves == null)
            {
                return;
            }

            // The grid size is clamped the same way as in GridCellCount, so the saved columns and
            // rows are always at least 1.
            int cols = Math.Max(1, double.IsNaN(colsBox.Value) ? 1 : (int)colsBox.Value);
            int rows = Math.Max(1, double.IsNaN(rowsBox.Value) ? 1 : (int)rowsBox.Value);
            var anchor = anchorChoice.SelectedIndex switch
            {
                0 => ArcadeAnchor.Left,
                2 => ArcadeAnchor.Right,
                _ => ArcadeAnchor.Centre,
            };
            // The anchor is stored as its enum name in lower case, for example "centre".
            var launch = new LibraryShelfLaunch(cols, rows, anchor.ToString().ToLowerInvariant(),
                georgeCheck.IsChecked.GetValueOrDefault(),
                soundCheck.IsChecked.GetValueOrDefault(),
                statsCheck.IsChecked.GetValueOrDefault(),
                transparentCheck.IsChecked.GetValueOrDefault(),
                dxOnlyCheck.IsChecked.GetValueOrDefault());
            // A non-null return is an error message for the user. updated tells whether an
            // existing shelf of that name was overwritten rather than a new one created.
            string? error = shelves.SaveArcadeShelf(name, selected.Select(c => c.BundlePath).ToList(), launch, out bool updated);
            if (error != null)
            {
                ShowLibraryStatus(error);
                return;
            }

            // Selects the stored spelling of the name when the shelf is found, and otherwise falls
            // back to the typed text.
            RefreshLibraryBox(FindShelf(name)?.Name ?? name);
            ShowLibraryStatus(updated
                ? $"Updated \"{name}\" ({selected.Count} machines)."
                : $"Saved \"{name}\" ({selected.Count} machines). It is on the Machines wall under Your shelves.");
        }

        internal void OnDeleteLibraryClick(object sender, RoutedEventArgs e)
        {
            // Falls back to the typed name when nothing is selected in the library box.
            var shelf = FindShelf(libraryBox.SelectedItem as string) ?? FindShelf(libraryNameBox.Text.Trim());
            if (shelf is null || shelves == null)
            {
                return;
            }
            shelves.DeleteShelf(shelf.Id);
            RefreshLibraryBox(null);
            libraryNameBox.Text = "";
            ShowLibraryStatus("Deleted \"" + shelf.Name + "\".");
        }

        /// <summary>
        /// Matches a shelf by the Id held in wanted.
        /// </summary>
        internal bool IsWanted(LibraryUserShelf shelf) => shelf.Id == wanted;
    }

    /// <summary>
    /// One cabinet button on the play surface and its input handlers.
    /// </summary>
    private sealed class PlayerButtonScope
    {
        public EmulatorHost owner = null!;
        public ButtonElement element = null!;
        public PlayButton button = null!;
        public Brush borderLit = null!;
        public Brush borderDim = null!;
        public MainWindow window = null!;
        public Image image = null!;
        public BitmapImage onImage = null!;
        public BitmapImage offImage = null!;
        public CabinetEffects.GlowHandle? buttonGlow;

        /// <summary>
        /// A coin slot press goes straight to the host as money for this element.
        /// </summary>
        internal void OnSlotPressed(object sender, PointerRoutedEventArgs e)
        {
            owner.InsertMoney(element);
        }

        /// <summary>
        /// Note slots also log the note value, or its pence value when no note is set, before
        /// inserting the money.
        /// </summary>
        internal void OnNoteSlotPressed(object sender, PointerRoutedEventArgs e)
        {
            KeyLog.Write($"click on note slot {element.Id} ({element.Note?.ToString() ?? element.NotePence?.ToString()})");
            owner.InsertMoney(element);
        }

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            window.OnPlayerButtonClicked(sender, owner);
        }

        internal void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            window.OnPlayerButtonPressed(sender, owner);
        }

        internal void OnReleased(object sender, PointerRoutedEventArgs e)
        {
            window.OnPlayerButtonReleased(sender, owner);
        }

        /// <summary>
        /// Losing pointer capture is handled as a release, so the button cannot stay held when the
        /// pointer leaves without a release event.
        /// </summary>
        internal void OnCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            window.OnPlayerButtonReleased(sender, owner);
        }
    }

    /// <summary>A latching control button: each click flips the input.</summary>
    private sealed class ToggleButtonScope
    {
        public bool on;
        public SolidColorBrush lit = null!;
        public SolidColorBrush dim = null!;
        public PlayerButtonScope parent = null!;

        /// <summary>
        /// The on state is held only in this object and sent to the host on every click. The lit
        /// state also uses a 2-pixel border against 1 when off.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            on = !on;
            parent.owner.SetControl(parent.element, on);
            parent.button.Background = on ? lit : dim;
            parent.button.BorderBrush = on ? parent.borderLit : parent.borderDim;
            parent.button.BorderThickness = new Thickness(on ? 2 : 1);
        }
    }

    /// <summary>An image button: picks the lit/unlit and pressed picture.</summary>
    private sealed class ImageButtonScope
    {
        public bool lampLit;
        public bool held;
        public BitmapImage? pressedOn;
        public BitmapImage? pressedOff;
        public PlayerButtonScope parent = null!;

        /// <summary>
        /// Chooses among up to four pictures. When the pressed picture for the current lamp state
        /// is null, the normal on or off picture is shown while held.
        /// </summary>
        internal void UpdateImage()
        {
            BitmapImage source;
            if (!lampLit)
            {
                source = held ? pressedOff ?? parent.offImage : parent.offImage;
            }
            else
            {
                source = held ? pressedOn ?? parent.onImage : parent.onImage;
            }
            parent.image.Source = source;
        }

        internal void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            held = true;
            UpdateImage();
        }

        internal void OnReleased(object sender, PointerRoutedEventArgs e)
        {
            held = false;
            UpdateImage();
        }

        internal void OnCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            held = false;
            UpdateImage();
        }
    }

    /// <summary>Follows an image button's lamp level: level 1 shows dimmed.</summary>
    private sealed class LampImageScope
    {
        public LampBinding imageBinding = null!;
        public int lastLevel;
        public ImageButtonScope images = null!;

        /// <summary>
        /// lastLevel starts at 0, so a first frame at level 0 changes nothing. Level 1 shows the
        /// lit picture at DimGlowOpacity, and level 2 or above shows it at full opacity.
        /// </summary>
        internal void OnFrame(CabinetFrame snapshot)
        {
            int level = CabinetRenderHelpers.LampLevel(snapshot, imageBinding);
            if (lastLevel == level)
            {
                return;
            }
            lastLevel = level;
            images.lampLit = level >= 1;
            images.UpdateImage();
            images.parent.image.Opacity = level == 1 ? DimGlowOpacity : 1d;
            images.parent.buttonGlow?.SetLit(images.lampLit);
        }
    }

    /// <summary>Lights the cancel button from the board's cancel glow.</summary>
    private sealed class CancelGlowScope
    {
        public bool? last;
        public SolidColorBrush lit = null!;
        public SolidColorBrush dim = null!;
        public PlayerButtonScope parent = null!;

        /// <summary>
        /// last starts as null, so the first frame always applies the brushes. After that, only a
        /// change of the board's cancel glow restyles the button.
        /// </summary>
        internal void OnFrame(CabinetFrame snapshot)
        {
            bool on = BoardCancelGlowOn(snapshot);
            if (last == on)
            {
                return;
            }
            last = on;
            parent.button.Background = on ? lit : dim;
            parent.button.BorderBrush = on ? parent.borderLit : parent.borderDim;
            parent.button.BorderThickness = new Thickness(on ? 2 : 1);
            parent.buttonGlow?.SetLit(on);
        }
    }

    /// <summary>Tints a button from its lamp binding.</summary>
    private sealed class LampTintScope
    {
        public LampBinding tintBinding = null!;
        public (int, byte)? boardLamp;
        public (int, byte)? second;
        public LampTint tint = null!;
        public PlayerButtonScope parent = null!;

        /// <summary>
        /// The level comes from the tint binding, plus the optional board lamp and second lamp
        /// pairs.
        /// </summary>
        internal int LevelFor(CabinetFrame snapshot)
            => CabinetRenderHelpers.ButtonLampLevel(snapshot, tintBinding, boardLamp, second);

        internal void OnFrame(CabinetFrame snapshot)
        {
            // The tint is applied first so the glow intensity reads the Brightness from this
            // frame.
            tint.Apply(snapshot);
            parent.buttonGlow?.SetIntensity(tint.Brightness);
        }
    }

    /// <summary>
    /// A segment LED display: builds its digits on the first frame and then
    /// updates only the digits whose segments changed.
    /// </summary>
    private sealed class SegmentDisplayScope
    {
        /// <summary>
        /// current is reused on every frame and must hold at least digits bytes.
        /// </summary>
        public int channel;
        public int digitOffset;
        public byte[] current = null!;
        public int digits;
        public byte[]? last;
        public bool built;
        public bool reverseDigits;
        public int decimalDigit;
        public StackPanel panel = null!;
        public SegmentLedStyle style;
        public string litColour = null!;
        public string unlitColour = null!;
        public int glow;

        /// <summary>
        /// Copies this display's slice of the channel's segment bytes into current. It then builds
        /// the digit views once, or updates only the digits that changed.
        /// </summary>
        internal void Update(CabinetFrame snapshot)
        {
            byte[] segments = snapshot.SegmentsFor(channel);
            for (int i = 0; i < digits; i++)
            {
                int index = digitOffset + i;
                // Indices outside the segment array read as 0. With digitOffset 4, 3 digits and 5
                // segment bytes, current becomes [s4, 0, 0].
                current[i] = index >= 0 && index < segments.Length ? segments[index] : (byte)0;
            }
            if (ByteArrayEquals(current, last))
            {
                return;
            }

            if (!built)
            {
                // With reverseDigits set, panel child i shows current[digits - 1 - i], so the last
                // byte appears leftmost.
                for (int i = 0; i < digits; i++)
                {
                    byte value = current[reverseDigits ? digits - 1 - i : i];
                    // decimalDigit is 1-based by panel position. A value of 2 lights the point on
                    // the second digit view, and 0 lights none.
                    bool point = i + 1 == decimalDigit;
                    panel.Children.Add(SegmentDigitView.Build(
                        SegmentDigitViewModel.From(value, point, style, litColour, unlitColour, glow)));
                }
                built = true;
            }
            else
            {
                for (int i = 0; i < digits; i++)
                {
                    int source = reverseDigits ? digits - 1 - i : i;
                    byte value = current[source];
                    // last and current are compared at the same source index, so the check stays
                    // correct when the digits are reversed.
                    if (last == null || last[source] != value)
                    {
                        bool point = i + 1 == decimalDigit;
                        SegmentDigitView.Update(panel.Children[i],
                            SegmentDigitViewModel.From(value, point, style, litColour, unlitColour, glow));
                    }
                }
            }
            // A clone is stored because current is overwritten on the next frame. Without the
            // clone, every later comparison would see no change.
            last = (byte[])current.Clone();
        }
    }

    /// <summary>A text segment display's render state.</summary>
    private sealed partial class DisplayTextScope
    {
        public string initial = null!;
        public string family = null!;
        public double size;
        public int spacing;
        public Brush colour = null!;
        public SegmentDisplayElement element = null!;
        public byte[]? last;
        public DisplayVisual display = null!;
    }
}
