/*
 * Saves an opened layout under a new file name and runs the machine library wall in the main
 * window. The library service is opened at startup unless this window is an arcade child, and its
 * Updated event refreshes either the status line or the whole wall while the gallery overlay is
 * visible. RefreshWall does nothing until EnsureLibraryChrome has run. It combines the current
 * shelf with the search text into a query, filters and orders the cards, and then rebuilds the
 * facet chips, the per-shelf counts and the status line. Search typing, shelf picks, facet chips
 * and "similar" requests each change the shared _shelf, _facetSelection or _showAllMakers state
 * and then call RefreshWall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Query;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.Migration;
using Sellaren.WinUI.Rendering;
using WinRT.Interop;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        /// <summary>
        /// Writes the layout to a new file rather than over the file the user opened;
        /// the opened file is never changed.
        /// </summary>
        private string? SaveLegacyCopy(string opened, BundleWriteRoute route, out string note)
        {
            string target = route.Path;

            try
            {
                // Makes the destination folder first so the write does not fail on a missing
                // folder; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The baselined manifest is preferred over the working one.
                var bundle = LayoutBundle.Rebuild(
                    _baselineManifest ?? _workingManifest!,
                    _document!.Assets,
                    _document.Roms,
                    _document.ProfileJson,
                    _document.VariantProfiles,
                    _document.OtherEntries);

                LayoutBundleWriter.WriteFile(bundle, target);
                // The hidden backup belonged to the file that was opened, not to the new one. It
                // goes only once the new file is written, so a failed write keeps it.
                DeleteAutosaveSidecar();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only I/O, access and invalid-data failures are caught here, and other exceptions
                // reach the caller. On failure the current path, dirty flags and recent files stay
                // as they were, and null tells the caller that no file was made.
                OpenLog.Write(
                    $"legacy write: could not make \"{target}\" from \"{opened}\": {ex.Message}");
                note = Path.GetFileName(opened) + " is never changed, and " +
                       Path.GetFileName(target) + " could not be written, so this lasts for this session.";
                return null;
            }

            // From here the new file is the window's current file.
            _currentFilePath = target;
            _openedProgramPath = null;
            // The OR keeps any pending edit marked for autosave and never clears a flag that is
            // already set.
            _autosaveDirty |= _dirty;
            AddRecentFile(target);
            UpdateTitle();

            OpenLog.Write($"legacy write: saved \"{opened}\" as \"{target}\" before writing into it");

            // The route decides only the wording of the note, not where the file went.
            string where = route.InDataFolder
                ? "SELLAREN's data folder (no layouts folder is set)"
                : "the layouts folder";
            note = $"Saved as {Path.GetFileName(target)} in {where}; {Path.GetFileName(opened)} is unchanged.";
            return target;
        }

        // ---- Library -----------------------------------------------------

        private void RegisterLibrary()
        {
            // Arcade child windows never open a library, and RefreshWall shows them a message
            // pointing to the main window instead.
            if (_arcadeChild)
            {
                return;
            }

            // When TryOpen fails it returns null, and the error it reports is the text RefreshWall
            // shows in the empty-wall message.
            _library = LibraryService.TryOpen(DispatcherQueue, LayoutsLocation.BundleFolder, out _libraryError);
            if (_library is null)
            {
                return;
            }

            _library.Updated += OnLibraryUpdated;

            // The status message is built only when something moved or was skipped. For example,
            // moved 2 and skipped 1 gives "Your 2 arcade libraries are now shelves on the Machines
            // wall. 1 could not move..."; with moved 0, Trim removes the leading space of the
            // skipped part.
            var (moved, skipped) = _library.MoveArcadeLibraries(_settings.ArcadeLibraries);
            if (moved > 0 || skipped > 0)
            {
                string movedPart = moved switch
                {
                    0 => string.Empty,
                    1 => "Your arcade library is now a shelf on the Machines wall.",
                    _ => $"Your {moved} arcade libraries are now shelves on the Machines wall.",
                };
                string skippedPart = skipped > 0
                    ? $" {skipped} could not move because a shelf already has that name, or the name is reserved."
                    : string.Empty;
                StatusText.Text = (movedPart + skippedPart).Trim();
            }

            // Start is queued at low priority, so it runs later from the dispatcher rather than
            // inside this method.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, _library.Start);
        }

        private void CloseLibrary()
        {
            if (_library is null)
            {
                return;
            }

            // The handler is removed before the service is ended and disposed, so no further
            // update reaches this window, and clearing the field makes later calls see no library.
            _library.Updated -= OnLibraryUpdated;
            _library.EndSession();
            _library.Dispose();
            _library = null;
        }

        private void OnLibraryUpdated(object? sender, EventArgs e)
        {
            // Updates that arrive while the gallery overlay is hidden redraw nothing.
            if (GalleryOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            // If the cards have not changed, only the status line needs redoing.
            if (_library is not null
                && _libraryChromeBuilt
                && ReferenceEquals(_library.Cards, _renderedLibraryCards))
            {
                // The list is compared by reference with the one RefreshWall last drew, so a new
                // list object takes the full refresh even if its contents are equal.
                LibraryStatusText.Text = LibraryStatusLine(_library.Cards);
                return;
            }

            RefreshWall();
        }

        private void EnsureLibraryChrome()
        {
            if (_libraryChromeBuilt)
            {
                return;
            }

            // The flag is set before building, and RefreshWall and OnLibraryUpdated both depend on
            // it being true.
            _libraryChromeBuilt = true;
            LibraryWall.ItemTemplate = new WallCardFactory(this);

            LibraryTryChips.Children.Add(new TextBlock
            {
                Text = "Try:",
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
            });
            foreach (var word in LibraryTryWords)
            {
                var chip = new HyperlinkButton { Content = word, Padding = new Thickness(6, 2, 6, 2) };
                // Each chip only writes its word into the search box and does not call RefreshWall
                // itself.
                chip.Click += (_, _) => LibrarySearchBox.Text = word;
                LibraryTryChips.Children.Add(chip);
            }

            RebuildShelfList(force: true);
        }

        private void OnLibrarySearchChanged(object sender, TextChangedEventArgs e)
        {
            // The search settles a moment after the last keystroke.
            if (_librarySearchTimer is null)
            {
                // The timer is created on the first keystroke and reused, and because it is not
                // repeating, each start gives one tick.
                _librarySearchTimer = DispatcherQueue.CreateTimer();
                _librarySearchTimer.Interval = TimeSpan.FromMilliseconds(150);
                _librarySearchTimer.IsRepeating = false;
                _librarySearchTimer.Tick += (_, _) => RefreshWall();
            }
            // Stop then Start restarts the 150 ms wait, so typing six letters quickly leads to one
            // refresh, 150 ms after the last letter.
            _librarySearchTimer.Stop();
            _librarySearchTimer.Start();
        }

        private void OnLibraryShelfChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag is set while code changes the selection, as ShowSimilar does, so that
            // change does not refresh the wall by itself.
            if (_rebuildingShelves)
            {
                return;
            }

            // Items without a LibraryShelf tag leave _shelf unchanged.
            if (LibraryShelfList.SelectedItem is ListViewItem { Tag: LibraryShelf shelf })
            {
                _shelf = shelf;
                RefreshWall();
            }
        }

        private void OnLibraryPauseClicked(object sender, RoutedEventArgs e)
        {
            var service = _library;
            if (service is null)
            {
                return;
            }

            // The button text is not changed here; LibraryStatusLine sets it from IsPaused the
            // next time the status line is built.
            if (service.IsPaused)
            {
                service.Resume();
            }
            else
            {
                service.Pause();
            }
        }

        private void OnLibraryClearFilters(object sender, RoutedEventArgs e)
        {
            // The selected shelf is kept, and only the facet choices and search text are cleared.
            _facetSelection.Clear();
            LibrarySearchBox.Text = string.Empty;
            RefreshWall();
        }

        private void ShowSimilar(LibraryCard card)
        {
            // Resets to the All shelf with no facets, so the similar-machines query searches every
            // card.
            _facetSelection.Clear();
            _shelf = LibraryShelves.All;
            _rebuildingShelves = true;
            try
            {
                LibraryShelfList.SelectedItem = LibraryShelfList.Items
                    .OfType<ListViewItem>()
                    .FirstOrDefault(i => i.Tag is LibraryShelf s && s.Id == LibraryShelves.All.Id);
            }
            finally
            {
                // The finally block clears the flag even if selecting the item throws, so later
                // user picks are not ignored.
                _rebuildingShelves = false;
            }
            LibrarySearchBox.Text = LibrarySimilar.Query(card);
            RefreshWall();
        }

        private void RefreshWall()
        {
            if (!_libraryChromeBuilt)
            {
                return;
            }

            // Without a service, the wall and facet bar are emptied and the reason is shown in
            // place of cards.
            if (_library is null)
            {
                LibraryWall.ItemsSource = null;
                LibraryFacetBar.Children.Clear();
                LibraryEmptyText.Text = _arcadeChild
                    ? "The machine library belongs to the main window."
                    : "The machine library could not be opened" + (_libraryError is null ? "." : $": {_libraryError}");
                LibraryEmptyText.Visibility = Visibility.Visible;
                LibraryStatusText.Text = string.Empty;
                return;
            }

            RebuildShelfList(force: false);

            var all = _library.Cards;
            // Remembers this list instance for the reference check in OnLibraryUpdated.
            _renderedLibraryCards = all;
            var vocabulary = _library.Vocabulary;
            var showArchive = _settings.LibraryShowArchive;
            var text = LibrarySearchBox.Text;
            // The time is read once so the wall and every shelf count in this pass parse their
            // queries against the same moment.
            var now = DateTime.UtcNow;

            // The shelf's query is combined with the search text, parsed against the vocabulary,
            // filtered with the archive setting and then by the shelf's facets. The result is kept
            // before the user's facet selection because the facet chips are computed from it.
            var filtered = LibraryQuery.Parse(LibraryShelves.Combine(_shelf, text), vocabulary, now)
                .Filter(all, showArchive).Where(_shelf.MatchesFacets).ToList();
            _wallCards = LibraryShelves.Order(
                _shelf,
                filtered.Where(c => _facetSelection.Matches(c)).ToList());

            LibraryWall.ItemsSource = _wallCards;
            LibraryEmptyText.Visibility = _wallCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // One of three messages is chosen: no cards while a scan runs, no cards after
            // scanning, or cards that exist but none of them match.
            LibraryEmptyText.Text = all.Count == 0
                ? (_library.IsScanning
                    ? "Looking for machines..."
                    : "No machines found. Add a folder in Settings > Library.")
                : "No machines fit. Clear the filters or try other words.";

            BuildFacetBar(LibraryFacets.ComputeAll(filtered, _facetSelection, _showAllMakers));
            // Clear is enabled when any facet is selected or any search text is typed.
            LibraryClearFiltersButton.IsEnabled = !_facetSelection.IsEmpty || text.Length > 0;
            LibrarySaveShelfButton.IsEnabled = CanSaveShelf();

            // Each shelf's count is what that shelf would show with the current search
            // and the current filters.
            foreach (var shelf in LibraryShelves.BuiltIn.Concat(_userShelves))
            {
                // Each shelf reruns the full query over all cards, and a shelf with no count block
                // in _shelfCounts is counted but not shown.
                var matches = LibraryQuery.Parse(LibraryShelves.Combine(shelf, text), vocabulary, now)
                    .Filter(all, showArchive)
                    .Where(c => shelf.MatchesFacets(c) && _facetSelection.Matches(c));
                if (_shelfCounts.TryGetValue(shelf.Id, out var count))
                {
                    count.Text = matches.Count().ToString("N0", CultureInfo.CurrentCulture);
                }
            }

            LibraryStatusText.Text = LibraryStatusLine(all);
            RefreshLibraryDetail();
        }

        private string LibraryStatusLine(IReadOnlyList<LibraryCard> cards)
        {
            // Callers reach this only with a library open, because OnLibraryUpdated and
            // RefreshWall both return earlier when it is null.
            var service = _library!;

            // Besides returning text, this sets the pause button's visibility and label.
            LibraryPauseButton.Visibility = service.IsIdentifying ? Visibility.Visible : Visibility.Collapsed;
            LibraryPauseButton.Content = service.IsPaused ? "Resume" : "Pause";

            // The default folder adds one to the user roots, so 3 roots plus a default folder
            // shows 4.
            int folders = service.UserRoots.Count + (service.DefaultFolder is null ? 0 : 1);
            int inCloud = cards.Count(c => c.InCloud);
            // Shows "-" until a scan has run; otherwise it adds the scan's online-only opens to
            // the identify pass's, so 5 and 2 show 7.
            string downloads = service.LastScan is { } scan
                ? (scan.OpenedOnlineOnly + (service.LastIdentify?.OpenedOnlineOnly ?? 0))
                    .ToString("N0", CultureInfo.CurrentCulture)
                : "-";

            var parts = new List<string>
            {
                $"Folders watched: {folders:N0}",
                $"Layouts: {service.LayoutCount:N0}",
                $"Machines: {cards.Count:N0}",
                $"In the cloud: {inCloud:N0}",
            };
            // The identified count appears only once identifying has stopped.
            if (!service.IsIdentifying && service.IdentifiedCount > 0)
            {
                string identified = string.Create(CultureInfo.CurrentCulture,
                    $"Identified {service.IdentifiedCount:N0} layouts");
                if (service.Catalogue is not null)
                {
                    var (matched, total) = service.CatalogueFolders;
                    identified += string.Create(CultureInfo.CurrentCulture,
                        $"; catalogue matched {matched:N0} of {total:N0} folders");
                }
                parts.Add(identified);
            }
            parts.Add("Files downloaded: " + downloads);

            // Each note is inserted at the front, so the final order is the read-only note, then
            // progress, then the arcade skip note, then the counts.
            if (ArcadeSkipNote() is { } skipNote)
            {
                parts.Insert(0, skipNote);
            }
            if (service.Progress.Length > 0)
            {
                parts.Insert(0, service.Progress);
            }
            if (service.IsReadOnly)
            {
                parts.Insert(0, "This catalogue was made by a newer SELLAREN, so it is shown but not updated");
            }
            return string.Join("   |   ", parts);
        }

        /// <summary>
        /// The filter bar: one row of chips for each facet that has values.
        /// </summary>
        private void BuildFacetBar(IReadOnlyList<FacetGroup> groups)
        {
            // The bar is rebuilt from scratch on every refresh, and old chips are dropped.
            LibraryFacetBar.Children.Clear();

            foreach (var group in groups)
            {
                if (group.Values.Count == 0)
                {
                    continue;
                }

                var row = new Grid { ColumnSpacing = 10 };
                // A fixed 64-pixel column holds the facet title, and the chips take the rest of
                // the width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                row.Children.Add(new TextBlock
                {
                    Text = FacetTitle(group.Facet),
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
                });

                var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                foreach (var value in group.Values)
                {
                    chips.Children.Add(FacetChip(group.Facet, value));
                }

                // The makers list can be expanded for the session; the choice is not saved.
                if (group.Facet == LibraryFacet.Maker && (group.HiddenCount > 0 || _showAllMakers))
                {
                    var more = new HyperlinkButton
                    {
                        Content = _showAllMakers
                            ? "Show fewer"
                            : "+" + group.HiddenCount.ToString("N0", CultureInfo.CurrentCulture) + " more makers",
                        Padding = new Thickness(6, 2, 6, 2),
                    };
                    more.Click += (_, _) =>
                    {
                        _showAllMakers = !_showAllMakers;
                        RefreshWall();
                    };
                    chips.Children.Add(more);
                }

                // Chip rows scroll sideways instead of wrapping, so each facet keeps one row.
                var scroll = new ScrollViewer
                {
                    Content = chips,
                    HorizontalScrollMode = ScrollMode.Enabled,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                };
                Grid.SetColumn(scroll, 1);
                row.Children.Add(scroll);

                LibraryFacetBar.Children.Add(row);
            }
        }

        private ToggleButton FacetChip(LibraryFacet facet, FacetValue value)
        {
            var content = new TextBlock();
            // Source chips show the label from LegacyApps followed by the raw key in smaller text.
            if (facet == LibraryFacet.Source)
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = LegacyApps.SourceLabel(value.Key) });
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + value.Key, FontSize = 11 });
            }
            else
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value.Label });
            }
            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = "  " + value.Count.ToString("N0", CultureInfo.CurrentCulture),
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            });

            var chip = new ToggleButton
            {
                Content = content,
                IsChecked = value.Selected,
                Padding = new Thickness(10, 3, 10, 4),
                CornerRadius = new CornerRadius(12),
                Opacity = value.Count == 0 && !value.Selected ? HiddenInPlayOpacity : 1,
            };
            // The click toggles the captured key and then rebuilds the whole bar, so a chip's
            // checked state always comes from value.Selected.
            chip.Click += (_, _) =>
            {
                _facetSelection.Toggle(facet, value.Key);
                RefreshWall();
            };
            return chip;
        }

        /// <summary>
        /// Any facet not listed here is titled "Type".
        /// </summary>
        private static string FacetTitle(LibraryFacet facet) => facet switch
        {
            LibraryFacet.Source => "Source",
            LibraryFacet.Maker => "Maker",
            LibraryFacet.Board => "Board",
            LibraryFacet.Jackpot => "Jackpot",
            LibraryFacet.Plays => "Plays",
            _ => "Type",
        };
    }
}
