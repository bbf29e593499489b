/*
 * Edits the shared EditorSettings object in a window of categorised cards. Each control is seeded
 * from the settings, and each change writes its value back and, where one exists, calls the
 * matching apply callback or hook so the running program picks it up. Cards come from markup and
 * from code built here, and each is recorded in a search index. The search box filters that index,
 * then switches category, scrolls to the card and flashes it. The library page works through the
 * LibraryService reached via the hooks and rebuilds its rows and status lines after each action.
 * Navigation and the code-built cards are set up before SeedFromSettings, and handlers that test
 * _populating ignore events raised until seeding ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Sellaren.Cabinet;
using Sellaren.WinUI;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.Migration;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.System;
using Windows.UI.Text;
using WinRT.Interop;

namespace Sellaren.WinUI;

/// <summary>
/// The editor's settings, as an overlapped window centred on the main window.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Created on first need by BuildLegacyFolderRows or BuildLibraryFolderRows and then shared.
    /// This way the legacy-folder rows and the button that adds the Mfme folder to the library read
    /// the same resolved folders.
    /// </summary>
    private LegacyLayoutFolders? _legacyFolders;
    /// <summary>
    /// The fields from here to _libraryDataLine hold controls built in code by the library cards.
    /// They stay null until AddLibraryCards and its helpers run, which is why the refresh methods
    /// test them or assert them non-null.
    /// </summary>
    private StackPanel? _libraryFolderRows;
    /// <summary>
    /// Starts hidden. BuildLibraryFolderRows decides whether to show it, and its Tag carries the
    /// resolved folder path to the click handler.
    /// </summary>
    private Button? _addMfmeFolderButton;
    private TextBlock? _catalogueLine;
    private TextBlock? _catalogueFile;
    private Button? _reimportCatalogue;
    private Button? _removeCatalogue;
    private TextBlock? _libraryDataLine;
    /// <summary>
    /// The card currently drawn with the accent border after a search landing, and the one-shot
    /// timer that clears it. Both live in fields so a second landing can undo the first before the
    /// timer runs out.
    /// </summary>
    private Border? _flashedCard;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _flashTimer;
    /// <summary>
    /// The settings object being edited. Handlers change its properties in place, so the caller
    /// that passed it in sees the edits with no save step in this window.
    /// </summary>
    private readonly EditorSettings _settings;
    /// <summary>
    /// When set, the markup controls are disabled through the scroll viewer, and the code-built
    /// buttons and many handlers test it themselves and return early.
    /// </summary>
    private readonly bool _isReadOnly;
    /// <summary>
    /// Callbacks from the owner, each run after the setting it is named after has been written, so
    /// the running cabinet can take up the new value.
    /// </summary>
    private readonly Action _applyGeorgeDriftStop;
    private readonly Action _applyGeorgeSpinStop;
    private readonly Action _applyMachineSounds;
    private readonly Action _applyDeveloperTools;
    private readonly Action _applyEmulateHopperLevels;
    private readonly Action _applyVisualEffects;
    private readonly Action _applyGlassReflection;
    private readonly Action _applySaveGameStateOnFinish;
    private readonly Action _applyPacDrive;
    private readonly Action _applyBoardSettings;
    /// <summary>
    /// Passed to CabinetSettingsPages, both for the Machine page and for the machine's own autoplay
    /// cards.
    /// </summary>
    private readonly string? _boardSettingsPage;
    /// <summary>
    /// Not null after construction: a missing hooks argument is replaced by
    /// SettingsWindowHooks.None, so calls through it need no null checks.
    /// </summary>
    private readonly SettingsWindowHooks _hooks;
    /// <summary>
    /// True while controls are being filled from _settings, so their change events are not taken
    /// for user edits. It is raised in the constructor and again by SeedFromSettings, and cleared
    /// at the end of SeedFromSettings.
    /// </summary>
    private bool _populating;
    // Set once the drift box's inner text box has been found and hooked.
    private bool _driftTextHooked;
    // Same for the spin-stop box.
    private bool _spinsTextHooked;

    /// A window that edits the settings the current cabinet reads.
    /// <param name="boardSettingsPage">The open machine's own settings page, if it has any.</param>
    /// <param name="applyBoardSettings">Applies the machine's settings to a cabinet once they have been edited.</param>
    /// <param name="hooks">Applies an edit made here to the rest of the program. The window works with a null one.</param>
    public SettingsWindow(
        EditorSettings settings,
        bool isReadOnly,
        Action applyGeorgeDriftStop,
        Action applyGeorgeSpinStop,
        Action applyMachineSounds,
        Action applyDeveloperTools,
        Action applyEmulateHopperLevels,
        Action applyVisualEffects,
        Action applyGlassReflection,
        Action applySaveGameStateOnFinish,
        Action applyPacDrive,
        string? boardSettingsPage = null,
        Action? applyBoardSettings = null,
        SettingsWindowHooks? hooks = null)
    {
        // Fields are stored before anything else, because InitialiseNavigation and
        // SeedFromSettings below read the settings, the hooks and the callbacks.
        _settings = settings;
        _isReadOnly = isReadOnly;
        _applyGeorgeDriftStop = applyGeorgeDriftStop;
        _applyGeorgeSpinStop = applyGeorgeSpinStop;
        _hooks = hooks ?? SettingsWindowHooks.None;
        _applyMachineSounds = applyMachineSounds;
        _applyDeveloperTools = applyDeveloperTools;
        _applyEmulateHopperLevels = applyEmulateHopperLevels;
        _applyVisualEffects = applyVisualEffects;
        _applyGlassReflection = applyGlassReflection;
        _applySaveGameStateOnFinish = applySaveGameStateOnFinish;
        _applyPacDrive = applyPacDrive;
        _boardSettingsPage = boardSettingsPage;
        // A missing board callback becomes a no-op, so OnGameVolumeToggled and the Machine page
        // can call it without checking for null.
        _applyBoardSettings = applyBoardSettings ?? (() => { });
        // Raised before InitializeComponent, so handlers wired in markup that test it do nothing
        // while the controls are created and then seeded.
        _populating = true;

        InitializeComponent();
        // Every value of the enum becomes an item. That lets SeedFromSettings select the stored
        // quality by value and lets OnVisualEffectsQualityChanged read an enum back from
        // SelectedItem.
        VisualEffectsQualityBox.ItemsSource = Enum.GetValues<VisualEffectsQuality>();
        SellarenWindowChrome.TryApplyMica(this);

        Title = "Settings";
        // Only an overlapped presenter takes a minimum size. With any other presenter, the window
        // just gets the initial size set below.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Under this width the navigation list and a setting's description cannot
            // both be read; the window should not be sizeable below it.
            presenter.PreferredMinimumWidth = 780;
            // The height floor that goes with the width floor above. The initial size below, 980
            // by 700, sits comfortably above both.
            presenter.PreferredMinimumHeight = 520;
        }
        // Resized before it is tracked and placed on the owner.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(980, 700));
        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // Builds the categories, the search index and the code-built cards before seeding, so
        // those cards are created from the settings as they stand at this moment.
        InitialiseNavigation();

        // The number boxes commit only on LostFocus and Enter, so their inner text boxes
        // are hooked as well and every edit is stored as it is typed.
        GeorgeDriftStopBox.Loaded += OnDriftBoxLoaded;
        // LayoutUpdated is kept as a second trigger because the inner text box may not yet be in
        // the visual tree when Loaded fires.
        GeorgeDriftStopBox.LayoutUpdated += OnDriftBoxLayoutUpdated;

        GeorgeSpinStopBox.Loaded += OnSpinsBoxLoaded;
        GeorgeSpinStopBox.LayoutUpdated += OnSpinsBoxLayoutUpdated;

        // Disabling the scroll viewer disables the controls inside it, and the notice is shown to
        // say why. The code-built buttons also check _isReadOnly on their own.
        if (_isReadOnly)
        {
            SettingsScrollViewer.IsEnabled = false;
            ArcadeReadOnlyText.Visibility = Visibility.Visible;
        }

        // Seeding comes last and ends by clearing _populating; from then on, control events count
        // as edits.
        SeedFromSettings();
    }

    /// <summary>
    /// Rebuilds one row per legacy app from scratch, so it can be called again after a browse or a
    /// reset to show the new state.
    /// </summary>
    private void BuildLegacyFolderRows()
    {
        _legacyFolders ??= LegacyLayoutFolders.ForThisMachine();
        LegacyFolderRows.Children.Clear();
        foreach (LegacyApp app in LegacyLayoutFolders.Apps)
        {
            // chosen is the folder the user set, if any. found is the folder actually resolved,
            // which can differ from the chosen one or be null when nothing is found.
            string? chosen = _legacyFolders.Chosen(app);
            string? found = _legacyFolders.Resolve(app);
            // Three columns: a fixed label 52 wide, a path column taking the remaining width, and
            // the buttons at their own width.
            Grid row = new() { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock header = new()
            {
                Text = LegacyLayoutFolders.Label(app),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetColumn(header, 0);

            StackPanel pathColumn = new() { Spacing = 1 };
            // Shows the resolved folder first, then the chosen one, then a placeholder. For
            // example, a chosen folder with nothing resolved shows the chosen path, with the
            // missing note added below it.
            pathColumn.Children.Add(new TextBlock
            {
                Text = found ?? chosen ?? "(not found on this computer)",
                FontFamily = new FontFamily("Consolas"),
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            // The chosen path is expanded with GetFullPath and compared with the resolved one
            // ignoring case, so a relative or differently cased form of the same folder does not
            // count as a substitute. Only a real difference produces the note naming the chosen
            // folder.
            if (chosen != null && found != null
                && !string.Equals(Path.GetFullPath(chosen), found, StringComparison.OrdinalIgnoreCase))
            {
                pathColumn.Children.Add(new TextBlock
                {
                    Text = $"The folder you chose ({chosen}) is missing, so this one is used.",
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
                });
            }
            else if (chosen != null && found == null)
            {
                pathColumn.Children.Add(new TextBlock
                {
                    Text = "This folder is missing.",
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
                });
            }
            Grid.SetColumn(pathColumn, 1);

            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
            // The app travels in Tag, and the click handlers pattern-match it back out of the
            // sender.
            Button browse = new() { Content = "Browse...", Tag = app, IsEnabled = !_isReadOnly };
            browse.Click += OnBrowseLegacyFolder;
            buttons.Children.Add(browse);
            // Reset is offered only when a folder was chosen; otherwise the row already shows the
            // default and there is nothing to undo.
            Button reset = new() { Content = "Reset to default", Tag = app, IsEnabled = !_isReadOnly && chosen != null };
            reset.Click += OnResetLegacyFolder;
            buttons.Children.Add(reset);
            Grid.SetColumn(buttons, 2);

            row.Children.Add(header);
            row.Children.Add(pathColumn);
            row.Children.Add(buttons);
            LegacyFolderRows.Children.Add(row);
        }
    }

    private void OnOpenDialogShortcutsToggled(object sender, RoutedEventArgs e)
    {
        // Returns during seeding, so filling the switch does not write back the value it was just
        // given.
        if (_populating || sender is not ToggleSwitch toggle) return;
        _settings.OpenDialogFolderShortcuts = toggle.IsOn;
    }

    private void OnBrowseLegacyFolder(object sender, RoutedEventArgs e)
    {
        // Guards against three cases: a read-only window, rows used before _legacyFolders exists,
        // and a sender whose Tag holds no app.
        if (_isReadOnly || _legacyFolders is null || sender is not Button { Tag: LegacyApp app }) return;
        nint owner = WindowNative.GetWindowHandle(this);
        // The picker is owned by this window's handle. A non-null result means a folder was
        // stored, and the rows are rebuilt to show it; a cancelled pick leaves them unchanged.
        if (MainWindow.AskForLegacyFolder(_legacyFolders, app, owner) != null) BuildLegacyFolderRows();
    }

    private void OnResetLegacyFolder(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly || _legacyFolders is null || sender is not Button { Tag: LegacyApp app }) return;
        // Reset reports whether anything changed, and the rows are rebuilt only in that case.
        if (_legacyFolders.Reset(app)) BuildLegacyFolderRows();
    }

    /// The library, or null on a logic-only run that never opens one.
    private LibraryService? Library => _hooks.Library;

    /// True when a catalogue can be changed: an edition with its own data and a
    /// library that actually opened.
    private bool LibraryWritable => !_isReadOnly && Library is { IsReadOnly: false };

    private void AddLibraryCards()
    {
        // Kept in a field so BuildLibraryFolderRows can refill it after adds, removes and imports
        // without rebuilding the card.
        _libraryFolderRows = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };

        StackPanel useButtons = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        Button addFolder = new() { Content = "Add folder...", IsEnabled = LibraryWritable };
        addFolder.Click += OnAddLibraryFolder;
        useButtons.Children.Add(addFolder);
        // The label comes from LegacyLayoutFolders, so the button names the same app the legacy
        // rows show.
        _addMfmeFolderButton = new Button { Content = "Add the " + LegacyLayoutFolders.Label(LegacyApp.Mfme) + " folder", Visibility = Visibility.Collapsed };
        _addMfmeFolderButton.Click += OnAddMfmeLibraryFolder;
        useButtons.Children.Add(_addMfmeFolderButton);

        StackPanel foldersBody = new();
        foldersBody.Children.Add(_libraryFolderRows);
        foldersBody.Children.Add(useButtons);

        // Three texts, picked in order: no library, a library that opened read-only, or one that
        // can be changed.
        string foldersText = Library == null
            ? "The machine library could not be opened, so there is nothing to set here."
            : Library.IsReadOnly
                ? "This catalogue was made by a newer SELLAREN, so it is shown but not changed."
                : "The Machines wall lists every layout and game set in these folders. Added folders are searched with all their subfolders; nothing is downloaded from the cloud while scanning.";
        // Each card is added with its category tag, a display line and the keywords the search
        // matches against. The glyph argument only picks the card's icon.
        AddCard(PanelLibrary, "library", BoardSettingsCards.Custom(BoardSettingsCards.Glyph('\xE8B7'),
            "Watched folders", foldersText, null, foldersBody),
            "Watched folders", "library machines folders watched scan add remove mfme game sets gam wall catalogue");

        AddCard(PanelLibrary, "library", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE7B8'), "Show archive folders",
            "Machines found under folders named Archive, _Archive, _OLD and the like are catalogued but hidden. Searching for the word archive shows them once.",
            _settings.LibraryShowArchive, on =>
            {
                // Written before the hook runs, so the hook sees the new value when it reapplies
                // the archive filter.
                _settings.LibraryShowArchive = on;
                _hooks.ApplyLibraryArchive();
            }), "Show archive folders", "library archive old hidden folders show machines");

        // The rescan action uses a null-conditional call, so it does nothing when there is no
        // library.
        Border rescanCard = BoardSettingsCards.ButtonCard(
            BoardSettingsCards.Glyph('\xE72C'), "Rescan now",
            "Looks through the watched folders again. Only new or changed files are read.",
            "Rescan now", () => Library?.Rescan());
        // This call gives ButtonCard no enabled state, so a library that cannot be changed is
        // shown by turning off hit testing and dimming the card to half opacity.
        rescanCard.IsHitTestVisible = LibraryWritable;
        rescanCard.Opacity = LibraryWritable ? 1 : 0.5;
        AddCard(PanelLibrary, "library", rescanCard, "Rescan the library now", "library rescan scan refresh update machines");

        // The data card and the catalogue cards are added after rescan, so they sit below it on
        // the page. The folder rows are filled last, once their panel exists.
        AddLibraryDataCard();
        AddCatalogueCards();
        BuildLibraryFolderRows();
    }

    private void AddCatalogueCards()
    {
        // LibraryText.CatalogueLine is handed null both when there is no library and when the
        // library holds no catalogue.
        _catalogueLine = new TextBlock
        {
            Text = LibraryText.CatalogueLine(Library?.Catalogue),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The catalogue path, or empty when there is none; monospaced and selectable so it can be
        // copied.
        _catalogueFile = new TextBlock
        {
            Text = Library?.Catalogue?.Path ?? string.Empty,
            FontFamily = new FontFamily("Consolas"),
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
        };
        Button chooseCatalogue = new() { Content = "Choose file...", IsEnabled = LibraryWritable };
        chooseCatalogue.Click += OnChooseCatalogue;
        // Re-import and Remove need an existing catalogue as well as a writable library.
        // RefreshCatalogueCard and OnRemoveCatalogue keep these two buttons in step afterwards.
        _reimportCatalogue = new Button { Content = "Re-import", IsEnabled = LibraryWritable && Library?.Catalogue != null };
        _reimportCatalogue.Click += OnReimportCatalogue;
        _removeCatalogue = new Button { Content = "Remove", IsEnabled = LibraryWritable && Library?.Catalogue != null };
        _removeCatalogue.Click += OnRemoveCatalogue;
        Button exportCorrections = new() { Content = "Export corrections...", IsEnabled = LibraryWritable };
        exportCorrections.Click += OnExportCorrections;

        StackPanel useButtons = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        useButtons.Children.Add(chooseCatalogue);
        useButtons.Children.Add(_reimportCatalogue);
        useButtons.Children.Add(_removeCatalogue);
        useButtons.Children.Add(exportCorrections);

        StackPanel catalogueBody = new() { Spacing = 2 };
        catalogueBody.Children.Add(_catalogueLine);
        catalogueBody.Children.Add(_catalogueFile);
        catalogueBody.Children.Add(useButtons);
        AddCard(PanelLibrary, "library", BoardSettingsCards.Custom(BoardSettingsCards.Glyph('\xE8F1'),
            "ROM catalogue file", "Your own ClrMamePro catalogue (a .dat, or the .zip it came in). SELLAREN matches each machine's game ROMs against it to suggest titles and makers, and reads it where it is: nothing is copied.",
            null, catalogueBody),
            "ROM catalogue file", "library rom catalogue dat clrmamepro zip identify match maker title suggested corrections export maintainer");

        // The action discards the task, so the click returns at once while the confirmation dialog
        // and the identify step run on their own.
        Border identifyCard = BoardSettingsCards.ButtonCard(
            BoardSettingsCards.Glyph('\xE896'), "Identify everything",
            "Machines whose game ROMs are only in the cloud are left unidentified, so nothing downloads. This downloads them all and identifies every machine; it says how much first.",
            "Identify everything...", () => _ = IdentifyEverythingAsync());
        identifyCard.IsHitTestVisible = LibraryWritable;
        identifyCard.Opacity = LibraryWritable ? 1 : 0.5;
        AddCard(PanelLibrary, "library", identifyCard, "Identify everything", "library identify everything download cloud onedrive hash fingerprint");
    }

    private void AddLibraryDataCard()
    {
        // The status line below the export and import buttons. It shows progress, then the text
        // each operation returns.
        _libraryDataLine = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
        };
        // Exporting only reads the library, so it also works on a read-only one.
        Button export = new() { Content = "Export...", IsEnabled = !_isReadOnly && Library != null };
        export.Click += OnExportLibrary;
        // Import changes the library, so unlike export it needs LibraryWritable.
        Button import = new() { Content = "Import...", IsEnabled = LibraryWritable };
        import.Click += OnImportLibrary;

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(export);
        buttons.Children.Add(import);

        StackPanel dataBody = new();
        dataBody.Children.Add(buttons);
        dataBody.Children.Add(_libraryDataLine);
        AddCard(PanelLibrary, "library", BoardSettingsCards.Custom(BoardSettingsCards.Glyph('\xEDE1'),
            "Your library data", "Favourites, play history, tags, corrections and shelves, saved to a file you can import on another PC or after a reinstall. Importing adds to what is here and never removes anything.",
            null, dataBody),
            "Your library data", "library export import backup move reinstall shelves tags favourites corrections history json");
    }

    /// <summary>
    /// Picks a save file, starting in the Documents SELLAREN folder, and shows Saving... until
    /// ExportAsync returns the text that replaces it. A null pick changes nothing.
    /// </summary>
    private async void OnExportLibrary(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly || Library is not LibraryService library) return;
        string? file = Sellaren.WinUI.Interop.FileDialog.PickSaveFile(WindowNative.GetWindowHandle(this), LibraryDataFolder(),
            "library-export.json",
            new[] { ("Library export (*.json)", "*.json") }, "json",
            "Export your library data");
        if (file is null) return;
        // Safe to dereference: the click can only come from a button AddLibraryDataCard built
        // alongside this line.
        _libraryDataLine!.Text = "Saving...";
        _libraryDataLine.Text = await library.ExportAsync(file);
    }

    private async void OnImportLibrary(object sender, RoutedEventArgs e)
    {
        if (!LibraryWritable || Library is null) return;
        string? file = Sellaren.WinUI.Interop.FileDialog.PickSingleFile(WindowNative.GetWindowHandle(this), LibraryDataFolder(),
            new[] { ("Library export (*.json)", "*.json"), ("All files", "*.*") }, "Import library data");
        if (file is null) return;
        _libraryDataLine!.Text = "Importing...";
        _libraryDataLine.Text = await Library.ImportAsync(file);
        // The rows are rebuilt after the import so the folder list shows the library as it now
        // stands.
        BuildLibraryFolderRows();
    }

    /// <summary>
    /// Same pattern as the library export, but it writes the corrections to a text file and reports
    /// on the catalogue line instead.
    /// </summary>
    private async void OnExportCorrections(object sender, RoutedEventArgs e)
    {
        if (!LibraryWritable || Library is null) return;
        string? file = Sellaren.WinUI.Interop.FileDialog.PickSaveFile(WindowNative.GetWindowHandle(this), LibraryDataFolder(),
            "library-corrections.txt",
            new[] { ("Text file (*.txt)", "*.txt") }, "txt",
            "Export corrections for the ROM catalogue");
        if (file is null) return;
        _catalogueLine!.Text = "Saving the corrections...";
        string answer = await Library.ExportCorrectionsAsync(file);
        RefreshCatalogueCard();
        // After the refresh, or its fresh reading of the catalogue line would
        // overwrite the result of the very action it belongs to.
        _catalogueLine.Text = answer;
    }

    /// The Documents folder a catalogue or a data file is kept in, created if it
    /// is not there, so a picker opens where SELLAREN keeps things.
    private static string? LibraryDataFolder()
    {
        // The path is Documents\SELLAREN. CreateDirectory returns without error when the folder is
        // already there.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SELLAREN");
        try
        {
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-reads the catalogue from the library into the status line, the path line and the two
    /// buttons that depend on a catalogue existing.
    /// </summary>
    private void RefreshCatalogueCard()
    {
        // Null before the library cards are built or without a library.
        if (_catalogueLine is null || Library is not LibraryService library) return;
        _catalogueLine.Text = LibraryText.CatalogueLine(library.Catalogue);
        _catalogueFile!.Text = library.Catalogue?.Path ?? string.Empty;
        _reimportCatalogue!.IsEnabled = LibraryWritable && library.Catalogue != null;
        _removeCatalogue!.IsEnabled = LibraryWritable && library.Catalogue != null;
    }

    /// <summary>
    /// Opens the picker in the current catalogue's folder, or with no start folder when there is
    /// none. Both .dat and .zip files are offered.
    /// </summary>
    private async void OnChooseCatalogue(object? sender, RoutedEventArgs e)
    {
        if (!LibraryWritable) return;
        nint owner = WindowNative.GetWindowHandle(this);
        string? current = Library?.Catalogue?.Path;
        string? file = Sellaren.WinUI.Interop.FileDialog.PickSingleFile(owner, current != null ? Path.GetDirectoryName(current) : null,
            new[] { ("ROM catalogue (*.dat, *.zip)", "*.dat;*.zip"), ("All files", "*.*") }, "Choose your ROM catalogue");
        // A cancelled pick returns null and nothing is imported.
        if (file != null) await ImportCatalogueAsync(file);
    }

    private async void OnReimportCatalogue(object sender, RoutedEventArgs e)
    {
        // The path of the catalogue the library already holds, read again.
        if (LibraryWritable && Library?.Catalogue is not null)
            await ImportCatalogueAsync(Library.Catalogue.Path);
    }

    /// <summary>
    /// LibraryWritable is true only with a non-null library, so the null-forgiving Library! holds.
    /// The card is then set by hand to the no-catalogue state rather than re-read.
    /// </summary>
    private void OnRemoveCatalogue(object? sender, RoutedEventArgs e)
    {
        if (!LibraryWritable) return;
        Library!.RemoveCatalogue();
        _catalogueLine!.Text = LibraryText.CatalogueLine(null);
        _catalogueFile!.Text = string.Empty;
        _reimportCatalogue!.IsEnabled = false;
        _removeCatalogue!.IsEnabled = false;
    }

    /// <summary>
    /// Shows progress, imports, and on success re-reads the whole card. ImportCatalogue returns
    /// null when it accepts the file and a reason when it refuses.
    /// </summary>
    private async Task ImportCatalogueAsync(string path)
    {
        _catalogueLine!.Text = "Reading the catalogue...";
        string? refused = await Library!.ImportCatalogue(path);
        // On refusal the reason is shown and the buttons keep their previous state.
        if (refused != null)
        {
            _catalogueLine.Text = "That file could not be read as a ROM catalogue: " + refused;
            return;
        }
        RefreshCatalogueCard();
    }

    /// <summary>
    /// Says how much would be downloaded before doing any of it, then identifies every
    /// machine, including the ones whose game ROMs are only in OneDrive.
    /// </summary>
    private async Task IdentifyEverythingAsync()
    {
        // Guarded again here because the card is only dimmed, not disabled, and the click can
        // still reach this method.
        if (!LibraryWritable || Library is not LibraryService library) return;
        // The amount held only in the cloud decides both the wording and the button label. Zero
        // gives the nothing-to-download text and a plain Identify button.
        long cloudBytes = library.CloudRomBytes;
        // DefaultButton Close makes Cancel the default choice. XamlRoot is required so the dialog
        // knows which window to show over.
        ContentDialog dialog = new()
        {
            Title = "Identify everything?",
            Content = cloudBytes > 0
                ? $"This downloads {LibraryText.Size(cloudBytes)} from OneDrive: the game ROMs of every machine whose files are only in the cloud. They stay on this PC afterwards."
                : "Every machine's game ROMs are already on this PC, so nothing needs downloading. Identify everything now?",
            PrimaryButtonText = cloudBytes > 0 ? "Download and identify" : "Identify",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        // Any result but the primary button, including a dismissal with Escape, leaves the library
        // untouched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            library.IdentifyEverything();
    }

    /// <summary>
    /// Refills the watched-folder rows and updates the Mfme button. It does nothing before the
    /// library cards exist, and shows no rows without a library.
    /// </summary>
    private void BuildLibraryFolderRows()
    {
        if (_libraryFolderRows is null) return;
        _libraryFolderRows.Children.Clear();
        LibraryService? library = Library;
        if (library is null) return;
        // The default folder is listed first and cannot be removed. The user roots follow, each
        // with its own Remove button.
        string? defaultFolder = library.DefaultFolder;
        if (defaultFolder != null)
            _libraryFolderRows.Children.Add(LibraryFolderRow(defaultFolder,
                "The SELLAREN Layouts folder, top level only", removable: false));
        var roots = library.UserRoots;
        foreach (var root in roots)
            _libraryFolderRows.Children.Add(LibraryFolderRow(root.Path, "With all its subfolders", removable: true));

        // Shares the lazily created legacy folders with the legacy rows.
        _legacyFolders ??= LegacyLayoutFolders.ForThisMachine();
        string? mfme = _legacyFolders.Resolve(LegacyApp.Mfme);
        // Compares full paths ignoring case, so the same folder written differently still counts
        // as added. For example, a root of c:\games\mfme matches a resolved C:\Games\MFME, and the
        // button stays hidden.
        bool mfmeAdded = mfme != null && roots.Any(r => string.Equals(Path.GetFullPath(r.Path), Path.GetFullPath(mfme), StringComparison.OrdinalIgnoreCase));
        if (_addMfmeFolderButton is not null)
        {
            // Shown only when an Mfme folder resolves and is not yet a root. The path rides in Tag
            // for the click handler.
            _addMfmeFolderButton.Visibility = mfme != null && !mfmeAdded ? Visibility.Visible : Visibility.Collapsed;
            _addMfmeFolderButton.Tag = mfme;
            _addMfmeFolderButton.IsEnabled = LibraryWritable;
        }
    }

    /// <summary>
    /// One row: the path in a monospaced, selectable line; a caption that adds a missing note when
    /// the folder is absent at build time; and, for user roots only, a Remove button.
    /// </summary>
    private Grid LibraryFolderRow(string folder, string note, bool removable)
    {
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel details = new() { Spacing = 1 };
        details.Children.Add(new TextBlock
        {
            Text = folder,
            FontFamily = new FontFamily("Consolas"),
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap
        });
        details.Children.Add(new TextBlock
        {
            Text = Directory.Exists(folder) ? note : $"{note} (this folder is missing)",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
        });
        row.Children.Add(details);

        if (removable)
        {
            // The folder path in Tag is what OnRemoveLibraryFolder later passes to RemoveRoot.
            Button remove = new() { Content = "Remove", Tag = folder, IsEnabled = LibraryWritable, VerticalAlignment = VerticalAlignment.Top };
            remove.Click += OnRemoveLibraryFolder;
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
        }
        return row;
    }

    /// <summary>
    /// The picker starts in the library's default folder. A chosen folder is added as a root and
    /// the rows are rebuilt, which may also hide the Mfme button.
    /// </summary>
    private void OnAddLibraryFolder(object? sender, RoutedEventArgs e)
    {
        if (!LibraryWritable || Library is null) return;
        nint owner = WindowNative.GetWindowHandle(this);
        string? folder = Sellaren.WinUI.Interop.FileDialog.PickFolder(owner, Library.DefaultFolder, "Choose a folder for the machine library to watch");
        if (folder is null) return;
        Library.AddRoot(folder);
        BuildLibraryFolderRows();
    }

    private void OnAddMfmeLibraryFolder(object? sender, RoutedEventArgs e)
    {
        // Takes the path from the button's Tag, which BuildLibraryFolderRows set to the resolved
        // Mfme folder.
        if (!LibraryWritable || sender is not Button { Tag: string folder }) return;
        Library!.AddRoot(folder);
        BuildLibraryFolderRows();
    }

    private void OnRemoveLibraryFolder(object? sender, RoutedEventArgs e)
    {
        // The folder string in Tag is exactly the path shown on the row.
        if (!LibraryWritable || sender is not Button { Tag: string folder }) return;
        Library!.RemoveRoot(folder);
        BuildLibraryFolderRows();
    }

    // === the page's own structure: categories, search and the pages themselves ===

    /// One entry a search can land on: a card, the category it lives in, and the words
    /// it is found under besides its own display text.
    private sealed record SettingSearchEntry(string Display, string Keywords, string CategoryTag, Border Card)
    {
        /// The lower-cased text everything is matched against.
        public string Haystack { get; } = (Display + " " + Keywords).ToLowerInvariant();

        /// <summary>
        /// The suggestion list shows items by their ToString, so the display text is what appears
        /// in it.
        /// </summary>
        public override string ToString() => Display;
    }

    /// The stack panel for each navigation item, keyed by its tag, with the title the
    /// window chrome shows when that category is in view.
    private readonly Dictionary<string, (StackPanel panel, string title)> _categories = new();
    /// <summary>
    /// Filled in order: first the markup cards, then the Machine page, then the shared cards, then
    /// the library cards. The order matters, because a submitted query with no chosen suggestion
    /// lands on the first match.
    /// </summary>
    private readonly List<SettingSearchEntry> _searchIndex = new();

    private void InitialiseNavigation()
    {
        // The keys here are the tags used by AddCard and the search entries, and, through
        // OnNavSelectionChanged, by the navigation items. A tag missing here is ignored by
        // ShowCategory.
        _categories["general"] = (PanelGeneral, "General");
        _categories["sound"] = (PanelSound, "Sound");
        _categories["visuals"] = (PanelVisuals, "Visuals");
        _categories["george"] = (PanelGeorge, "Autoplay");
        _categories["board"] = (PanelBoard, "Machine");
        _categories["emulation"] = (PanelEmulation, "Emulation");
        _categories["library"] = (PanelLibrary, "Library");
        _categories["diagnostics"] = (PanelDiagnostics, "Diagnostics");
        _categories["developer"] = (PanelDeveloper, "Developer");

        // What the search can land on among the cards laid out in markup.
        _searchIndex.AddRange(new[]
        {
            new SettingSearchEntry("Keep aspect ratio of the window when resizing",
                "window size resize aspect ratio", "general", CardKeepAspect),
            new SettingSearchEntry("Keep the cabinet above other windows",
                "window pin topmost always on top front", "general", CardAlwaysOnTop),
            new SettingSearchEntry("Fit canvas to content on save",
                "canvas editor layout trim margin save", "general", CardAutoFitCanvas),
            new SettingSearchEntry("Save game state when finished",
                "resume save state continue close reopen boot snapshot where left off", "general", CardSaveGameState),
            new SettingSearchEntry("When RAM is cleared, reload the set's own RAM",
                "clear ram reset wipe battery memory set restore reload cold start mfme .ram", "general", CardReloadSetRam),
            new SettingSearchEntry("Check for updates automatically",
                "update updates version upgrade new release download install check", "general", CardCheckUpdates),
            new SettingSearchEntry("Layouts folder",
                "layouts folder path location profiles change reset default", "general", CardLayoutsFolder),
            new SettingSearchEntry("Show layout folder shortcuts in the Open dialog",
                "open dialog file layouts in list folder shortcuts dropdown change folder hide show legacy older emulator",
                "general", CardLegacyLayoutFolders),
            new SettingSearchEntry("Legacy layout folders",
                "legacy layout folders open older emulator efme pfme game sets gam browse reset default",
                "general", CardLegacyLayoutFolders),
            new SettingSearchEntry("Data folder",
                "data folder path location battery nvram settings logs change move put back default", "general", CardDataFolder),
            new SettingSearchEntry("Import from EFME and PFME",
                "import migrate copy efme pfme old previous settings battery layouts saved games", "general", CardLegacyImport),
            new SettingSearchEntry("Turn sound on when the app loads",
                "sound audio mute startup boot load default", "sound", CardDefaultSound),
            new SettingSearchEntry("Use the game's own volume setting",
                "volume level quiet loud game test menu refill own setting", "sound", CardGameVolume),
            new SettingSearchEntry("Play machine sounds",
                "machine sounds mechanical reel hopper coin slide samples", "sound", CardMachineSounds),
            new SettingSearchEntry("Machine sound volume",
                "volume level loudness", "sound", CardMachineSounds),
            new SettingSearchEntry("Sounds to play",
                "coin in out rejected hopper motor payout slide reel spin meter tick click individual choose which", "sound", CardMachineSounds),
            new SettingSearchEntry("Visual effects quality",
                "visual effects quality glow phosphor performance off", "visuals", CardEffects),
            new SettingSearchEntry("Lamp bloom", "lamp bloom glow strength", "visuals", CardEffects),
            new SettingSearchEntry("LED display glow", "led segment display glow strength", "visuals", CardEffects),
            new SettingSearchEntry("Glass reflection", "glass reflection gloss shine strength", "visuals", CardGlass),
            new SettingSearchEntry("Reel settle bounce", "reel settle bounce overshoot amount", "visuals", CardReels),
            new SettingSearchEntry("Reel stop firmness", "reel stop soft hard firmness landing", "visuals", CardReels),
            new SettingSearchEntry("Reel lamps", "reel lamps backlight window rows dim always lit off follow game", "visuals", CardReelLamps),
            new SettingSearchEntry("Stop autoplay at an RTP drift limit",
                "george autoplay rtp drift stop limit target pounds", "george", CardGeorgeDrift),
            new SettingSearchEntry("Stop autoplay after a set number of spins",
                "george autoplay stop spins limit count 10000 experiment", "george", CardGeorgeSpinStop),
            new SettingSearchEntry("Use published corrections",
                "corrections fixes layout compatibility download update published heals", "general", CardLayoutCompatibilityUpdates),
            new SettingSearchEntry("Drive a physical PacDrive board",
                "pacdrive ultimarc led output outputs lamps physical cabinet board relay hid", "emulation", CardPacDrive),
            new SettingSearchEntry("Open RAM dump after export",
                "ram dump export explorer reveal", "diagnostics", CardRamDump),
            new SettingSearchEntry("Record play stats",
                "play stats csv log record holds nudges outcome", "diagnostics", CardPlayStats),
            new SettingSearchEntry("Show developer tools",
                "developer tools menu soak verify dips rom profile logging factory reset", "developer", CardDeveloperTools)
        });

        // The open machine's own settings page, if it has one; a machine that declares
        // nothing gets no Machine category at all.
        var boardCards = CabinetSettingsPages.Create(_boardSettingsPage,
            new CabinetSettingsPageContext(_settings, _applyEmulateHopperLevels, _applyBoardSettings));
        // The Machine item is hidden when the machine has no page, and Machine cards are indexed
        // only when they exist. So a search never lands on the hidden category.
        NavBoard.Visibility = boardCards is null ? Visibility.Collapsed : Visibility.Visible;
        foreach (var card in boardCards ?? Array.Empty<BoardSettingsCard>())
        {
            PanelBoard.Children.Add(card.Card);
            _searchIndex.Add(new SettingSearchEntry(card.Display, card.Keywords, "board", card.Card));
        }

        // Shared and library cards are added after the markup entries and the Machine cards, which
        // fixes their place in both the panels and the search order.
        AddSharedCards();
        AddLibraryCards();
        // Selecting the first item last raises OnNavSelectionChanged once every panel is filled,
        // so the first category opens fully built.
        NavList.SelectedIndex = 0;
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Items without a string Tag are ignored.
        if (NavList.SelectedItem is ListViewItem { Tag: string tag })
            ShowCategory(tag);
    }

    /// Shows one category and leaves every other one hidden.
    private void ShowCategory(string tag)
    {
        // An unknown tag leaves the current view as it is.
        if (!_categories.TryGetValue(tag, out var category))
            return;

        // Collapses every panel, then reveals the one asked for, so only that category is visible.
        foreach (var (panel, _) in _categories.Values)
            panel.Visibility = Visibility.Collapsed;
        category.panel.Visibility = Visibility.Visible;
        CategoryTitleText.Text = category.title;
        // Scrolls to the top without animation, so a newly shown category does not open part-way
        // down.
        SettingsScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
    }

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typed text refreshes the suggestions. Other text changes, such as the box filling
        // in a chosen suggestion, leave the list as it is.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        sender.ItemsSource = FindMatches(sender.Text);
    }

    private void OnSearchQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // A suggestion picked from the list wins. Otherwise the first match for the typed text is
        // used, and nothing happens when there is no match.
        SettingSearchEntry? match = args.ChosenSuggestion as SettingSearchEntry
            ?? FindMatches(args.QueryText).FirstOrDefault();
        if (match is null) return;
        NavigateToSetting(match);
    }

    private List<SettingSearchEntry> FindMatches(string? query)
    {
        // Every space-separated word must appear somewhere in an entry's lower-cased text, as a
        // substring. For example, "Reel Lamps" gives the tokens reel and lamps: Reel lamps
        // matches, while Reel settle bounce fails on lamps. Blank or null input gives no tokens
        // and an empty list.
        string[] tokens = (query ?? string.Empty).ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return new List<SettingSearchEntry>();
        return _searchIndex.Where(
            entry => tokens.All(token => entry.Haystack.Contains(token))).ToList();
    }

    private void NavigateToSetting(SettingSearchEntry entry)
    {
        // Selecting the item raises OnNavSelectionChanged, which shows the category and scrolls it
        // to the top before the queued step brings the card into view.
        foreach (object item in NavList.Items)
            if (item is ListViewItem { Tag: string tag } && Equals(tag, entry.CategoryTag))
            {
                NavList.SelectedItem = item;
                break;
            }

        // Wait for the newly shown category to lay out before bringing the card into view.
        DispatcherQueue.TryEnqueue(() =>
        {
            SettingsScrollViewer.UpdateLayout();
            // A ratio of 0.15 puts the card about a sixth of the way down the viewport rather than
            // flush with its top edge.
            entry.Card.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.15 });
            FlashCard(entry.Card);
        });
    }

    /// Highlights the landed-on card with the accent brush and lets it drop back to
    /// the card border's own stroke colour on a timer.
    private void FlashCard(Border card)
    {
        // Any earlier flash is undone and its timer stopped first, so only one card is highlighted
        // at a time.
        _flashedCard?.ClearValue(Border.BorderBrushProperty);
        _flashTimer?.Stop();
        // With no AccentBrush resource the card is not recoloured, but it is still tracked and the
        // timer still runs.
        if (Application.Current.Resources["AccentBrush"] is Brush accent)
            card.BorderBrush = accent;
        _flashedCard = card;
        // The timer is created once and reused. It fires a single tick after 1.8 seconds and
        // clears whichever card is current at that moment.
        if (_flashTimer is null)
        {
            _flashTimer = DispatcherQueue.CreateTimer();
            _flashTimer.Interval = TimeSpan.FromSeconds(1.8);
            _flashTimer.IsRepeating = false;
            _flashTimer.Tick += (_, _) =>
            {
                _flashedCard?.ClearValue(Border.BorderBrushProperty);
                _flashedCard = null;
            };
        }
        // Start after Stop begins the count again, so a second landing within 1.8 seconds gets a
        // full interval of its own.
        _flashTimer.Start();
    }

    /// <summary>What one mapping combo box shows, paired with the lamp one output answers to.</summary>
    private sealed record LampChoice(PacDriveLampId Id, string Label);

    /// The sixteen rows of the PacDrive mapping box: each a fixed label for the output,
    /// and a combo box that names the lamp driving it today.
    private void BuildPacDriveMapping()
    {
        // Every combo box shares this one list of lamps, each shown by its display name and
        // selected by its id.
        var choices = PacDriveOutput.SelectableLamps
            .Select(id => new LampChoice(id, PacDriveOutput.DisplayName(id))).ToList();
        // The normalised slots are written back as a fresh list before any box is built. That
        // keeps OnPacDriveSlotChanged indexing into a list that matches what the boxes show.
        PacDriveLampId[] slots = _settings.PacDrive.NormalisedSlots();
        _settings.PacDrive.Slots = slots.ToList();

        PacDriveMappingPanel.Children.Clear();
        // The output labels count from 1, while Tag holds the zero-based slot; slot 0 is Output 1.
        for (int slot = 0; slot < 16; slot++)
        {
            Grid row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock label = new TextBlock { Text = $"Output {slot + 1}", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);

            // SelectedValue is set in the initializer, before the handler is attached, so building
            // the boxes fires no edit.
            ComboBox box = new ComboBox
            {
                ItemsSource = choices,
                DisplayMemberPath = nameof(LampChoice.Label),
                SelectedValuePath = nameof(LampChoice.Id),
                SelectedValue = slots[slot],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = slot
            };
            box.SelectionChanged += OnPacDriveSlotChanged;
            Grid.SetColumn(box, 1);

            row.Children.Add(label);
            row.Children.Add(box);
            PacDriveMappingPanel.Children.Add(row);
        }
    }

    private void OnPacDriveSlotChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores seeding, senders without an int Tag, and selections whose value is not a lamp
        // id.
        if (_populating || sender is not ComboBox { Tag: int slot } box
            || box.SelectedValue is not PacDriveLampId id)
            return;
        // A slot outside the stored list is ignored rather than indexed past.
        if (slot < 0 || slot >= _settings.PacDrive.Slots.Count) return;

        // One slot is changed in place, then the whole PacDrive setup is reapplied through the
        // callback.
        _settings.PacDrive.Slots[slot] = id;
        _applyPacDrive();
    }

    private void AddSharedCards()
    {
        // The order of these calls is the order of their cards within each panel and in the search
        // index.
        AddGeneralCards();
        AddVisualCards();
        AddAutoplayCards();
        AddDiagnosticCards();
    }

    /// Every card on the page is added the same way, into this named category, with a
    /// display string and some search keywords.
    private void AddCard(StackPanel panel, string tag, Border card, string display, string keywords)
    {
        // Adding to the panel and to the index in one place keeps every code-built card searchable
        // under the tag of the panel it sits in.
        panel.Children.Add(card);
        _searchIndex.Add(new SettingSearchEntry(display, keywords, tag, card));
    }

    // === the pages' cards, and the handlers behind them ===

    private void AddGeneralCards()
    {
        // Switch cards take the current value and a callback that writes the setting and then
        // calls the matching hook.
        AddCard(PanelGeneral, "general", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE9D9'),
            "Show the Stats Panel",
            "The read-out beside the cabinet: bank, meters, return to player and hopper. Also on View > Stats Panel and Ctrl+P.",
            _settings.ShowStatsPanel, on =>
            {
                _settings.ShowStatsPanel = on;
                _hooks.ApplyStatsPanel();
            }), "Show the Stats Panel", "stats panel side panel read-out bank meters rtp payout hopper dock show hide");

        AddCard(PanelGeneral, "general", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE80A'),
            "Snap to grid in the layout editor",
            "A dragged or resized element lands on the eight-unit grid, and the grid is drawn while it is on. Separate from snapping to guides: a guide lines an edge up with something already on the layout, the grid rounds it onto a whole number.",
            _settings.SnapToGrid, on =>
            {
                _settings.SnapToGrid = on;
                _hooks.ApplyGridSnap();
            }), "Snap to grid in the layout editor", "snap grid editor layout drag resize eight unit guides align");

        // The description is picked once, when the card is built: a positive saved width means a
        // position exists.
        AddCard(PanelGeneral, "general", BoardSettingsCards.ButtonCard(
            BoardSettingsCards.Glyph('\xE7F4'),
            "Desktop Machine position",
            _settings.DesktopMachineWidth > 0
                ? "The floating machine reopens where it was last left, apart from the ordinary window's position."
                : "The floating machine has no saved position yet; it is remembered when you put it away.",
            "Forget position", () =>
            {
                // All four values are set to -1, the same state the width test above reads as no
                // saved position, and the hooks are told.
                _settings.DesktopMachineX = -1;
                _settings.DesktopMachineY = -1;
                _settings.DesktopMachineWidth = -1;
                _settings.DesktopMachineHeight = -1;
                _hooks.ForgetDesktopMachinePlacement();
            }), "Desktop Machine position", "desktop machine floating transparent position size bounds forget reset corner");

        // Clears the remembered styles for all layouts at once. No hook is called, so only the
        // stored list changes.
        AddCard(PanelGeneral, "general", BoardSettingsCards.ButtonCard(
            BoardSettingsCards.Glyph('\xE790'),
            "Remembered cabinet styles",
            "Each layout reopens in the cabinet style it was last viewed in. This is a viewing preference and is never written into the layout file.",
            "Forget all", () => _settings.ActiveSkins.Clear()), "Remembered cabinet styles", "cabinet style skin remembered last viewed active reset forget");
    }

    /// The Artwork detail choices, in the order of the decode plan's details.
    private static readonly string[] ArtworkDetailChoices =
    {
        "Screen size (fastest)", "Twice the screen (default)", "Full size, as drawn"
    };

    private void AddVisualCards()
    {
        // The selected index is the normalised stored detail's place in ArtworkDecodePlan.Details,
        // so the labels above must keep that order.
        AddCard(PanelVisuals, "visuals", BoardSettingsCards.Choice(
            BoardSettingsCards.Glyph('\xEB9F'), "Artwork detail",
            "How much of a layout's pictures is decoded. This is a decode size, not an edit: the layout keeps every pixel its author drew. Screen size is fastest and soft under a zoom; twice the screen keeps a 2x zoom sharp; full size suits an author checking their own work. Applies the next time a layout is opened.",
            ArtworkDetailChoices,
            ArtworkDecodePlan.Details.ToList().IndexOf(
                ArtworkDecodePlan.Normalise(_settings.ArtworkDetail)),
            index =>
            {
                // The index is clamped into the list before lookup; for example, one past the end
                // becomes the last detail.
                _settings.ArtworkDetail = ArtworkDecodePlan.Details[
                    Math.Clamp(index, 0, ArtworkDecodePlan.Details.Count - 1)];
                _hooks.ApplyArtworkDetail();
            }),
            "Artwork detail", "artwork detail decode size memory gpu stutter screen zoom full resolution pictures");

        // The frame rate card is built separately because its two pickers depend on each other and
        // on the screen the cabinet is on.
        AddCard(PanelVisuals, "visuals", BuildFrameRateCard(), "Frame rate", "frame rate fps frames per second refresh rate hz screen monitor smooth battery power laptop limit cap full automatic 60 120 144 160 240 performance repaint");

        // Each station switch writes its own setting, then calls the same station chrome hook.
        AddCard(PanelVisuals, "visuals", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE7C4'),
            "Outline each machine of a linked cabinet",
            "A linked cabinet is several machines drawn on one sheet of glass. The outline says where one ends. Worth keeping on while playing; off while dressing a layout in artwork. Nothing about the emulation changes either way.",
            _settings.StationOutlines, on =>
            {
                _settings.StationOutlines = on;
                _hooks.ApplyStationChrome();
            }), "Outline each machine of a linked cabinet", "station outlines outline hairline linked cabinet machine frame gold");
        AddCard(PanelVisuals, "visuals", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE7C4'),
            "Mark the station being played",
            "A bar under the machine the keyboard is playing. Its own switch, because dressing a layout wants the outlines gone and the bar kept; with it off a linked cabinet says nothing about which machine the keyboard is pointed at.",
            _settings.StationMarker, on =>
            {
                _settings.StationMarker = on;
                _hooks.ApplyStationChrome();
            }), "Mark the station being played", "station marker bar keyboard playing linked cabinet active highlight");
    }

    /// <summary>
    /// Two pickers: the mode, and the limit that is active only in Limit mode. The limit list is
    /// rebuilt from the current display rate on mode changes and on window activation. A local
    /// filling flag keeps those rebuilds from being taken as choices.
    /// </summary>
    private Border BuildFrameRateCard()
    {
        ComboBox modePicker = new ComboBox
        {
            ItemsSource = new[] { "Automatic (recommended)", "Full rate", "Limit" },
            SelectedIndex = (int)FrameRateChoice.Parse(_settings.FrameRate),
            MinWidth = 240,
            // Interactive: a keyboard and a screen reader both drive this one.
            IsTabStop = true,
            AllowFocusOnInteraction = true
        };
        // Accessible names, so a screen reader announces each picker by what it controls.
        AutomationProperties.SetName(modePicker, "Frame rate");
        ComboBox limitPicker = new ComboBox
        {
            MinWidth = 240,
            PlaceholderText = "This screen is too slow to limit",
            IsTabStop = true,
            AllowFocusOnInteraction = true
        };
        AutomationProperties.SetName(limitPicker, "Frame rate limit");

        // Captured by the local function and both handlers: the limit choices currently listed,
        // and whether the limit picker is being refilled.
        IReadOnlyList<FrameRateLimitChoice> choices = Array.Empty<FrameRateLimitChoice>();
        bool filling = false;
        void RebuildLimitPicker()
        {
            // The display rate is read through the hooks on each rebuild. The stored divider is
            // turned into the effective one for that rate and looked up among the choices;
            // FindIndex gives -1 when it is not offered, which leaves the placeholder showing.
            double displayHz = _hooks.CabinetDisplayRateHz();
            choices = FrameRateChoice.LimitChoices(displayHz);
            int effective = FrameRateChoice.EffectiveDivider(_settings.FrameRateLimitDivider, displayHz);
            // filling is raised around the ItemsSource and SelectedIndex changes and cleared in
            // finally, even on an exception, so the limit handler ignores these changes.
            filling = true;
            try
            {
                limitPicker.ItemsSource = choices.Select(choice => choice.Label).ToList();
                limitPicker.SelectedIndex = choices.ToList().FindIndex(choice => choice.Divider == effective);
            }
            finally
            {
                filling = false;
            }

            // With no choice to offer, the limit row stays disabled.
            limitPicker.IsEnabled = FrameRateChoice.Parse(_settings.FrameRate) == FrameRateMode.Limit && choices.Count > 0;
        }

        modePicker.SelectionChanged += (_, _) =>
        {
            // Only indexes 0 to 2 are taken. A valid one is stored as the mode's name and applied,
            // then the limit picker is rebuilt so its enabled state follows the new mode.
            if (modePicker.SelectedIndex is >= 0 and <= 2)
            {
                _settings.FrameRate = FrameRateChoice.Name((FrameRateMode)modePicker.SelectedIndex);
                _hooks.ApplyFrameRate();
                RebuildLimitPicker();
            }
        };
        limitPicker.SelectionChanged += (_, _) =>
        {
            // Ignores refills and indexes outside the current choices. The chosen divider is
            // normalised before being stored and applied.
            if (filling || limitPicker.SelectedIndex < 0 || limitPicker.SelectedIndex >= choices.Count) return;
            _settings.FrameRateLimitDivider = FrameRateChoice.NormaliseDivider(choices[limitPicker.SelectedIndex].Divider);
            _hooks.ApplyFrameRate();
        };

        // The choices are read again whenever the window is activated, as the cabinet may have moved to another screen.
        Activated += (_, args) =>
        {
            // Any activation state other than Deactivated rebuilds the limit choices.
            if (args.WindowActivationState != WindowActivationState.Deactivated) RebuildLimitPicker();
        };
        // Filled once now, so the card opens with choices for the screen the cabinet is on at this
        // moment.
        RebuildLimitPicker();

        StackPanel limitRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        limitRow.Children.Add(new TextBlock { Text = "Limit to", VerticalAlignment = VerticalAlignment.Center });
        limitRow.Children.Add(limitPicker);

        return BoardSettingsCards.Custom(
            BoardSettingsCards.Glyph('\xE916'),
            "Frame rate",
            "How often the cabinet is redrawn. Automatic draws on every refresh of your screen, and on a fast screen drops to about 60 a second only while your PC is struggling to run the machine at full speed, going back up once it has caught up. Full rate always draws on every refresh, even while the PC struggles. Limit draws on a fixed share of your screen's refreshes, which saves power on a laptop with a fast screen."
            + " The Limit choices are whole fractions of your screen's own rate so the reels still turn smoothly," +
              " and they follow the screen the cabinet is on. The machine itself runs at the same speed whichever you choose.", modePicker, limitRow);
    }

    private void AddAutoplayCards()
    {
        // The stored game limit is clamped to 1 through 1,000,000 for display, the same range the
        // number box allows; a stored 0, for example, shows as 1.
        AddCard(PanelGeorge, "george", BoardSettingsCards.Limit(
            BoardSettingsCards.Glyph('\xE823'),
            "Stop autoplay after a set number of games",
            "Counts completed games, as the machine takes the price of play. A nudge turns a reel without buying a go, so this is not the same count as the spin limit above. The limit starts again each time autoplay is switched on and is shared across every station of a linked cabinet.",
            _settings.StopAutoplayAfterGames, on =>
            {
                _settings.StopAutoplayAfterGames = on;
                _hooks.ApplyAutoplayDriver();
            },
            "After",
            Math.Clamp(_settings.AutoplayGameLimit, 1, 1_000_000),
            1, 1_000_000, "games",
            value =>
            {
                _settings.AutoplayGameLimit = value;
                _hooks.ApplyAutoplayDriver();
            }), "Stop autoplay after a set number of games", "autoplay george stop games limit count completed played");

        // The station card is added only when the hooks report at least one player station.
        IReadOnlyList<int> stations = _hooks.PlayerStations();
        if (stations.Count > 0)
        {
            // Rows are labelled by position, Station 1 upward, and a row is ticked unless its
            // board number is among the stations with autoplay off.
            var rows = stations.Select((board, index) =>
                (Display: $"Station {index + 1}", IsOn: !_settings.StationsWithAutoplayOff().Contains(board))).ToList();
            AddCard(PanelGeorge, "george", BoardSettingsCards.Checklist(
                BoardSettingsCards.Glyph('\xE716'),
                "Stations that play themselves",
                "A station left unticked stays off when autoplay is turned on again, so one machine can be played by hand while the others play themselves. The choice is kept across a reset and across sessions.",
                rows,
                (index, on) =>
                {
                    // The row index maps back to the board number. Every entry for that board is
                    // removed before it is re-added, so it is listed at most once. For example,
                    // with stations 3 and 5, unticking Station 2 adds board 5, and ticking it
                    // again removes it.
                    int board = stations[index];
                    _settings.AutoplayOffStations ??= new List<int>();
                    _settings.AutoplayOffStations.RemoveAll(existing => existing == board);
                    if (!on) _settings.AutoplayOffStations.Add(board);
                    _hooks.ApplyAutoplayDriver();
                }), "Stations that play themselves", "autoplay george station player board switch off individual linked hand");
        }

        // The open machine's own autoplay cards, if it has any.
        var autoplayCards = CabinetSettingsPages.CreateAutoplaySection(_boardSettingsPage,
            new CabinetAutoplaySectionContext(_settings, _hooks.ApplyAutoplayDriver));
        // Machine-specific autoplay cards go through AddCard too, so they are searchable under the
        // george tag like the cards above.
        foreach (var autoplayCard in autoplayCards ?? Array.Empty<BoardSettingsCard>())
            AddCard(PanelGeorge, "george", autoplayCard.Card, autoplayCard.Display, autoplayCard.Keywords);
    }

    private void AddDiagnosticCards()
    {
        // Writes the setting, then lets the hooks start or stop the activity record to match.
        AddCard(PanelDiagnostics, "diagnostics", BoardSettingsCards.Switch(
            BoardSettingsCards.Glyph('\xE9D2'),
            "Record completed games",
            "Keeps a local history of sessions and games in the data folder's logs folder, so a problem can be looked into after the fact. Turning it off stops the record; nothing already written is removed.",
            _settings.LogActivity, on =>
            {
                _settings.LogActivity = on;
                _hooks.ApplyActivityLogging();
            }), "Record completed games", "activity log history database sessions games record sqlite diagnostics");
    }

    private void OnDriftBoxLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded and LayoutUpdated both retry the search for the number box's inner text box,
        // because the template part may not be in the visual tree when Loaded first fires.
        TryHookDriftInnerTextBox();
    }

    private void OnDriftBoxLayoutUpdated(object? sender, object e)
    {
        TryHookDriftInnerTextBox();
    }

    private void TryHookDriftInnerTextBox()
    {
        // Once the box is found, both handlers are removed and the flag stops further tree walks,
        // since LayoutUpdated fires on every layout pass.
        if (_driftTextHooked) return;
        var inner = FindDescendant<Microsoft.UI.Xaml.Controls.TextBox>(GeorgeDriftStopBox);
        if (inner is null) return;
        _driftTextHooked = true;
        GeorgeDriftStopBox.Loaded -= OnDriftBoxLoaded;
        GeorgeDriftStopBox.LayoutUpdated -= OnDriftBoxLayoutUpdated;
        inner.TextChanged += OnDriftTextChanged;
    }

    private void OnDriftTextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Parses the typed text in the current culture. Text that does not parse, such as an empty
        // box or a lone minus sign, leaves the stored value alone.
        if (_populating || _isReadOnly) return;
        if (sender is Microsoft.UI.Xaml.Controls.TextBox tb
            && double.TryParse(tb.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed))
        {
            // A parsed value is rounded and clamped: 2.6 becomes 3, 0 becomes 1, and 250000
            // becomes 100000.
            _settings.GeorgeDriftStopPounds = Math.Clamp((int)Math.Round(parsed), 1, 100000);
            _applyGeorgeDriftStop();
        }
    }

    private void OnSpinsBoxLoaded(object sender, RoutedEventArgs e)
    {
        TryHookSpinsInnerTextBox();
    }

    private void OnSpinsBoxLayoutUpdated(object? sender, object e)
    {
        TryHookSpinsInnerTextBox();
    }

    private void TryHookSpinsInnerTextBox()
    {
        // Same pattern as the drift box, hooking the spin-stop box's inner text box once.
        if (_spinsTextHooked) return;
        var inner = FindDescendant<Microsoft.UI.Xaml.Controls.TextBox>(GeorgeSpinStopBox);
        if (inner is null) return;
        _spinsTextHooked = true;
        GeorgeSpinStopBox.Loaded -= OnSpinsBoxLoaded;
        GeorgeSpinStopBox.LayoutUpdated -= OnSpinsBoxLayoutUpdated;
        inner.TextChanged += OnSpinsTextChanged;
    }

    private void OnSpinsTextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        if (sender is Microsoft.UI.Xaml.Controls.TextBox tb
            && double.TryParse(tb.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed))
        {
            // Rounded and clamped to 1 through 1,000,000 spins; for example, 0.4 becomes 1.
            _settings.GeorgeStopSpins = Math.Clamp((int)Math.Round(parsed), 1, 1_000_000);
            _applyGeorgeSpinStop();
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree. Each child is tested before its own descendants, the
    /// first T found is returned, and the result is null when there is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) return typed;
            var deeper = FindDescendant<T>(child);
            if (deeper is not null) return deeper;
        }
        return default;
    }

    private void SeedFromSettings()
    {
        // Raised here as well, so the method keeps its guard even when called outside the
        // constructor.
        _populating = true;
        KeepAspectRatioSwitch.IsOn = _settings.KeepAspectRatio;
        AlwaysOnTopSwitch.IsOn = _settings.AlwaysOnTop;
        CheckUpdatesSwitch.IsOn = _settings.CheckForUpdatesAutomatically;
        LayoutCompatibilityUpdatesSwitch.IsOn = _settings.UsePublishedCorrections;
        AutoFitCanvasOnSaveSwitch.IsOn = _settings.AutoFitCanvasOnSave;
        SaveGameStateSwitch.IsOn = _settings.SaveGameStateOnFinish;
        ReloadSetRamSwitch.IsOn = _settings.ReloadSetRamOnClear;
        DefaultSoundOnSwitch.IsOn = _settings.DefaultSoundOn;
        GameVolumeSwitch.IsOn = _settings.UseGameVolume;
        MachineSoundsSwitch.IsOn = _settings.MachineSounds;
        // Each percent label is set here because the change handlers that normally update it
        // return early while populating.
        MachineSoundVolumeSlider.Value = _settings.MachineSoundVolume;
        MachineSoundVolumeSlider.IsEnabled = _settings.MachineSounds;
        MachineSoundVolumeValue.Text = $"{_settings.MachineSoundVolume}%";
        SoundCoinInCheck.IsChecked = _settings.MachineSoundCoinIn;
        SoundCoinRejectedCheck.IsChecked = _settings.MachineSoundCoinRejected;
        SoundHopperMotorCheck.IsChecked = _settings.MachineSoundHopperMotor;
        SoundCoinPayoutCheck.IsChecked = _settings.MachineSoundCoinPayout;
        SoundPayoutSlideCheck.IsChecked = _settings.MachineSoundPayoutSlide;
        SoundReelSpinCheck.IsChecked = _settings.MachineSoundReelSpin;
        SoundMeterCheck.IsChecked = _settings.MachineSoundMeter;
        MachineSoundKindPanel.IsEnabled = _settings.MachineSounds;
        // SelectedItem matches because the items are the enum values themselves.
        VisualEffectsQualityBox.SelectedItem = _settings.VisualEffectsQuality;
        LampBloomSwitch.IsOn = _settings.LampBloom;
        BloomIntensitySlider.Value = _settings.BloomIntensity;
        BloomIntensityValue.Text = $"{_settings.BloomIntensity}%";
        SegmentGlowSwitch.IsOn = _settings.SegmentGlow;
        SegmentGlowIntensitySlider.Value = _settings.SegmentGlowIntensity;
        SegmentGlowIntensityValue.Text = $"{_settings.SegmentGlowIntensity}%";
        GlassReflectionSwitch.IsOn = _settings.GlassReflection;
        GlassIntensitySlider.Value = _settings.GlassIntensity;
        GlassIntensitySlider.IsEnabled = _settings.GlassReflection;
        GlassIntensityValue.Text = $"{_settings.GlassIntensity}%";
        ReelSettleBounceSwitch.IsOn = _settings.ReelSettleBounce;
        ReelSettleBounceAmountSlider.Value = _settings.ReelSettleBounceAmount;
        ReelSettleBounceAmountSlider.IsEnabled = _settings.ReelSettleBounce;
        ReelSettleBounceAmountValue.Text = $"{_settings.ReelSettleBounceAmount}%";
        ReelStopFirmnessSlider.Value = _settings.ReelStopFirmness;
        ReelStopFirmnessValue.Text = $"{_settings.ReelStopFirmness}%";
        // Index 0 stands for FollowGame and for any other stored mode, 1 for AlwaysLit and 2 for
        // AlwaysOff. OnReelLampsChanged maps back the same way.
        ReelLampsBox.SelectedIndex = _settings.ReelLamps switch
        {
            ReelLampsMode.AlwaysLit => 1,
            ReelLampsMode.AlwaysOff => 2,
            _ => 0
        };
        // Called after the quality is set, so the glow controls are enabled or disabled to match
        // it.
        RefreshVisualEffectsEnabled();
        StopGeorgeAtDriftSwitch.IsOn = _settings.StopGeorgeAtDrift;
        GeorgeDriftStopBox.Value = _settings.GeorgeDriftStopPounds;
        StopGeorgeAtSpinsSwitch.IsOn = _settings.StopGeorgeAfterSpins;
        GeorgeSpinStopBox.Value = _settings.GeorgeStopSpins;
        // Hidden on a public release.
        OpenRamDumpAfterExportSwitch.IsOn = _settings.OpenRamDumpAfterExport;
        if (AppVersionInfo.IsPublicRelease) CardRamDump.Visibility = Visibility.Collapsed;
        PlayStatsToggle.IsOn = _settings.Logging.PlayStats;
        PacDriveSwitch.IsOn = _settings.PacDrive.Enabled;
        // Built during seeding, so the mapping boxes and the normalised slot list are ready before
        // _populating is cleared.
        BuildPacDriveMapping();
        ShowDeveloperToolsSwitch.IsOn = _settings.ShowDeveloperTools;
        RefreshLayoutsFolderText();
        OpenDialogShortcutsSwitch.IsOn = _settings.OpenDialogFolderShortcuts;
        // The legacy rows also read the chosen folders, so they are rebuilt with the rest of the
        // seeded state.
        BuildLegacyFolderRows();
        RefreshDataFolderText();
        _populating = false;
    }

    private void RefreshLayoutsFolderText()
    {
        // The configured folder when there is one, otherwise the one resolved.
        LayoutsFolderText.Text = LayoutsLocation.ReadConfiguredPath() ?? LayoutsLocation.Resolve() ?? "(default location - set by the installer)";
        // The reset link appears only when the layouts folder is not at its default.
        ResetLayoutsFolderLink.Visibility = LayoutsLocation.IsAtDefault ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The picker starts at the folder in use. The text is refreshed only if the new path was
    /// written.
    /// </summary>
    private void OnChangeLayoutsFolder(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        nint owner = WindowNative.GetWindowHandle(this);
        string? initial = LayoutsLocation.Resolve();
        string? chosen = Sellaren.WinUI.Interop.FileDialog.PickFolder(owner, initial, "Choose the SELLAREN layouts folder");
        if (chosen is null) return;
        if (LayoutsLocation.WriteConfiguredPath(chosen)) RefreshLayoutsFolderText();
    }

    private void OnResetLayoutsFolder(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        // ResetToDefault reports success, and only then is the text refreshed.
        if (LayoutsLocation.ResetToDefault()) RefreshLayoutsFolderText();
    }

    /// The folder the editor is storing into now, and whether putting a different one
    /// back is possible at all (it is not for a copy with its own data folder).
    private void RefreshDataFolderText()
    {
        // A portable copy gets no pending folder and shows the portable note. Otherwise the
        // pending folder is the chosen one, or the default when none is chosen. If it differs from
        // the current folder, the note names it, plus the copy line when a copy is queued. With
        // nothing chosen and the current folder equal to the default, the note is empty.
        string current = SellarenStorage.DataDirectory;
        DataFolderText.Text = current;

        bool locked = DataFolderChoice.ProcessIsPortable;
        string? chosen = DataFolderChoice.ChosenPath;
        string? pending = locked ? null : (chosen ?? SellarenStorage.DefaultDataDirectory);
        bool willChange = pending is not null && !PortableMode.SamePath(pending, current);
        string queued = willChange && DataFolderCopy.IsPending(pending) ? " Your files are copied across first." : string.Empty;
        DataFolderPendingText.Text = willChange ? $"From the next start SELLAREN will use {pending}.{queued}"
            : locked ? "This is a portable copy: its data folder is set by its launcher." : string.Empty;
        // The reset link shows only while a folder is chosen. The change button and the copy box
        // are off for a read-only window or a portable copy.
        ResetDataFolderLink.Visibility = chosen is null ? Visibility.Collapsed : Visibility.Visible;
        ChangeDataFolderButton.IsEnabled = !_isReadOnly && !locked;
        CopyDataFolderBox.IsEnabled = !_isReadOnly && !locked;
    }

    /// The folder whose saves and logs should be carried over when the folder changes, or
    /// null when the box is off.
    private string? DataFolderCopySource() => CopyDataFolderBox.IsChecked == true ? SellarenStorage.DataDirectory : null;

    private void OnChangeDataFolder(object sender, RoutedEventArgs e)
    {
        // Guarded again in code, since the button being disabled is the only other check.
        if (_isReadOnly || DataFolderChoice.ProcessIsPortable) return;
        nint owner = WindowNative.GetWindowHandle(this);
        string? chosen = Sellaren.WinUI.Interop.FileDialog.PickFolder(owner, SellarenStorage.DataDirectory, "Choose the SELLAREN data folder");
        if (chosen is null) return;
        // Choose receives the copy source, which is null when the box is not ticked. The text is
        // refreshed only when Choose reports success.
        if (DataFolderChoice.Choose(chosen, DataFolderCopySource())) RefreshDataFolderText();
    }

    private void OnResetDataFolder(object sender, RoutedEventArgs e)
    {
        if (_isReadOnly || DataFolderChoice.ProcessIsPortable) return;
        // PutBack takes the same copy source, so the tick box governs whether files move in both
        // directions.
        if (DataFolderChoice.PutBack(DataFolderCopySource())) RefreshDataFolderText();
    }

    private async void OnLegacyImport(object sender, RoutedEventArgs e)
    {
        // Needs the main window, because the import dialog is shown by the editor over this
        // window's XamlRoot.
        if (_isReadOnly || MainWindow.Instance is not { } editor) return;
        // The button is disabled while the import runs and re-enabled in finally, even if the
        // import throws.
        LegacyImportButton.IsEnabled = false;
        try { await editor.ShowLegacyImportFromSettingsAsync(Content.XamlRoot); }
        finally { LegacyImportButton.IsEnabled = true; }
    }

    private void OnKeepAspectRatioToggled(object sender, RoutedEventArgs e)
    {
        // Writes the switch value straight into the settings; no apply callback follows.
        if (sender is ToggleSwitch toggle)
            _settings.KeepAspectRatio = toggle.IsOn;
    }

    private void OnAlwaysOnTopToggled(object sender, RoutedEventArgs e)
    {
        // Passes the value to the hooks rather than writing _settings here.
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        _hooks.SetAlwaysOnTop(toggle.IsOn);
    }

    private void OnCheckForUpdatesToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle)
            _settings.CheckForUpdatesAutomatically = toggle.IsOn;
    }

    private void OnLayoutCompatibilityUpdatesToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle) return;
        _settings.UsePublishedCorrections = toggle.IsOn;
        // Besides storing the setting, switches the live ProfileHeals flag at once and logs the
        // change as on or off.
        App.ProfileHeals.OtherBoardsEnabled = toggle.IsOn;
        CorrectionsLog.Write($"published corrections {(toggle.IsOn ? "on" : "off")}");
    }

    private void OnSaveGameStateToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        // Stored first, then the callback runs so the owner sees the new value.
        _settings.SaveGameStateOnFinish = toggle.IsOn;
        _applySaveGameStateOnFinish();
    }

    private void OnReloadSetRamToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        // Only stored; nothing is applied while the window is open.
        _settings.ReloadSetRamOnClear = toggle.IsOn;
    }

    private void OnAutoFitCanvasOnSaveToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle)
            _settings.AutoFitCanvasOnSave = toggle.IsOn;
    }

    private void OnDefaultSoundOnToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle)
            _settings.DefaultSoundOn = toggle.IsOn;
    }

    private void OnGameVolumeToggled(object sender, RoutedEventArgs e)
    {
        // Applies only when the value actually changes, so a Toggled event raised with the value
        // already stored does not reapply the board settings.
        if (sender is ToggleSwitch toggle && toggle.IsOn != _settings.UseGameVolume)
        {
            _settings.UseGameVolume = toggle.IsOn;
            _applyBoardSettings();
        }
    }

    private void OnMachineSoundsToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle) return;
        _settings.MachineSounds = toggle.IsOn;
        // The volume slider and the sound-kind panel are enabled only while machine sounds are on.
        MachineSoundVolumeSlider.IsEnabled = toggle.IsOn;
        MachineSoundKindPanel.IsEnabled = toggle.IsOn;
        _applyMachineSounds();
    }

    private void OnMachineSoundKindChanged(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        // One handler for all seven check boxes. It rereads every box, and a null IsChecked counts
        // as off.
        _settings.MachineSoundCoinIn = SoundCoinInCheck.IsChecked == true;
        _settings.MachineSoundCoinRejected = SoundCoinRejectedCheck.IsChecked == true;
        _settings.MachineSoundHopperMotor = SoundHopperMotorCheck.IsChecked == true;
        _settings.MachineSoundCoinPayout = SoundCoinPayoutCheck.IsChecked == true;
        _settings.MachineSoundPayoutSlide = SoundPayoutSlideCheck.IsChecked == true;
        _settings.MachineSoundReelSpin = SoundReelSpinCheck.IsChecked == true;
        _settings.MachineSoundMeter = SoundMeterCheck.IsChecked == true;
        _applyMachineSounds();
    }

    private void OnMachineVolumeChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating) return;
        // The slider value is rounded to a whole percent; for example, 37.6 becomes 38 and the
        // label shows 38%.
        _settings.MachineSoundVolume = (int)Math.Round(e.NewValue);
        MachineSoundVolumeValue.Text = $"{_settings.MachineSoundVolume}%";
        _applyMachineSounds();
    }

    private void OnVisualEffectsQualityChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        // Only an enum item is stored. The glow controls are refreshed before the effects are
        // reapplied.
        if (VisualEffectsQualityBox.SelectedItem is VisualEffectsQuality quality)
        {
            _settings.VisualEffectsQuality = quality;
            RefreshVisualEffectsEnabled();
            _applyVisualEffects();
        }
    }

    private void OnLampBloomToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        _settings.LampBloom = toggle.IsOn;
        _applyVisualEffects();
    }

    private void OnBloomIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        // Rounded like the other sliders, with the label kept in step before the effects are
        // reapplied.
        _settings.BloomIntensity = (int)Math.Round(e.NewValue);
        BloomIntensityValue.Text = $"{_settings.BloomIntensity}%";
        _applyVisualEffects();
    }

    private void OnSegmentGlowToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        _settings.SegmentGlow = toggle.IsOn;
        _applyVisualEffects();
    }

    private void OnSegmentGlowIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        _settings.SegmentGlowIntensity = (int)Math.Round(e.NewValue);
        SegmentGlowIntensityValue.Text = $"{_settings.SegmentGlowIntensity}%";
        _applyVisualEffects();
    }

    private void RefreshVisualEffectsEnabled()
    {
        // The glow controls depend on the quality: Off disables both switches and both sliders,
        // and any other quality enables them.
        bool glowEnabled = _settings.VisualEffectsQuality != VisualEffectsQuality.Off;
        LampBloomSwitch.IsEnabled = glowEnabled;
        BloomIntensitySlider.IsEnabled = glowEnabled;
        SegmentGlowSwitch.IsEnabled = glowEnabled;
        SegmentGlowIntensitySlider.IsEnabled = glowEnabled;
    }

    private void OnGlassReflectionToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        _settings.GlassReflection = toggle.IsOn;
        // The intensity slider follows the switch, so a strength cannot be changed while the
        // reflection is off.
        GlassIntensitySlider.IsEnabled = toggle.IsOn;
        _applyGlassReflection();
    }

    private void OnGlassIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating) return;
        _settings.GlassIntensity = (int)Math.Round(e.NewValue);
        GlassIntensityValue.Text = $"{_settings.GlassIntensity}%";
        _applyGlassReflection();
    }

    private void OnReelSettleBounceToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || _isReadOnly || sender is not ToggleSwitch toggle) return;
        _settings.ReelSettleBounce = toggle.IsOn;
        // Enables the bounce amount slider along with the switch. No callback is run for the reel
        // settings here.
        ReelSettleBounceAmountSlider.IsEnabled = toggle.IsOn;
    }

    private void OnReelSettleBounceAmountChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating) return;
        _settings.ReelSettleBounceAmount = (int)Math.Round(e.NewValue);
        ReelSettleBounceAmountValue.Text = $"{_settings.ReelSettleBounceAmount}%";
    }

    private void OnReelStopFirmnessChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_populating) return;
        // Rounded to a whole percent and shown beside the slider; only stored.
        _settings.ReelStopFirmness = (int)Math.Round(e.NewValue);
        ReelStopFirmnessValue.Text = $"{_settings.ReelStopFirmness}%";
    }

    private void OnReelLampsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populating || _isReadOnly) return;
        // An index of -1 or anything above 2 falls through to FollowGame.
        _settings.ReelLamps = ReelLampsBox.SelectedIndex switch
        {
            1 => ReelLampsMode.AlwaysLit,
            2 => ReelLampsMode.AlwaysOff,
            _ => ReelLampsMode.FollowGame
        };
    }

    private void OnStopGeorgeAtDriftToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle) return;
        _settings.StopGeorgeAtDrift = toggle.IsOn;
        // The callback runs after the switch changes, so the drift stop is rearmed or cleared at
        // once.
        _applyGeorgeDriftStop();
    }

    private void OnGeorgeDriftStopValueChanged(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
    {
        if (_populating) return;
        if (double.IsNaN(args.NewValue)) return; // box cleared: leave the stored value alone
        // The committed value is rounded and clamped to 1 through 100000, the same as typed text.
        _settings.GeorgeDriftStopPounds = Math.Clamp((int)Math.Round(args.NewValue), 1, 100000);
        _applyGeorgeDriftStop();
    }

    private void OnStopGeorgeAtSpinsToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle) return;
        _settings.StopGeorgeAfterSpins = toggle.IsOn;
        _applyGeorgeSpinStop();
    }

    private void OnGeorgeSpinStopValueChanged(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
    {
        if (_populating) return;
        // A cleared box gives NaN here as well, and the stored spin count is left as it was.
        if (double.IsNaN(args.NewValue)) return;
        _settings.GeorgeStopSpins = Math.Clamp((int)Math.Round(args.NewValue), 1, 1000000);
        _applyGeorgeSpinStop();
    }

    private void OnOpenRamDumpAfterExportToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle) _settings.OpenRamDumpAfterExport = toggle.IsOn;
    }

    private void OnPlayStatsToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle) _settings.Logging.PlayStats = toggle.IsOn;
    }

    private void OnShowDeveloperToolsToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || sender is not ToggleSwitch toggle) return;
        _settings.ShowDeveloperTools = toggle.IsOn;
        // Also marks the choice as made by the user, alongside the value itself.
        _settings.ShowDeveloperToolsConfigured = true;
        _applyDeveloperTools();
    }

    private void OnPacDriveToggled(object sender, RoutedEventArgs e)
    {
        if (_populating || sender is not ToggleSwitch toggle) return;
        // The enabled flag is stored, then the whole PacDrive setup is reapplied, as with a
        // mapping change.
        _settings.PacDrive.Enabled = toggle.IsOn;
        _applyPacDrive();
    }
}
