using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Text.Json;
using Microsoft.Win32;
using Sellaren.Layout;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Migration;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, ILayoutDesignerHost
    {
        /// <summary>
        /// Turns a layout that references files next to it into one that carries them. A layout whose files are already
        /// contained, or whose board has no program layouts, is returned as it is; null when the files could not all be found.
        /// </summary>
        async Task<LayoutBundle> PackLinkedSourceAsync(LayoutBundle bundle, string path)
        {
            var layouts = ProgramLayouts.For(bundle.Manifest.Board);
            // Containment looks at files on disk, so it runs off the UI thread. A null layouts
            // means the board has no program layouts, so there is nothing to pack.
            if (layouts == null || await Task.Run(() => layouts.Containment(bundle, path)) == BundleContainment.SelfContained)
            {
                return bundle;
            }
            try
            {
                // The locator lets the user find files that are not where the layout says. If any
                // stay missing, the caller gets null.
                return await layouts.SelfContainAsync(bundle, path, new DialogFileLocator(this, path));
            }
            catch (ImportIncompleteException ex)
            {
                await ShowErrorDialogAsync("Cannot use this layout", ex.Message);
                return null;
            }
        }

        /// <summary>Whether this layout, when it is not a legacy .efme/.pfme, names a program or cabinet that is not where its
        /// manifest says. A file that cannot be read counts as not.</summary>
        static bool NamesMissingFiles(string path)
        {
            // Legacy files are brought in by conversion instead, so they are never reported here.
            if (ImportPlatforms.IsLegacy(path))
            {
                return false;
            }
            try
            {
                var bundle = ImportPlatforms.ReadFile(path);
                var layouts = ProgramLayouts.For(bundle.Manifest.Board);
                // Only Linked counts. A self-contained layout, or a board with no program layouts,
                // names nothing to find.
                return layouts != null && layouts.Containment(bundle, path) == BundleContainment.Linked;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is JsonException || e is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A legacy .efme/.pfme becomes a .sellaren carrying the same layout, program and cabinet, and that .sellaren is
        /// what gets opened — the legacy file is never changed.
        /// Opening it again finds that file and reuses it rather than making a copy. If that name is taken by a
        /// layout with a different id, the first free one is used.
        /// </summary>
        async Task<string> ConvertLegacyOnOpenAsync(string legacyPath)
        {
            // When fallback is set, the copy cannot go beside the legacy file. Every status line
            // then ends with a note naming the data folder it went to.
            var (target, fallback) = LegacySaveTargetOrFallback(legacyPath);
            string whereNote = fallback ? DataFolderNote(target) : string.Empty;
            LayoutBundle bundle;
            ImportNotes notes;
            try
            {
                (bundle, notes) = await Task.Run(() => ImportPlatforms.ReadFileWithNotes(legacyPath));
            }
            catch (Exception ex)
            {
                await ShowReadFailureAsync("Could not open layout", legacyPath, ex);
                return null;
            }
            // An empty list means nothing has been converted to this name yet, and target is
            // written as it is.
            var existing = LegacyConversions.Existing(target, File.Exists);
            if (existing.Count > 0)
            {
                // Only a conversion made from a layout with the same id counts as an earlier copy of this one.
                var same = new System.Collections.Generic.List<(string Path, LegacySource Source)>();
                foreach (string candidate in existing)
                {
                    // ConversionOf reads the manifest, so it runs off the UI thread. A file it
                    // cannot read gives a null id and does not count as a copy of this layout.
                    var (owner, source) = await Task.Run(() => ConversionOf(candidate));
                    if (owner == bundle.Manifest.Id)
                    {
                        same.Add((candidate, source));
                    }
                }
                if (same.Count > 0)
                {
                    // A copy is reused when it records no source to compare, or when the file it was made from is unchanged.
                    (string Path, LegacySource Source) current = default;
                    foreach (var copy in same)
                    {
                        // The first copy, in the order Existing listed them, that records no
                        // source or whose source is unchanged wins. SourceChanged counts an
                        // unreadable legacy file as unchanged, so a locked or unreadable source
                        // reopens the earlier copy instead of prompting.
                        if (copy.Source == null || !await Task.Run(() => SourceChanged(copy.Source, legacyPath)))
                        {
                            current = copy;
                            break;
                        }
                    }
                    // This is the copy offered when every matching copy's source has changed. It
                    // is the first one Existing listed.
                    string latest = same[0].Path;
                    if (current.Path != null)
                    {
                        OpenLog.Write($"convert: reusing \"{current.Path}\" (layout id {bundle.Manifest.Id})");
                        StatusText.Text = $"Opened {Path.GetFileName(current.Path)}, the SELLAREN copy of {Path.GetFileName(legacyPath)} made earlier." + whereNote;
                        return current.Path;
                    }
                    OpenLog.Write($"convert: \"{legacyPath}\" changed since \"{latest}\" was made from it");
                    if (!await ConfirmDialogAsync("Import the layout again?",
                        $"{Path.GetFileName(legacyPath)} has changed since SELLAREN made {Path.GetFileName(latest)} from it.\n\n" +
                        $"Import again makes a new SELLAREN copy from it as it is now, {Path.GetFileName(LegacyConversions.NextReimportPath(target, File.Exists))}, " +
                        $"beside the earlier one. The earlier copy, and anything you changed in it, is left alone.",
                        "Import again", "Open the earlier copy"))
                    {
                        OpenLog.Write($"convert: reusing \"{latest}\" at the person's choice");
                        StatusText.Text = $"Opened {Path.GetFileName(latest)}, the SELLAREN copy of {Path.GetFileName(legacyPath)} made earlier." + whereNote;
                        return latest;
                    }
                    // A re-import never overwrites the earlier copy. It gets the next free
                    // re-import name beside it, which is the same name the dialog just showed.
                    target = LegacyConversions.NextReimportPath(target, File.Exists);
                }
                else if (File.Exists(target))
                {
                    OpenLog.Write($"convert: \"{target}\" exists with another layout id, not {bundle.Manifest.Id}; choosing a free name");
                    target = FreeLayoutPath(target);
                }
            }
            OpenLog.Write($"convert: making \"{target}\" from \"{legacyPath}\"");
            StatusText.Text = $"Making {Path.GetFileName(target)} from {Path.GetFileName(legacyPath)}...";
            try
            {
                // This may ask the user to locate files the legacy layout refers to. If some are
                // still missing, it throws ImportIncompleteException and nothing is written.
                var complete = await ImportPlatforms.SelfContainAsync(bundle, legacyPath, new DialogFileLocator(this, legacyPath));
                await Task.Run(() =>
                {
                    // The conversion remembers the file it was made from, so reopening can tell whether that file changed.
                    complete.Manifest = LegacySource.Capture(legacyPath).WriteTo(complete.Manifest);
                    LayoutBundleWriter.WriteFile(complete, target);
                });
            }
            catch (ImportIncompleteException ex)
            {
                StatusText.Text = ex.Message;
                await ShowErrorDialogAsync("Layout not converted", ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                OpenLog.Write($"convert: \"{legacyPath}\" failed: {ex.GetType().Name}: {ex.Message}");
                StatusText.Text = "Could not make " + Path.GetFileName(target) + ": " + ex.Message;
                await ShowErrorDialogAsync("Layout not converted", Path.GetFileName(target) + " could not be made:\n\n" + ex.Message);
                return null;
            }
            // The file exists here, because the write above succeeded, so its length can be read.
            OpenLog.Write($"convert: made \"{target}\" ({new FileInfo(target).Length:N0} bytes)");
            foreach (var line in notes.LogLines)
            {
                OpenLog.Write("convert: " + line);
            }
            StatusText.Text = $"Made {Path.GetFileName(target)} from {Path.GetFileName(legacyPath)}; it carries its own program and card." + whereNote;
            // A null Summary means the import had nothing to report, and no dialog interrupts the
            // open.
            if (notes.Summary != null)
            {
                StatusText.Text += " " + notes.Summary;
                await ShowErrorDialogAsync("Layout converted",
                    $"{Path.GetFileName(target)} was made from {Path.GetFileName(legacyPath)}.\n\n{notes.Summary}" +
                    $"\n\nOpen log: {OpenLog.Path}");
            }
            return target;
        }

        /// <summary>
        /// Names what stopped <paramref name="path"/> from reading, and — when the reason is the layout's version rather
        /// than the file — offers an update, which is the one thing that fixes it.
        /// </summary>
        async Task ShowReadFailureAsync(string title, string path, Exception ex)
        {
            var problem = await Task.Run(() => LayoutReadFailure.Describe(path, ex));
            OpenLog.Write($"open: \"{path}\" would not read: {problem.Detail}");
            if (problem.NeedsNewerBuild)
            {
                await OfferUpdateForNewerLayoutAsync(title, path, problem);
            }
            else
            {
                await ShowErrorDialogAsync(title, ReadFailureText(problem));
            }
        }

        /// <summary>The one sentence the user reads, followed by what it was built from.</summary>
        static string ReadFailureText(LayoutReadProblem problem) => problem.Summary + "\n\nDetails: " + problem.Detail;

        /// <summary>
        /// Whether the file a conversion was made from has changed since.
        /// A file that cannot be read counts as unchanged.
        /// </summary>
        private static bool SourceChanged(LegacySource recorded, string legacyPath)
        {
            try
            {
                // An unreadable legacy file is treated as unchanged, so reopening falls back to
                // the earlier conversion rather than failing.
                return recorded.Changed(legacyPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>The id of the <c>.sellaren</c> conversion stored at <paramref name="path"/>, or null — plus the checksum of
        /// the file it was made from, when the conversion remembers one — for anything at that name this cannot own.</summary>
        private static (string Id, LegacySource Source) ConversionOf(string path)
        {
            try
            {
                var manifest = ImportPlatforms.ReadFile(path).Manifest;
                return (manifest.Id, LegacySource.Read(manifest));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is JsonException || e is NotSupportedException)
            {
                return (null, null);
            }
        }

        /// <summary>A path next to <paramref name="path"/> that nothing is at, named with the first free "(2)".</summary>
        private static string FreeLayoutPath(string path)
        {
            string folder = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // The loop ends at the first unused name. For example, "Club.sellaren" becomes "Club
            // (2).sellaren", or "Club (3).sellaren" if (2) is taken.
            for (int n = 2; ; n++)
            {
                string candidate = Path.Combine(folder, $"{name} ({n}){extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Opens a legacy .efme/.pfme that arrived before the window could answer a question, now that it can.
        /// </summary>
        async Task RunPendingLegacyConversionAsync()
        {
            string path = _pendingLegacyConversion;
            if (path == null)
            {
                return;
            }
            // The field is cleared before the await, so a second call while this open is still
            // running finds null and does not open the same file twice.
            _pendingLegacyConversion = null;
            await ValidateAndOpenBundleAsync(path);
        }

        // -------------------------------------------------------------- EFME/PFME import

        /// <summary>
        /// The UI half of <see cref="LegacyImporter"/>: discovers what EFME and PFME left behind, asks what to bring into SELLAREN, and carries
        /// out the ticked part. The first-run offer is made once the window's content has loaded; the settings window's Import button
        /// asks whenever it is pressed.
        /// </summary>
        internal void RegisterLegacyImportOffer()
        {
            RootGrid.Loaded += OnRootGridLoadedForLegacyImport;
        }

        private async void OnRootGridLoadedForLegacyImport(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means a later Loaded, which can fire again when the content is
            // reloaded, never shows the offer again in this window.
            RootGrid.Loaded -= OnRootGridLoadedForLegacyImport;
            // Arcade children and kiosk sessions never show this dialog.
            if (_arcadeChild || _kioskMode || IsKioskRequested())
            {
                return;
            }
            LegacyImportTargets targets;
            LegacyImportSources sources;
            try
            {
                sources = DiscoverLegacySources();
                targets = LegacyImportTargetsNow();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return;
            }
            if (!LegacyImporter.ShouldOffer(sources, targets))
            {
                return;
            }
            // The offer is recorded only after the dialog has run to completion. An exception
            // before then leaves it unrecorded.
            if (await ShowLegacyImportAsync(RootGrid.XamlRoot, sources, targets, fromSettings: false))
            {
                LegacyImporter.MarkOffered(targets);
            }
        }

        /// <summary>The settings window's Import button: the same dialog, fresh, and asking again after an earlier offer declined.</summary>
        internal Task ShowLegacyImportFromSettingsAsync(XamlRoot xamlRoot) => ShowLegacyImportAsync(xamlRoot, DiscoverLegacySources(), LegacyImportTargetsNow(), fromSettings: true);

        private async Task<bool> ShowLegacyImportAsync(XamlRoot xamlRoot, LegacyImportSources sources, LegacyImportTargets targets, bool fromSettings)
        {
            // The folders found are remembered, so the next import looks in the same place.
            sources.Remember(new RegistryLegacyFolderStore());
            LegacyImportConverted.Reset();
            var items = LegacyImporter.Scan(sources, targets);
            foreach (var item in items.Where(i => i.AlreadyConverted.Count > 0))
            {
                OpenLog.Write($"legacy import: {item.Origin} {item.Title}: left behind, already a .sellaren in {targets.LayoutsDir}: "
                    + string.Join(", ", item.AlreadyConverted));
            }
            if (items.Count == 0)
            {
                if (fromSettings)
                {
                    await ShowLegacyImportMessageAsync(xamlRoot, "Nothing to import",
                        "SELLAREN found no EFME or PFME settings, saved games or layouts on this computer.");
                }
                return true;
            }
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = "SELLAREN found what EFME or PFME left on this computer. Tick what to copy into SELLAREN. "
                    + "The originals are never changed, and no layout is converted: an .efme or .pfme file opens as it is and saves as " +
                    ".sellaren in SELLAREN's layouts folder. Settings are merged into SELLAREN's, so a setting only SELLAREN has keeps its value. Any other file SELLAREN already has is left alone, and " +
                    "so is any machine SELLAREN already has a battery or saved state for, apart from adding PFME's settings memory where an earlier import left it behind. You can keep using " +
                    "EFME or PFME afterwards, but what you play there from now on stays there: a machine SELLAREN already has is not copied again, so finish with the old app before " +
                    "you import.",
                TextWrapping = TextWrapping.Wrap,
            });
            var choices = new System.Collections.Generic.List<(CheckBox Box, LegacyImportItem Item)>();
            foreach (var item in items)
            {
                var block = new StackPanel { Spacing = 2 };
                if (item.IsInformationOnly)
                {
                    // Information only: there is nothing to tick.
                    block.Children.Add(new TextBlock
                    {
                        Text = item.Origin + ": " + item.Title,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
                else
                {
                    // An item with no work is shown unticked and disabled, so it can never end up
                    // in the chosen list.
                    var check = new CheckBox { Content = item.Origin + ": " + item.Title, IsChecked = item.HasWork, IsEnabled = item.HasWork };
                    choices.Add((check, item));
                    block.Children.Add(check);
                }
                block.Children.Add(new TextBlock
                {
                    Text = item.Detail,
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.75,
                    Margin = item.IsInformationOnly ? new Thickness(0) : new Thickness(28, 0, 0, 0),
                });
                content.Children.Add(block);
            }
            var dialog = new ContentDialog
            {
                Title = "Bring your EFME and PFME data into SELLAREN",
                Content = new ScrollViewer { Content = content, MaxHeight = 460 },
                PrimaryButtonText = "Copy to SELLAREN",
                CloseButtonText = fromSettings ? "Cancel" : "Not now",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = choices.Any(c => c.Item2.HasWork),
                XamlRoot = xamlRoot,
            };
            if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            {
                return true;
            }
            // Only a tick counts. An indeterminate box, which IsChecked reports as null, is
            // treated as not chosen.
            var chosen = choices.Where(c => c.Box.IsChecked == true).Select(c => c.Item).ToArray();
            // Settings held in memory are written first, so they are not written back over the imported ones afterwards.
            if (chosen.Any(i => i.Kind == LegacyImportKind.Settings && !i.IsInformationOnly))
            {
                SaveSettings();
            }
            var outcome = LegacyImporter.Execute(chosen, sources, targets, DateTime.Now);
            // With no layouts folder configured, the folder the layouts were imported into becomes the configured one.
            if (chosen.Any(i => i.Kind == LegacyImportKind.Layouts)
                && LayoutsLocation.ReadConfiguredPath() == null
                && !PortableMode.IsPortable
                && !string.Equals(LayoutsLocation.Resolve(), targets.LayoutsDir, StringComparison.OrdinalIgnoreCase))
            {
                LayoutsLocation.WriteConfiguredPath(targets.LayoutsDir);
            }
            if (outcome.SettingsReplaced)
            {
                _settingsImportPending = true;
            }
            // The count is singular only for exactly 1, so 0 reads "0 files".
            string text = $"Copied {outcome.Copied} file{(outcome.Copied == 1 ? "" : "s")}.";
            if (outcome.Skipped > 0)
            {
                text += $" {outcome.Skipped} already in SELLAREN were left as they were.";
            }
            if (outcome.SkippedMachines.Count > 0)
            {
                text += $" SELLAREN already had {outcome.SkippedMachines.Count} of the machines, so none of their old files were copied in beside SELLAREN's: " +
                    string.Join(", ", outcome.SkippedMachines.Take(MaxRecentFiles)) + (outcome.SkippedMachines.Count > MaxRecentFiles ? $" and {outcome.SkippedMachines.Count - MaxRecentFiles} more." : ".");
            }
            if (outcome.CompletedMachines.Count > 0)
            {
                text += $" {outcome.CompletedMachines.Count} of those had no copy of the settings memory PFME kept beside " +
                    $"the battery, which has now been added; their batteries were not changed.";
            }
            if (outcome.SettingsReplaced)
            {
                text += " The imported settings take effect the next time SELLAREN starts; changes made to settings before then are not kept." +
                    (outcome.SettingsBackup == null ? "" : " SELLAREN's previous settings are saved as " + outcome.SettingsBackup + ".");
            }
            if (outcome.SettingsNotCarried.Count > 0)
            {
                text += " Not carried from PFME's settings, because SELLAREN has no home for them: " + string.Join("; ", outcome.SettingsNotCarried) + ".";
            }
            if (outcome.Failures.Count > 0)
            {
                // Failures are capped the same way, but without a count of the ones not listed.
                text += $" {outcome.Failures.Count} could not be copied:\n" + string.Join("\n", outcome.Failures.Take(MaxRecentFiles));
            }
            StatusText.Text = $"Import from EFME and PFME: copied {outcome.Copied} file(s).";
            await ShowLegacyImportMessageAsync(xamlRoot, "Import finished", text);
            return true;
        }

        private async Task ShowLegacyImportMessageAsync(XamlRoot xamlRoot, string title, string text)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, },
                CloseButtonText = "OK",
                XamlRoot = xamlRoot,
            };
            await ShowDialogAsync(dialog);
        }

        private static LegacyImportSources DiscoverLegacySources() => LegacyImportSources.DiscoverOnThisMachine();

        private static LegacyImportTargets LegacyImportTargetsNow()
        {
            string preferences = SellarenStorage.DataDirectory;
            string programData = Path.Combine(SellarenStorage.DataDirectory, "pluto6");
            // The layouts folder is the resolved one if there is one. Otherwise it is the portable
            // data folder's Layouts, and failing that Documents\SELLAREN\Layouts.
            string layouts = LayoutsLocation.Resolve() ?? (PortableMode.DataDir is string portable
                ? Path.Combine(portable, "Layouts")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SELLAREN", "Layouts"));
            return new LegacyImportTargets(preferences, programData, layouts, LayoutsLocation.PlayStatsFolder());
        }

        /// <summary>
        /// Writes into the open bundle layout and returns the status to show: <paramref name="saved"/> when the write succeeded,
        /// <paramref name="readOnly"/> when it was refused, <paramref name="unsaved"/> when there is nowhere to write, followed by
        /// the reason when there is one.
        /// </summary>
        private string WriteIntoOpenBundle(Func<string, bool> write, string saved, string readOnly, string unsaved)
        {
            string path = PrepareBundleWrite(out string note);
            // With no path, write is never called and the status is unsaved. A write that returns
            // false reports readOnly.
            string outcome = path == null ? unsaved : write(path) ? saved : readOnly;
            // The reason, when there is one, always follows the outcome after a single space.
            return note == null ? outcome : outcome + " " + note;
        }

        /// <summary>
        /// Where WriteIntoOpenBundle would write, or null with the reason in <paramref name="note"/> when it cannot write anything.
        /// </summary>
        private string PrepareBundleWrite(out string note)
        {
            note = null;
            string path = _currentFilePath;
            // In club mode, a legacy file is saved through SaveClub, which may change
            // _currentFilePath. The result is then read back from that field.
            if (IsClub && path != null && ImportPlatforms.IsLegacy(path))
            {
                SaveClub();
                string saved = _currentFilePath;
                // If the path is still legacy or null, no .sellaren copy was made. The legacy file
                // itself is never the write target.
                if (saved == null || ImportPlatforms.IsLegacy(saved))
                {
                    note = Path.GetFileName(path) + " is never changed, and its SELLAREN copy could not be made, so this lasts for this session.";
                    return null;
                }
                note = $"Saved as {Path.GetFileName(saved)}; {Path.GetFileName(path)} is unchanged.";
                return saved;
            }
            BundleWriteRoute route = LegacyLayoutPaths.RouteFor(path, LayoutsFolder(), SellarenStorage.DataDirectory, File.Exists);
            switch (route.Kind)
            {
                case BundleWriteKind.InPlace:
                    return route.Path;

                // The route's target name is already in use, so nothing is written rather than
                // overwriting it.
                case BundleWriteKind.TargetTaken:
                    note = Path.GetFileName(path) + " is never changed and " + Path.GetFileName(route.Path)
                        + " already exists, so this lasts for this session; Save (Ctrl+S) to choose a name.";
                    return null;

                case BundleWriteKind.SaveCopyFirst:
                    return SaveLegacyCopy(path, route, out note);

                // Any other route writes nothing and gives no reason, so the caller shows unsaved
                // on its own.
                default:
                    return null;
            }
        }
    }
}
