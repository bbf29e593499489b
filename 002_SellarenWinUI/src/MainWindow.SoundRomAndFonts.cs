/*
 * Gathers the main window's helpers for four jobs: building the arcade wheel's list of published
 * cabinets, adding an 8 KB sound board ROM to the open layout, offering to install typefaces a
 * bundle carries, and writing soak and multi-seed RTP results into text blocks. The wheel list
 * comes from scanning the bundle folder: each file is read through its zip manifest or the import
 * handlers, then sorted by name. Adding a sound ROM first checks the layout is open, then updates
 * the document's ROM table and profile JSON, and then tries to write into the bundle. Only after a
 * bundle write can it offer a save and relaunch. Font offers are remembered per bundle key in
 * _fontsOffered, so each bundle is asked at most once until the user declines. The result
 * formatters share the pound helpers, where tenP amounts are tenths of a pound and pence are
 * hundredths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core.Soak;
using Sellaren.Layout;
using Sellaren.Layout.Arcade;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace Sellaren.WinUI
{
    /// <summary>
    /// Layout/cabinet designer: an editor canvas showing the selected layout,
    /// and the live cabinet.
    /// </summary>
    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        // The controls every cabinet action reaches. BodyView until the cursor has
        // moved onto the screen or a button of an open station, after which that
        // station answers.
        internal CabinetView ActiveView =>
            _activeStation ?? BodyView;

        /// <summary>
        /// These overlays resolve through ActiveView on every read, so they follow whichever
        /// station currently answers; holding one in a field would keep pointing at the old view
        /// after the cursor moves.
        /// </summary>
        private Canvas CabinetCanvas =>
            ActiveView.CabinetCanvasElement;

        private Canvas GlowOverlay =>
            ActiveView.GlowOverlayElement;

        private Canvas EditOverlay =>
            ActiveView.EditOverlayElement;

        private Canvas PlayResizeOverlay =>
            ActiveView.PlayResizeOverlayElement;

        /// <summary>
        /// The folder the published arcade cabinets live in — the same folder the
        /// arcade's Open and Import dialogs browse. Null when it does not resolve.
        /// </summary>
        private static string? ArcadeLayoutsFolder()
        {
            // Both a null result and a folder that has since vanished collapse to null, so callers
            // need only one check.
            string? folder = LayoutsLocation.BundleFolder();
            if (folder == null || !Directory.Exists(folder))
            {
                return null;
            }
            return folder;
        }

        /// <summary>
        /// Reads the published folder's entries into the wheel's sorted list.
        /// </summary>
        private static List<ArcadeCandidate> LoadArcadeCandidates()
        {
            // An empty list, never null, comes back when the folder does not resolve; the wheel
            // then simply has no entries.
            List<ArcadeCandidate> candidates = new List<ArcadeCandidate>();
            string? folder = ArcadeLayoutsFolder();
            if (folder == null)
            {
                return candidates;
            }
            // Each openable file is read on its own; a file that fails or is excluded yields null
            // and is skipped rather than aborting the scan.
            foreach (string file in ImportPlatforms.EnumerateOpenableFiles(folder))
            {
                ArcadeCandidate? candidate = TryReadCandidate(file);
                if (candidate != null)
                {
                    candidates.Add(candidate);
                }
            }
            // Primary order is the display name ignoring case, so "alpha" and "Alpha" compare
            // equal here and fall through to the file-name tie-break below.
            Comparison<ArcadeCandidate> byName = static (ArcadeCandidate a, ArcadeCandidate b) =>
                string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            candidates.Sort(delegate(ArcadeCandidate a, ArcadeCandidate b)
            {
                int byTitle = byName(a, b);
                if (byTitle == 0)
                {
                    // Two machines can share a name; order them by file so the wheel settles.
                    return string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
                }
                return byTitle;
            });
            return candidates;
        }

        /// <summary>
        /// Reads a candidate's metadata: a bundle opens for its manifest so the
        /// name and aspect are the machine's own rather than the file's; loose
        /// files are read through the import handlers the Open dialog uses.
        /// </summary>
        private static ArcadeCandidate? TryReadCandidate(string path)
        {
            try
            {
                // The first extension in OpenableExtensions that matches is stripped once, so for
                // overlapping suffixes the list's order decides which one is removed.
                string fileName = Path.GetFileName(path);
                foreach (string extension in ImportPlatforms.OpenableExtensions)
                {
                    if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        fileName = fileName.Substring(0, fileName.Length - extension.Length);
                        break;
                    }
                }
                // Aspect stays 0 unless the manifest gives a positive width and height, so 0 means
                // "unknown" to whatever consumes the candidate.
                double aspect = 0;
                string? photoSkinId = null;
                LayoutManifest? manifest = null;
                // A bundle is a zip read in place; when it has no layout.json entry the manifest
                // stays null and the candidate is built from the file name alone.
                if (BundleExtensions.IsBundlePath(path))
                {
                    using FileStream stream = File.OpenRead(path);
                    using System.IO.Compression.ZipArchive archive =
                        new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
                    System.IO.Compression.ZipArchiveEntry? entry = archive.GetEntry("layout.json");
                    if (entry != null)
                    {
                        using StreamReader reader = new StreamReader(entry.Open());
                        manifest = LayoutJson.Deserialize(reader.ReadToEnd());
                    }
                }
                else
                {
                    // Loose files go through the same import path as the Open dialog, so anything
                    // that dialog can open can also appear on the wheel.
                    manifest = ImportPlatforms.ReadFile(path).Manifest;
                }
                if (manifest != null)
                {
                    // A manifest that carries any nodes yields no candidate, so such files never
                    // reach the wheel.
                    if (manifest.Nodes.Count > 0)
                    {
                        return null;
                    }
                    // A blank name or the literal "Untitled" keeps the extension-stripped file
                    // name instead, so unnamed machines still read distinctly on the wheel.
                    if (!string.IsNullOrWhiteSpace(manifest.Name)
                        && manifest.Name != "Untitled")
                    {
                        fileName = manifest.Name;
                    }
                    // Requiring both sides positive avoids a division by zero and keeps a negative
                    // or zero aspect out of the candidate.
                    if (manifest.CanvasWidth > 0 && manifest.CanvasHeight > 0)
                    {
                        aspect = manifest.CanvasWidth / manifest.CanvasHeight;
                    }
                    // The hardware photo the machine sits in - the wheel shows it.
                    photoSkinId = ArcadeDx.FindPhotoSkinId(manifest);
                }
                // The family is classified from the name actually chosen above, so a manifest name
                // overrides the file name for grouping too.
                return new ArcadeCandidate(path, fileName, ArcadeFamilies.Classify(fileName), aspect, photoSkinId);
            }
            catch (Exception)
            {
                // Any failure, such as a corrupt zip, unreadable JSON or a locked file, drops just
                // this file from the list.
                return null;
            }
        }

        /// <summary>Source for a wheel slot item — name over file name.</summary>
        private static DataTemplate ArcadeCandidateTemplate() =>
            (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "  <StackPanel Margin=\"0,2,0,2\">" +
                "    <TextBlock Text=\"{Binding DisplayName}\" TextTrimming=\"CharacterEllipsis\" />" +
                "    <TextBlock Text=\"{Binding FileName}\" FontSize=\"12\" Opacity=\"0.6\"" +
                "               TextTrimming=\"CharacterEllipsis\" />" +
                "  </StackPanel>" +
                "</DataTemplate>");

        /// <summary>
        /// The work area of the monitor the window is on — the space a cabinet
        /// has to fit its aspect ratio inside.
        /// </summary>
        private Windows.Graphics.RectInt32 ArcadeWorkArea() =>
            DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

        /// <summary>The window's DPI scale, 1 when the DPI cannot be read.</summary>
        private double ArcadeDisplayScale()
        {
            // GetDpiForWindow returns 0 on failure; 96 DPI is the Windows baseline, so for example
            // 144 DPI gives a scale of 1.5.
            uint dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
            if (dpi == 0)
            {
                return 1;
            }
            return dpi / 96d;
        }

        /// <summary>
        /// Adds the cabinet's sound board ROM to the layout: picks an 8 KB file,
        /// stores it as a bundle entry (under the sound ROM's real filename when
        /// the pick is one, else cabinet-snd.BIN), records it in the profile,
        /// keeps it in the session, and saves into the bundle at once.
        /// </summary>
        private async void OnMenuCabinetAddSoundRom(object sender, RoutedEventArgs e)
        {
            // The ROM is stored in the open document, so without a layout there is nothing to
            // attach it to.
            if (!_layoutOpen)
            {
                await ShowMessageDialogAsync(
                    "No layout open",
                    "Open or create a layout first, then add a sound ROM to it.");
                return;
            }
            // A null path means the picker was cancelled, which ends the command silently.
            string? path = Sellaren.WinUI.Interop.FileDialog.PickSingleFile(
                _hwnd,
                null,
                new[]
                {
                    ("Sound ROM (*.bin;*.rom)", "*.bin;*.rom"),
                    ("All files", "*.*"),
                },
                "Add sound ROM");
            if (path == null)
            {
                return;
            }
            byte[] bytes;
            try
            {
                // Read errors are shown with the exception's message and change nothing in the
                // document.
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                await ShowMessageDialogAsync("Could not read file", ex.Message);
                return;
            }
            // The size must match exactly: a 4096-byte or 16384-byte file is rejected with its
            // actual length in the message.
            if (bytes.Length != 8192)
            {
                await ShowMessageDialogAsync(
                    "Not a valid sound ROM",
                    "The cabinet sound board ROM must be exactly 8192 bytes (8 KB). The file you chose is " +
                    bytes.Length + " bytes.");
                return;
            }
            // Replacing one already in the cabinet goes through a dialog — a second
            // ROM would deselect the first silently.
            RomScan currentSlots = RomScanner.Scan(_document.Roms.Keys.ToList());
            // The scan of the current ROM keys identifies which entry already serves as the sound
            // ROM, if any.
            string? existingSound = currentSlots.SoundFile;
            // Declining the replacement leaves the document untouched; confirmation is only asked
            // when a sound ROM exists.
            if (existingSound != null && !await ConfirmReplaceSoundRomAsync(existingSound))
            {
                return;
            }
            string storedName = StoredSoundRomName(Path.GetFileName(path));
            // A name clash with the program ROM would replace the game instead.
            RomScan names = RomScanner.Scan(_document.Roms.Keys.ToList());
            if (names.GameFile != null && string.Equals(names.GameFile, storedName, StringComparison.OrdinalIgnoreCase))
            {
                storedName = DefaultSoundRomName;
            }
            // The old sound entry is removed only when its name differs; with the same name the
            // assignment below overwrites it in place.
            if (existingSound != null && !string.Equals(existingSound, storedName, StringComparison.OrdinalIgnoreCase))
            {
                _document.Roms.Remove(existingSound);
            }
            _document.Roms[storedName] = bytes;
            // When SetSoundRom returns null the previous profile JSON is kept, so the ROM bytes
            // are still stored even if the profile is not updated.
            _document.ProfileJson = BundleSoundRomWriter.SetSoundRom(_document.ProfileJson, storedName) ?? _document.ProfileJson;
            // A null path means there is no bundle to write to yet; reason, when set, explains why
            // and is appended to the status text.
            string? bundlePath = PrepareBundleWrite(out string? reason);
            bool unsaved = bundlePath == null;
            // The bundle write is attempted only with a path; a false result is reported below as
            // a read-only bundle, and the ROM then lives only in the session.
            bool toBundle = bundlePath != null && BundleSoundRomWriter.Write(bundlePath, storedName, bytes);
            // Without a bundle the ROM exists only in memory, so the user is told to save before
            // it can persist.
            if (unsaved)
            {
                StatusText.Text = reason == null ? "Sound ROM added (session only)." : "Sound ROM added. " + reason;
                await ShowMessageDialogAsync(
                    "Sound ROM added",
                    "Save the layout (Ctrl+S) to keep the sound ROM. It plays the next time the cabinet starts on this layout.");
                return;
            }
            StatusText.Text = (toBundle ? "Sound ROM saved." : "Sound ROM added (session only - bundle is read-only).") +
                              (reason == null ? string.Empty : " " + reason);
            // A reload is offered only after a successful bundle write; unsaved edits are saved
            // first so RelaunchWith reopens the file with them included.
            if (toBundle && await ConfirmReloadForSoundAsync())
            {
                if (_dirty)
                {
                    await SaveAsync();
                }
                RelaunchWith(_currentFilePath);
            }
        }

        /// <summary>
        /// Keeps the ROM's own real filename for a sound board ROM, else uses
        /// the cabinet default.
        /// </summary>
        private static string StoredSoundRomName(string pickedName)
        {
            // For example "Game_SND.bin" is kept (its lowercase form contains "snd") when
            // BundleEntries.IsRomName accepts it, while "music.bin" falls back to
            // DefaultSoundRomName.
            string lower = pickedName.ToLowerInvariant();
            return BundleEntries.IsRomName(pickedName) && (lower.Contains("snd") || lower.Contains("sound"))
                ? pickedName
                : DefaultSoundRomName;
        }

        /// <summary>True when the user agrees to replace the layout's existing sound ROM.</summary>
        private async Task<bool> ConfirmReplaceSoundRomAsync(string existingSound)
        {
            // Close is the default button, so pressing Enter keeps the existing sound ROM.
            ContentDialog dialog = new ContentDialog
            {
                Title = "Replace the sound ROM?",
                Content = "This layout already has a sound ROM (" + existingSound +
                          "). Adding another deselects the one in the cabinet. Replace it?",
                PrimaryButtonText = "Replace",
                CloseButtonText = "Keep the story as it is",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot,
            };
            return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        }

        /// <summary>
        /// True when the layout is already open and the user wants it closed so
        /// the designer relaunches on the same, now-soundful bundle.
        /// </summary>
        private async Task<bool> ConfirmReloadForSoundAsync()
        {
            // Here Reload is the default, unlike the replace prompt, so pressing Enter relaunches.
            ContentDialog dialog = new ContentDialog
            {
                Title = "Reload the layout?",
                Content = "The sound ROM is saved, but the cabinet in this window is already running - the ROM plays the next time the layout opens. Reload now?",
                PrimaryButtonText = "Reload",
                CloseButtonText = "Later",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot
            };
            return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        }

        private async Task ShowMessageDialogAsync(string title, string message)
        {
            ContentDialog dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot
            };
            // The result is discarded because a single OK button carries no choice.
            _ = await ShowDialogAsync(dialog);
        }

        private void OnMenuDevSpoilers(object sender, RoutedEventArgs e)
        {
            // Nothing to look up unless the layout is that machine.
            if (ElectrocoinOrNull == null)
            {
                return;
            }
            // The getter and setter over _spoilersWindow let OpenOrFocus track the window; the
            // factory builds a new SpoilersWindow bound to Electrocoin.
            SellarenWindowChrome.OpenOrFocus<SpoilersWindow>(
                () => _spoilersWindow,
                w => _spoilersWindow = w,
                () => new SpoilersWindow(Electrocoin),
                null);
        }

        /// <summary>
        /// After a bundle opens, offers the typefaces it carries for the families
        /// it uses. A window that has no XamlRoot yet waits for its Loaded event.
        /// </summary>
        private void OfferEmbeddedFonts(string? bundlePath, LayoutBundle bundle)
        {
            // Kiosk mode and arcade child windows never show this prompt.
            if (_kioskMode || _arcadeChild)
            {
                // A fullscreen machine shows nothing, and asks nobody.
                return;
            }
            // ContentDialog needs a XamlRoot, so before the grid is loaded the offer is deferred
            // to its Loaded event.
            if (RootGrid.XamlRoot == null)
            {
                // The key is the bundle path when known, otherwise the manifest Id, so an unsaved
                // bundle is still remembered once.
                RootGrid.Loaded += delegate { _ = OfferEmbeddedFontsAsync(bundlePath ?? bundle.Manifest.Id, bundle); };
                return;
            }
            _ = OfferEmbeddedFontsAsync(bundlePath ?? bundle.Manifest.Id, bundle);
        }

        private async Task OfferEmbeddedFontsAsync(string key, LayoutBundle bundle)
        {
            try
            {
                // HashSet.Add returns false for a key already offered, which stops repeated
                // prompts for the same bundle.
                if (!_fontsOffered.Add(key))
                {
                    return;
                }
                // Font families that ship with Windows are dropped first; if nothing else is used
                // there is nothing to offer.
                string[] used = Sellaren.Core.Layout.LayoutFontFamilies.Used(bundle.Manifest)
                    .Where(family => !StockWindowsFonts.Contains(family))
                    .ToArray();
                if (used.Length == 0)
                {
                    return;
                }
                // Only embedded fonts whose family the layout uses are considered, matched
                // ignoring case.
                EmbeddedFonts.EmbeddedFont[] carried = EmbeddedFonts.List(bundle.OtherEntries)
                    .Where(font => used.Contains(font.Family, StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                // A carried face counts as missing when its whole family is absent or when the
                // family exists but lacks this particular face.
                EmbeddedFonts.EmbeddedFont[] missingFaces = carried
                    .Where(font => !FontInstaller.IsInstalled(font.Family)
                        || !InstalledFontFamilies.HasFace(font.Family, font.FullName))
                    .ToArray();
                // Families that are not installed and have no carried font cannot be offered; they
                // are only mentioned in the status text.
                string[] notCarried = used
                    .Where(family => !FontInstaller.IsInstalled(family)
                        && !carried.Any(font => string.Equals(font.Family, family, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                // With nothing installable the method stops here, noting any uncarried families so
                // the user knows why the lettering looks different.
                if (missingFaces.Length == 0)
                {
                    if (notCarried.Length > 0)
                    {
                        StatusText.Text = "This machine is lettered in " + Sentences.List(notCarried) +
                            ", which " + (notCarried.Length == 1 ? "is" : "are") + " not installed on this PC, so " +
                            "Windows has drawn the lettering in another typeface.";
                    }
                    return;
                }
                // When the family is absent the family name is shown; when only a face is missing
                // its full name is shown. For example, a missing family "Foo" alongside a missing
                // face "Bar Bold" of an installed family "Bar" lists "Bar Bold" and "Foo", sorted
                // and de-duplicated.
                string[] names = missingFaces
                    .Select(font => FontInstaller.IsInstalled(font.Family) ? font.FullName : font.Family)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                bool oneFace = names.Length == 1;
                ContentDialog dialog = new ContentDialog
                {
                    Title = oneFace
                        ? "Install this machine's typeface?"
                        : "Install this machine's typefaces?",
                    Content = Sentences.List(names) + " came with this machine and " +
                        (oneFace ? "is" : "are") + " not on this PC, so Windows is drawing the lettering " +
                        "in something else. Installing " + (oneFace ? "it" : "them") + " takes a moment and does not need an " +
                        "administrator: the font goes in for you alone and can be removed from " +
                        "Windows Settings later.",
                    PrimaryButtonText = oneFace ? "Install the font" : "Install the fonts",
                    CloseButtonText = "Not now",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot
                };
                if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
                {
                    StatusText.Text = Sentences.List(names) + " left uninstalled, so the lettering is drawn in " +
                        "another typeface. Reopen the machine to be asked again.";
                    // Removing the key after a decline lets the prompt return the next time this
                    // bundle opens, as the status text promises.
                    _fontsOffered.Remove(key);
                    return;
                }
                // Only the missing faces are passed for install; names carries the same labels the
                // dialog showed.
                InstallCarriedFonts(bundle, missingFaces, names);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException)
            {
                // Missing lettering never stops a machine opening; the failure
                // is reported.
                StatusText.Text = "Could not offer this machine's typefaces: " + ex.Message;
            }
        }

        private void InstallCarriedFonts(LayoutBundle bundle, IReadOnlyList<EmbeddedFonts.EmbeddedFont> carried, IReadOnlyList<string> names)
        {
            // Fonts are extracted into a fonts folder under the app's data directory before being
            // handed to the installer.
            string work = Path.Combine(SellarenStorage.DataDirectory, "fonts");
            Directory.CreateDirectory(work);
            (int installed, string? reason) = FontInstaller.Install(EmbeddedFonts.Extract(bundle.OtherEntries, carried, work));
            // With zero installed the cabinet is not redrawn, and reason, when present, explains
            // the failure.
            if (installed == 0)
            {
                StatusText.Text = "Could not install " + Sentences.List(names) + (reason == null ? "." : ": " + reason);
                return;
            }
            // The cabinet is drawn again at once so the new lettering shows.
            BuildCabinetFrom(ActiveSkinManifest(), true);
            // A partial install still redraws; a non-null reason then reports the face that did
            // not go in.
            string message = "Installed " + Sentences.List(names) + " and redrawn the machine. " +
                "Restart SELLAREN if the lettering has not changed."
                + (reason == null ? string.Empty : " One did not go in: " + reason);
            StatusText.Text = message;
        }

        /// <summary>Shows a soak run's totals in <paramref name="status"/> and its verdict in <paramref name="result"/>.</summary>
        private static void ShowSoakResult(TextBlock status, TextBlock result, SoakResult r, string? reportPath, bool cancelled)
        {
            // Amounts suffixed TenP are tenths of a pound and go through Pounds, while the stake
            // is in pence and goes through PoundsPence.
            status.Text = $"{r.Spins}/{r.TargetSpins} spins   price {r.PriceLabel}   staked {PoundsPence(r.StakePence)}\n" +
                          $"wagered {Pounds(r.WageredTenP)} (coins in)   won {Pounds(r.WinningsTenP)}\n" +
                          $"RTP {r.RtpPercent:0.0}% (target {r.TargetPercent}%)\n" +
                          $"drift {Pounds(r.DriftTenP)}   (min {Pounds(r.DriftMinTenP)}, max {Pounds(r.DriftMaxTenP)})";
            StringBuilder text = new StringBuilder();
            // A cancelled run always shows goldenrod and no verdict, whatever Outcome holds.
            if (cancelled)
            {
                text.AppendLine("STOPPED by user.");
                result.Foreground = new SolidColorBrush(Colors.Goldenrod);
            }
            else
            {
                // Any outcome other than Pass, Fail or Advisory is labelled SKIP and coloured
                // orange-red like Fail.
                text.AppendLine(r.Outcome switch
                {
                    SoakOutcome.Pass => "PASS",
                    SoakOutcome.Fail => "FAIL",
                    SoakOutcome.Advisory => "ADVISORY",
                    _ => "SKIP",
                });
                result.Foreground = new SolidColorBrush(r.Outcome switch
                {
                    SoakOutcome.Pass => Colors.LimeGreen,
                    SoakOutcome.Advisory => Colors.Goldenrod,
                    _ => Colors.OrangeRed,
                });
            }
            foreach (string failure in r.Failures)
            {
                text.AppendLine($"  FAIL: {failure}");
            }
            foreach (string warning in r.Warnings)
            {
                text.AppendLine($"  note: {warning}");
            }
            if (!string.IsNullOrEmpty(reportPath))
            {
                text.AppendLine($"Report: {reportPath}");
            }
            // TrimEnd removes the newline that the last AppendLine leaves behind.
            result.Text = text.ToString().TrimEnd();
            result.Visibility = Visibility.Visible;
        }

        /// <summary>Shows a multi-seed RTP run's summary, verdict and per-seed lines.</summary>
        private static void ShowAccurateRtpResult(TextBlock status, TextBlock result, AccurateRtpResult r, string? reportPath, bool cancelled)
        {
            // A null mean or spread shows as "n/a"; both use the invariant culture, so the decimal
            // point does not follow the PC's locale.
            string mean = r.MeanRtpPercent.HasValue
                ? r.MeanRtpPercent.Value.ToString("0.00", CultureInfo.InvariantCulture) + "%"
                : "n/a";
            string spread = r.SpreadRtpPercent.HasValue
                ? r.SpreadRtpPercent.Value.ToString("0.00", CultureInfo.InvariantCulture) + " points"
                : "n/a";
            status.Text = $"{r.SeedCount} seeds x {r.TargetSpins} spins   usable {r.UsableCount}/{r.SeedCount}\n" +
                          $"mean RTP {mean} (target {r.TargetPercent}%)   spread {spread}\n" +
                          $"worst drift min {Pounds(r.WorstDriftMinTenP)}, max {Pounds(r.WorstDriftMaxTenP)}";
            StringBuilder text = new StringBuilder();
            if (cancelled)
            {
                text.AppendLine("STOPPED by user.");
                result.Foreground = new SolidColorBrush(Colors.Goldenrod);
            }
            else
            {
                text.AppendLine(FormatAccurateVerdict(r.Verdict));
                // RtpMiss and any verdict not listed fall to orange-red; Inconclusive is
                // goldenrod.
                result.Foreground = new SolidColorBrush(r.Verdict switch
                {
                    AccurateRtpVerdict.OnTarget => Colors.LimeGreen,
                    AccurateRtpVerdict.Inconclusive => Colors.Goldenrod,
                    _ => Colors.OrangeRed,
                });
            }
            // The stall line appears only when at least one seed stopped short of the target spin
            // count.
            if (r.StallCount > 0)
            {
                text.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"{r.StallCount}/{r.SeedCount} seeds stalled before {r.TargetSpins:N0} spins - partial result; this setting has a stability issue"));
            }
            text.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"Mean RTP {mean} vs target {r.TargetPercent}% (+/- {r.RtpTolerancePercent:0.0} points)"));
            text.AppendLine($"Spread {spread}");
            text.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"Worst drift min {Pounds(r.WorstDriftMinTenP)}, max {Pounds(r.WorstDriftMaxTenP)}"));
            text.AppendLine("Per seed:");
            for (int i = 0; i < r.Seeds.Count; i++)
            {
                SoakResult seed = r.Seeds[i];
                string usable = AccurateSeedUsable(seed) ? "usable" : "excluded";
                // A seed is marked stalled when its spins fall below the run's target, even if it
                // is still usable.
                string stalled = seed.Spins < r.TargetSpins ? ", stalled" : string.Empty;
                text.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"  {i + 1}: RTP {seed.RtpPercent:0.00}% ({seed.Spins:N0}/{seed.TargetSpins:N0} spins, {usable}{stalled})"));
            }
            if (!string.IsNullOrEmpty(reportPath))
            {
                text.AppendLine($"Report: {reportPath}");
            }
            result.Text = text.ToString().TrimEnd();
            result.Visibility = Visibility.Visible;
        }

        private static bool AccurateSeedUsable(SoakResult seed)
        {
            // A seed counts as usable with at least 5000 spins, winnings that did not stick, and a
            // positive RTP; for example a seed stopping at 4999 spins is excluded.
            return seed.Spins >= 5000 && !seed.WinningsStuck && seed.RtpPercent > 0;
        }

        private static string FormatAccurateVerdict(AccurateRtpVerdict verdict)
        {
            return verdict switch
            {
                AccurateRtpVerdict.OnTarget => "ON TARGET",
                AccurateRtpVerdict.RtpMiss => "RTP MISS",
                _ => "INCONCLUSIVE",
            };
        }

        private static string Pounds(long tenP)
        {
            // For example 123 tenths of a pound formats as "£12.30".
            return string.Create(CultureInfo.InvariantCulture, $"£{tenP / 10d:0.00}");
        }

        private static string PoundsPence(long pence)
        {
            // For example 250 pence formats as "£2.50".
            return string.Create(CultureInfo.InvariantCulture, $"£{pence / 100d:0.00}");
        }

        private static string Eta(double seconds)
        {
            // Zero or negative estimates show as the "--:--" placeholder rather than a time.
            if (seconds <= 0)
            {
                return "--:--";
            }
            // Seconds are rounded before splitting: 125.4 becomes 125 and formats as "2:05", and
            // minutes are not wrapped into hours.
            int total = (int)Math.Round(seconds);
            return string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{total % 60:00}");
        }
    }
}
