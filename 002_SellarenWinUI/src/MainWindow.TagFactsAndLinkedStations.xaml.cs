/*
 * Builds the editable tag and shelf facts on a library card, explains which shelf entries the
 * Arcade will skip, and handles the linked-cabinet commands. To add a station, the saved cabinet
 * file is read back, grown through the board's link seam, written over the same path, and the app
 * relaunches on it, since a running machine cannot gain a seat. Choosing one end of a new linked
 * cabinet accepts a layout, a program with a starter, or a ROM, and each must pass the link's own
 * checks. Several ILayoutDesignerHost members are answered here by forwarding to the running host
 * or to the window's own methods.
 */
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;
using Sellaren.Layout.Linked;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.Library;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    // Tags and shelves shown as card facts, each edited in place.

    private void AddTagFacts(LibraryCard card, bool writable)
    {
        // Holds the scrolling chip row, the add box and its error caption, in that order, and
        // becomes the card's Tags fact.
        var panel = new StackPanel { Spacing = 4 };

        // Portrait sleeves clip chips the card cannot fit; one line that scrolls
        // sideways puts each tag back in reach by itself.
        if (card.Tags.Count > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var tag in card.Tags)
            {
                var glyph = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                glyph.Children.Add(new TextBlock { Text = "#" + tag });
                glyph.Children.Add(new FontIcon { Glyph = BoardSettingsCards.Glyph(0xE711), FontSize = 10 });
                // Each chip removes its tag when clicked, so chips are disabled on cards that
                // cannot be written.
                var chip = new Button
                {
                    Content = glyph,
                    IsEnabled = writable,
                    Padding = new Thickness(8, 2, 8, 3),
                    CornerRadius = new CornerRadius(12),
                };
                ToolTipService.SetToolTip(chip, $"Remove the tag {tag}");
                // False asks the library to drop the tag; with no library loaded the click does
                // nothing.
                chip.Click += (_, _) => _library?.SetTag(card, tag, false);
                row.Children.Add(chip);
            }
            panel.Children.Add(new ScrollViewer
            {
                Content = row,
                HorizontalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });
        }

        // One tag per answer; the suggestions come from the tags the library
        // already uses.
        var box = new AutoSuggestBox { PlaceholderText = "Add a tag" };
        box.IsEnabled = writable;
        box.QueryIcon = new SymbolIcon(Symbol.Add);
        // The caption stays collapsed until SetTag refuses a tag, and then shows the library's
        // reason.
        var error = Caption(string.Empty);
        error.Visibility = Visibility.Collapsed;
        box.TextChanged += (sender, args) =>
        {
            // Only typing refreshes the suggestions; picking a suggestion or setting the text in
            // code changes the text without rebuilding the list.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput || _library is null)
            {
                return;
            }

            // A leading '#' is ignored so that typing the chip form also matches; for example "
            // #rac " becomes "rac".
            var typed = sender.Text.Trim().TrimStart('#');
            // Empty text clears the list. Otherwise up to 8 library tags containing the text,
            // ignoring case, are offered, leaving out tags the card already carries.
            sender.ItemsSource = typed.Length == 0
                ? null
                : _library.AllTags
                    .Where(t => t.Contains(typed, StringComparison.OrdinalIgnoreCase)
                        && !card.Tags.Contains(t, StringComparer.OrdinalIgnoreCase))
                    .Take(8)
                    .ToList();
        };
        box.QuerySubmitted += (sender, args) =>
        {
            // A picked suggestion wins over the raw text; pressing Enter with no pick submits
            // QueryText exactly as typed.
            var chosen = args.ChosenSuggestion as string ?? args.QueryText;
            if (string.IsNullOrWhiteSpace(chosen) || _library is null)
            {
                return;
            }
            // SetTag returns null on success, or a message explaining the refusal.
            var failure = _library.SetTag(card, chosen, true);
            if (failure is not null)
            {
                error.Text = failure;
                error.Visibility = Visibility.Visible;
            }
            // A refusal keeps what was typed, so the name can be corrected in
            // place rather than retyped into a fresh box.
        };
        panel.Children.Add(box);
        panel.Children.Add(error);
        AddFactElement("Tags", panel);
    }

    // A game belongs to any number of shelves, so Shelf works as a picker.
    private void AddShelfFacts(LibraryCard card, bool writable)
    {
        // Held in a local so that the click handlers below use this library instance.
        var library = _library;
        if (library is null)
        {
            return;
        }

        // Only List shelves can be edited by hand; shelves of any other kind are neither listed
        // nor offered as toggles.
        var editable = library.Shelves.Where(s => s.Kind == LibraryShelfKind.List).ToList();

        // Only the shelves this game is on, then the button.
        var panel = new StackPanel { Spacing = 4 };
        // Names appear in the library's shelf order, not in the order the game was added to them.
        var names = editable.Where(s => card.ShelfIds.Contains(s.Id)).Select(s => s.Name).ToList();
        if (names.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = string.Join(", ", names), TextWrapping = TextWrapping.Wrap });
        }

        var flyout = new MenuFlyout();
        foreach (var shelf in editable)
        {
            // IsChecked shows membership when the menu is built. The click reads card.ShelfIds
            // again, so it acts on current membership rather than on the toggle's state.
            var toggle = new ToggleMenuFlyoutItem { Text = shelf.Name, IsChecked = card.ShelfIds.Contains(shelf.Id) };
            toggle.Click += (_, _) =>
            {
                if (card.ShelfIds.Contains(shelf.Id))
                {
                    library.RemoveFromShelf(shelf.Id, card);
                }
                else
                {
                    library.AddToShelf(shelf.Id, card);
                }
            };
            flyout.Items.Add(toggle);
        }
        // The separator only appears when at least one shelf toggle sits above "New shelf...".
        if (editable.Count > 0)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
        }
        var create = new MenuFlyoutItem { Text = "New shelf..." };
        // The callback returns null to accept the name or a message to refuse it. Once the shelf
        // is created, the card is put on it at once.
        create.Click += (_, _) => PromptForNameAsync("New shelf", "Make shelf", string.Empty, name =>
        {
            var (failure, id) = library.CreateListShelf(name);
            if (failure is null)
            {
                library.AddToShelf(id, card);
            }
            return failure;
        });
        flyout.Items.Add(create);

        panel.Children.Add(new DropDownButton { Content = "Add to shelf", Flyout = flyout, IsEnabled = writable });
        AddFactElement("Shelves", panel);
    }

    // The Arcade launches Layouts folder bundles only, so the game sets on a
    // list shelf are skipped; this says so ahead. Null when there is nothing
    // to explain.
    private string? ArcadeSkipNote()
    {
        // This only applies to a user list shelf with an id; any other shelf, or no library, has
        // nothing to explain.
        if (_library is null || _shelf.Kind != LibraryShelfKind.List || _shelf.UserShelfId is not { } id)
        {
            return null;
        }
        // Entries are counted by a .gam extension, ignoring case.
        var games = _library.ShelfMembers(id).Count(m =>
            string.Equals(Path.GetExtension(m.Path), ".gam", StringComparison.OrdinalIgnoreCase));
        if (games == 0)
        {
            return null;
        }
        // N0 groups thousands in the current culture, so 1 reads "1 game set" and 1200 reads
        // "1,200 game sets" in English.
        var noun = games == 1 ? "set" : "sets";
        return $"The Arcade skips the {games:N0} game {noun} on this shelf for now; it launches Layouts folder bundles only";
    }

    // The seam for the running cabinet.
    private ILinkedLayouts? RunningLinked =>
        _baselineManifest is null ? null : LinkedLayouts.For(_baselineManifest.Board);

    /// <summary>
    /// A club session counts as linked whenever a seam exists. Otherwise the seam judges a bundle
    /// made from the baseline manifest alone. The '!' holds because RunningLinked is null whenever
    /// the baseline manifest is.
    /// </summary>
    private bool RunningLayoutIsLinked()
    {
        var linked = RunningLinked;
        return linked is not null && (IsClub
            || linked.IsLinked(new LayoutBundle(_baselineManifest!, null, null, null)));
    }

    private void UpdateLinkedMenuState()
    {
        // The separator and both station items are shown or hidden together.
        var visibility = RunningLayoutIsLinked() ? Visibility.Visible : Visibility.Collapsed;
        MenuCabinetStationsSeparator.Visibility = visibility;
        MenuCabinetAddStation.Visibility = visibility;
        MenuCabinetRemoveStation.Visibility = visibility;
    }

    private void OnMenuFileNewLinkedCabinet(object sender, RoutedEventArgs e) => NewLinkedCabinetAsync();

    private void OnMenuCabinetAddStation(object sender, RoutedEventArgs e) => AddLinkedStationAsync();

    private void OnMenuCabinetRemoveStation(object sender, RoutedEventArgs e) => RemoveLinkedStationAsync();

    // What a linked end may be built from: a layout or a program.
    private static (string Label, string Pattern)[] LinkedSourceFilters()
    {
        // A program filter and an image filter can name the same extension.
        var libraryFilters = ProgramLayouts.AllProgramFilters()
            .Concat(ProgramLayouts.AllImageFilters())
            .DistinctBy(filter => filter.Pattern, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Pattern lists are split on ';' and deduplicated ignoring case, so "*.bin;*.rom" and
        // "*.BIN" give "*.bin;*.rom" once, joined into the combined first filter.
        var allSources = string.Join(";", new[] { "*.sellaren", "*.efme", "*.pfme" }
            .Concat(libraryFilters.Select(filter => filter.Pattern))
            .SelectMany(pattern => pattern.Split(';'))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        // The order is the combined filter, layouts only, each program and image filter, then all
        // files.
        var filters = new List<(string Label, string Pattern)>
        {
            ("Layout or program", allSources),
            ("Layout (*.sellaren;*.efme;*.pfme)", "*.sellaren;*.efme;*.pfme"),
        };
        filters.AddRange(libraryFilters);
        filters.Add(("All files", "*.*"));
        return [.. filters];
    }

    // Picks one end of a linked cabinet: a layout, a layout built from a
    // program, or a club node built from a ROM, packed for linking together
    // with the path it came from.
    private async Task<(LayoutBundle Layout, string Path)?> PickLinkedSourceAsync(string prompt)
    {
        // The ROM folder first, else the layouts folder.
        var path = FileDialog.PickSingleFile(_hwnd, RomsFolder() ?? LayoutsFolder(),
            LinkedSourceFilters(), prompt, null, 0);
        // Null means the picker was cancelled, and nothing is shown.
        if (path is null)
        {
            return null;
        }

        LayoutBundle layout;
        // A path that is neither a bundle nor a legacy layout is treated as a program or a ROM.
        if (!BundleExtensions.IsBundlePath(path) && !ImportPlatforms.IsLegacy(path))
        {
            // Not a layout: a program with a starter, else a ROM made into a
            // club node.
            var starter = ProgramLayouts.ForStarter(path);
            // Without a starter the file is taken as a ROM. If no club node can be built from it,
            // the whole pick returns null.
            if (starter is null)
            {
                return await BuildClubNodeFromRomAsync(path) is { } fromRom
                    ? (fromRom, path) : null;
            }
            try
            {
                var context = ProgramContext(path, null, true);
                // The starter runs on the thread pool so that the window keeps responding; only
                // the layout in Item1 is kept.
                layout = (await Task.Run(() => starter.StarterFor(path, context!))).Item1;
            }
            catch (Exception ex) when (ex is ProgramLayoutException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                await ShowErrorDialogAsync("Could not build a layout from the program", ex.Message);
                return null;
            }
        }
        else
        {
            try
            {
                // Any read failure is reported, not only I/O errors.
                layout = ImportPlatforms.ReadFile(path);
            }
            catch (Exception ex)
            {
                await ShowErrorDialogAsync("Could not read layout", ex.Message);
                return null;
            }
        }
        // A layout with nothing its board can run cannot be one end of a linked cabinet, so it is
        // refused here.
        if (!BoardSets.HasRunnableProgram(layout))
        {
            await ShowErrorDialogAsync(
                "No program in layout",
                "The chosen layout carries nothing its board can run, so it cannot be one end of a linked cabinet.");
            return null;
        }
        // The link's own refusals of a source.
        var refusal = LinkedLayouts.For(layout)?.ValidateSource(layout);
        if (refusal is not null)
        {
            await ShowErrorDialogAsync("Cannot use this layout", refusal);
            return null;
        }
        // Null from packing ends the pick; only a packed bundle goes back together with the chosen
        // path.
        var packed = await PackLinkedSourceAsync(layout, path);
        if (packed is null)
        {
            return null;
        }
        return (packed, path);
    }

    // Copies the last station onto a new seat, writes the saved cabinet and
    // restarts on it.
    private async Task AddLinkedStationAsync()
    {
        var linked = RunningLinked;
        if (linked is null || !RunningLayoutIsLinked())
        {
            StatusText.Text = "Add Station is only available for a linked cabinet.";
            return;
        }

        // Null covers every refusal, whether unsaved, a cancelled save, a read error or not
        // linked; each has already been reported.
        var read = await ReadSavedLinkedCabinetAsync("Add Station", linked);
        if (read is not { } saved)
        {
            return;
        }
        var (_, savePath, bundle) = saved;
        // The seam caps the station count, and the message quotes its MaxStations.
        if (!linked.CanAddStation(bundle))
        {
            StatusText.Text = $"A linked cabinet can have at most {linked.MaxStations} stations.";
            return;
        }
        // The dialog defaults to Cancel, so pressing Enter does not grow the cabinet.
        if (!await ConfirmDialogAsync(
            "Add a station?",
            "The cabinet's last station is copied onto a new seat beside it. The change is written to "
                + $"{Path.GetFileName(savePath)} and the cabinet restarts on it, because a running machine cannot gain a seat. "
                + "It is not an editor undo step; Remove Station puts it back.",
            "Add station",
            "Cancel"))
        {
            return;
        }

        LayoutBundle updated;
        try
        {
            // Only these three exception types are reported; any others propagate.
            updated = linked.AddStation(bundle);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            await ShowErrorDialogAsync("Could not add a station", ex.Message);
            return;
        }

        // The grown bundle replaces the same file that was read, so the restart picks up the new
        // seat.
        WriteLinkedAndRestart(updated, savePath, "grown by one station");
    }

    // Saves what is open when it has to be, then reads the saved cabinet back,
    // refusing one that is not linked.
    private async Task<(string Path, string SavePath, LayoutBundle Bundle)?> ReadSavedLinkedCabinetAsync(string verb, ILinkedLayouts linked)
    {
        string path;
        string savePath;
        // A club session saves through SaveClub and needs an existing path. A legacy club path
        // ends here without a status message.
        if (IsClub)
        {
            if (string.IsNullOrEmpty(_masterContext.CurrentFilePath))
            {
                StatusText.Text = $"Save the cabinet before using {verb}: it rewrites the saved file.";
                return null;
            }
            SaveClub();
            path = savePath = _masterContext.CurrentFilePath ?? "";
            if (ImportPlatforms.IsLegacy(path))
            {
                return null;
            }
        }
        else
        {
            if (_currentFilePath is null)
            {
                StatusText.Text = $"Save the cabinet as a layout first: {verb} rewrites the saved file, and this one has never been saved.";
                return null;
            }
            // A dirty or legacy file is saved as a SELLAREN layout first, because the change is built
            // on the file on disk.
            if (_dirty || ImportPlatforms.IsLegacy(_currentFilePath))
            {
                // Declining the save abandons the command, because the change is built from the
                // file on disk.
                if (!await ConfirmDialogAsync(
                    "Save the layout first?",
                    $"{verb} rewrites the saved cabinet file and restarts the machine on it, so the layout is saved as a SELLAREN layout first.",
                    "Save and continue",
                    "Cancel"))
                {
                    return null;
                }
                await SaveAsync();
                // Still dirty or still legacy after SaveAsync means the save was cancelled or
                // failed.
                if (_dirty || ImportPlatforms.IsLegacy(_currentFilePath))
                {
                    return null; // the save did not complete
                }
            }
            // In both branches the path read and the path written are the same file.
            path = savePath = _currentFilePath;
        }

        LayoutBundle bundle;
        try
        {
            bundle = ImportPlatforms.ReadFile(path);
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not read the cabinet", ex.Message);
            return null;
        }
        // Re-checking the file on disk catches a layout that is linked only in memory.
        if (!linked.IsLinked(bundle))
        {
            StatusText.Text = $"{verb} needs a linked cabinet, and this layout is not one. Build one with File > New Linked Cabinet.";
            return null;
        }
        return (path, savePath, bundle);
    }

    private void WriteLinkedAndRestart(LayoutBundle bundle, string path, string change)
    {
        try
        {
            // A write failure is shown in the status bar, and the cabinet is not relaunched.
            LayoutBundleWriter.WriteFile(bundle, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"Could not save {Path.GetFileName(path)}: {ex.Message}";
            return;
        }
        StatusText.Text = $"{Path.GetFileName(path)} {change}; restarting the cabinet on it.";
        // The file goes into the recent list before the relaunch.
        AddRecentFile(path, false);
        RelaunchWith(path);
    }

    private async System.Threading.Tasks.Task<bool> ConfirmDialogAsync(string title, string message, string primary, string close)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Only the primary button confirms; closing the dialog any other way returns false.
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    private async void OnMenuDevLogging(object sender, RoutedEventArgs e)
    {
        await EditLoggingAsync();
        // Key focus goes back to the sink after the dialog so that cabinet keys work again.
        FocusKeySink();
    }

    private void UpdateLoggingMenuIndicator()
    {
        var logging = _settings.Logging;
        // The check mark shows when any logging flag is on or any board channel is listed.
        var girl = logging.George || logging.PlaySession || logging.SoundCommands
            || logging.PpAlarms || logging.PGlyph || logging.GameEnable
            || logging.BoardChannels is { Count: > 0 };
        MenuDevLogging.Icon = girl ? new SymbolIcon(Symbol.Accept) : null;
    }

    /// <summary>
    /// The host property is given the window's own combo box.
    /// </summary>
    ComboBox ILayoutDesignerHost.MachineFilter => MachineFilter;

    IReadOnlyList<LinkedSeat> ILayoutDesignerHost.EditorSeats(LayoutManifest manifest)
    {
        // Club sessions and boards without a seam give an empty list, never null.
        if (IsClub || RunningLinked is not { } linked)
        {
            return Array.Empty<LinkedSeat>();
        }
        // Seats come from the manifest passed in, not from the baseline the seam was chosen by.
        return linked.Seats(new LayoutBundle(manifest, null, null, null));
    }

    /// <summary>
    /// Null while no host is running.
    /// </summary>
    double? ILayoutDesignerHost.BoardReelSymbolAspect => _host?.Platform.ReelSymbolAspect;

    double? ILayoutDesignerHost.BoardReelSymbolOffsetLimit => _host?.Platform.ReelSymbolOffsetLimit;

    /// <summary>
    /// False while no host is running.
    /// </summary>
    bool ILayoutDesignerHost.BoardStylesReelWindows => _host?.Platform.StylesReelWindows ?? false;

    void ILayoutDesignerHost.RefreshReelWindows() => RefreshReels();

    IReadOnlyDictionary<string, double> ILayoutDesignerHost.BoardNamedLamps(int board) => BoardNamedLamps(board);

    string? ILayoutDesignerHost.BoardBindableLamp(int board, string text) => BoardBindableLamp(board, text);
}
