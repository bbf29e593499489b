/*
 * Handles several main-window actions: restoring the shipped layouts, showing the About text,
 * restoring a set's RAM, discarding layout edits, opening a library entry and applying an offered
 * update. Most handlers check a precondition first and report a failure through StatusText. Each
 * then shows a ContentDialog and acts only when the user picks the primary button. Most return
 * keyboard focus through FocusKeySink once they finish. The update path reads _offeredUpdate and
 * uses _updateApplyInProgress as a lock shared with the rest of the window, and the About text
 * depends on AddHeading and AddParagraph appending to one TextBlock in call order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Video;
using Sellaren.Layout;
using Sellaren.Layout.Library;
using Sellaren.WinUI.Updates;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinUIPath = Microsoft.UI.Xaml.Shapes.Path;
using WinUIStretch = Microsoft.UI.Xaml.Media.Stretch;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    /// <summary>
    /// Copies the layouts bundled with this build into the user's layouts folder, but only after
    /// confirmation.
    /// </summary>
    private async void OnMenuDevRestoreShippedLayouts(object sender, RoutedEventArgs e)
    {
        var target = LayoutsLocation.Resolve();
        var shipped = ShippedLayoutRestore.ListShipped(ShippedLayoutRestore.ShippedFolder);
        // Both conditions are checked before asking anything; when both fail, the ternary tests
        // target first, so the missing-folder message wins.
        if (target is null || shipped.Count == 0)
        {
            StatusText.Text = target is null
                ? "Layouts were not restored: no layouts folder is set (File > Settings > Layouts folder)."
                : "Layouts were not restored: this build has no shipped layouts to copy.";
            FocusKeySink();
            return;
        }

        // Close is the default button, so pressing Enter cancels the overwrite. The pluralising
        // test shows "1 layout" for a count of 1 and "3 layouts" for 3.
        var dialog = new ContentDialog
        {
            Title = "Restore the shipped layouts?",
            Content = $"SELLAREN will copy the {shipped.Count} layout{(shipped.Count == 1 ? "" : "s")} shipped with this build into:\n\n{target}\n\nFiles with the same name are overwritten, so your changes to a shipped layout are lost. Layouts you saved under other names are left alone. Batteries and save states are not touched.",
            PrimaryButtonText = "Restore Layouts",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Task.Run keeps the file copying off the UI thread, and the await resumes on the UI
            // context, so StatusText can be set directly afterwards.
            var result = await Task.Run(() => ShippedLayoutRestore.Restore(shipped, target));
            // A partial restore reports Copied against Shipped, for example "2 of 5 copied",
            // followed by the Error text from the result.
            StatusText.Text = result.Complete
                ? $"Restored {result.Copied} shipped layout{(result.Copied == 1 ? "" : "s")}; other layouts, batteries and save states were not touched."
                : $"Layouts were only partly restored: {result.Copied} of {result.Shipped} copied. {result.Error}";
        }
        // This runs whether the user restored or cancelled.
        FocusKeySink();
    }

    /// <summary>
    /// Builds the About body as a single wrapping TextBlock of inlines; the version line comes
    /// first, in semibold, with no breaks before it.
    /// </summary>
    private async void OnMenuHelpAbout(object sender, RoutedEventArgs e)
    {
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Inlines.Add(new Run { Text = AppVersionInfo.DisplayLine, FontWeight = FontWeights.SemiBold });
        // Body is passed by ref, but the helpers only append inlines and never reassign it.
        AddHeading("Compatibility and independence", ref body);
        AddParagraph("SELLAREN is an independent emulator, compatible with several amusement fruit-machine boards. It is not affiliated with, authorised by or endorsed by the original manufacturers of that hardware or of any game.", ref body);
        AddParagraph("Any game or product names that appear are the trade marks of their respective owners, used only to identify the ROM images you provide.", ref body);
        AddHeading("Freeware", ref body);
        AddParagraph("SELLAREN is freeware, supplied free of charge for private, non-commercial use. Nobody is authorised to charge for it. You may share the installer as supplied, complete and unmodified, but you must not sell SELLAREN or include it in anything that is sold. If you paid for this copy, seek a refund; whoever charged you had no right to sell it.", ref body);
        AddHeading("Where SELLAREN comes from", ref body);
        AddParagraph("SELLAREN joins two earlier emulators by the same author: EFME, which ran the Z80 board and gave SELLAREN its cabinet, layout editor and layout format, and PFME, which ran the ColdFire board and gave SELLAREN that board and its editor features. Both have become SELLAREN. Their layouts still open here and save as .sellaren files in SELLAREN's layouts folder.", ref body);
        AddHeading("MFME and Alex Morgan (Maestro)", ref body);
        AddParagraph("SELLAREN owes a real debt to MFME (Multiple Fruit Machine Emulator), written by Alex Morgan, known as Maestro. Having a known-good emulator to watch and measure against shaped the whole construction of SELLAREN. I leaned on it constantly: capturing I/O and execution traces, seeing how the hardware answers the ROM, and checking timing, lamps, coins, reels and sound against a machine I knew was behaving correctly.", ref body);
        AddParagraph("Parts of SELLAREN are ported from MFME. Its program, and the source code of MFME 2.1, were the specification for several boards, chips, reel controllers and coin device ciphers, and some of SELLAREN's decode tables come straight from it. The cabinet's mechanical sound effects are MFME's own samples. Years of reverse engineering by Alex Morgan are the reason these machines can be understood at all. Thank you.", ref body);
        AddHeading("MAME", ref body);
        AddParagraph("Several of SELLAREN's chip and processor emulations are ported from, or follow, MAME source files by the MAME contributors: the YMZ280B, uPD7759 and OKI sound chips, the HD6301 processor and its timers, the Z80 CTC and PIO, the TMS9900 family, the 8051 and the 8279 among them. MAME's fruit-machine drivers, many by Jordan Blake and Robin Hale, were the reference for board memory maps and I/O, and for one board, Push-Over, the main source. Those files are under the BSD 3-Clause License.", ref body);
        AddHeading("SelriDor and Lee Carter", ref body);
        AddParagraph("Lee Carter's SelriDor taught SELLAREN the boards nobody else had emulated. Neither MFME nor MAME has the Ace 100 board or one other, and SELLAREN runs both from SelriDor's reading of their programs, manual and cabinets. It was also a main source for several more, MPU1, MPU2 and M1 Video among them. SELLAREN read SelriDor to understand the hardware and contains none of its code.", ref body);
        AddHeading("How SELLAREN was built", ref body);
        AddParagraph("The rest of SELLAREN was written for it in C#, working from datasheets, the game ROMs and their disassemblies, which have been the ground truth throughout, with the three emulators above to check against.", ref body);
        AddParagraph("THIRD-PARTY-NOTICES.txt, installed beside SELLAREN, lists every file SELLAREN takes from MAME with its copyright holders and licence, sets out what came from each emulator, and carries the licences of the libraries below.", ref body);
        AddHeading("Libraries", ref body);
        AddParagraph("The WinUI front-end uses the Windows App SDK, the .NET Community Toolkit (MVVM), Microsoft.Data.Sqlite and SixLabors ImageSharp.", ref body);

        // MaxHeight 460 caps the dialog height, and disabling horizontal scrolling makes the text
        // wrap to the dialog width.
        var scroll = new ScrollViewer
        {
            Content = body,
            MaxHeight = 460,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var dialog = new ContentDialog
        {
            Title = "About SELLAREN",
            Content = scroll,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>Starts a section of the About text: a blank line, then its heading in bold.</summary>
    private static void AddHeading(string text, ref TextBlock body)
    {
        // Headings and paragraphs emit the same pair of breaks, so they differ only in weight, and
        // the blank line under a heading matches the one between paragraphs.
        body.Inlines.Add(new LineBreak());
        body.Inlines.Add(new LineBreak());
        body.Inlines.Add(new Run { Text = text, FontWeight = FontWeights.SemiBold });
    }

    /// <summary>Adds a paragraph under the last heading, a blank line above it.</summary>
    private static void AddParagraph(string text, ref TextBlock body)
    {
        body.Inlines.Add(new LineBreak());
        body.Inlines.Add(new LineBreak());
        body.Inlines.Add(new Run { Text = text });
    }

    /// <summary>
    /// Replaces the machine's memory with the RAM supplied in its set, but only when the set has
    /// some.
    /// </summary>
    private async void OnMenuMachineRestoreSetRam(object sender, RoutedEventArgs e)
    {
        if (!ActiveHost.HasSetRam)
        {
            StatusText.Text = "This machine's set has no RAM of its own.";
            FocusKeySink();
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Restore the set's RAM?",
            Content = "This replaces the selected machine's memory with the RAM its set came with. The credit, the ROM audit meters and the cash position go back to what that RAM holds, the live play statistics are reset to zero, and the machine restarts. This cannot be undone.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Turbo and simulated low cash are switched off before the restore. Diagnostics
            // tracking and the drift watermark stored for the battery path are cleared after it.
            DropTurbo();
            SetSimulateLowCash(false);
            ActiveHost.RestoreSetRam();
            // The null-conditional skips the reset when no diagnostics panel exists.
            _diagnosticsPanel?.ResetTracking();
            DriftWatermarkStore.Delete(ActiveHost.BatteryPath);
            StatusText.Text = "The set's own RAM is restored; the machine is restarting.";
        }
        FocusKeySink();
    }

    private async void RevertChanges_Click(object sender, RoutedEventArgs e)
    {
        // With nothing dirty it returns at once, without showing a dialog.
        if (!_dirty)
        {
            StatusText.Text = "No unsaved changes to revert.";
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Discard changes?",
            Content = "This abandons all unsaved edits and restores the layout as it was loaded.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Keep editing",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        // Only Discard calls RevertToBaseline; Keep editing or dismissing the dialog leaves the
        // edits in place.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            RevertToBaseline();
    }

    /// <summary>
    /// Checks run in this order: whether a board can run the layout, whether to discard unsaved
    /// edits, and whether to download cloud files. This way the user is never asked to discard work
    /// for a layout that cannot open.
    /// </summary>
    private async Task OpenLibraryLayoutAsync(LibraryEntry layout, LibraryCard card)
    {
        if (!LibraryPlayability.Opens(layout))
        {
            // If TechLabel gives null, the label comes from the card's TechText instead.
            StatusText.Text = $"No board for {LibraryPlayability.TechLabel(layout) ?? TechText(card)} in SELLAREN yet.";
            return;
        }
        // Short-circuiting means ConfirmDiscardAsync is only awaited when there are unsaved edits;
        // a false answer abandons the open.
        if (_dirty && !await ConfirmDiscardAsync())
            return;

        // Files held only on OneDrive need a separate confirmation that shows their size from
        // CloudBytes.
        if (layout.InCloud)
        {
            var dialog = new ContentDialog
            {
                Title = "Download this machine?",
                Content = $"This machine's files are on OneDrive only ({SizeText(layout.CloudBytes)}). Download and open?",
                PrimaryButtonText = "Download and open",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        // The gallery is hidden only after every confirmation has passed, so a cancel leaves it
        // showing.
        HideGallery();
        await ValidateAndOpenBundleAsync(layout.Path);
    }

    /// <summary>
    /// Copying the field into a local keeps this run on one update even if _offeredUpdate changes
    /// during the awaits. The in-progress flag makes a second call return at once while a download
    /// is running.
    /// </summary>
    private async Task ApplyOfferedUpdateAsync(bool layoutCompatibilityUpdated = false)
    {
        var offeredUpdate = _offeredUpdate;
        if (offeredUpdate is null || _updateApplyInProgress)
            return;

        string? error;
        // Empty or whitespace-only notes are replaced with a fixed sentence, so the dialog never
        // appears blank.
        var notes = string.IsNullOrWhiteSpace(offeredUpdate.Notes)
            ? "No release notes were provided for this version."
            : offeredUpdate.Notes;
        // The compatibility note is appended after a blank line when the caller passes true.
        if (layoutCompatibilityUpdated)
            notes += "\n\nLayout compatibility file updated.";
        // Unlike the other dialogs, the primary button is the default, so Enter starts the update.
        var dialog = new ContentDialog
        {
            Title = $"Update to SELLAREN {offeredUpdate.Version}",
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }
            },
            PrimaryButtonText = "Update and restart",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // While downloading, the flag is set, the Update button is disabled and the bar cannot be
        // closed, so the update cannot be started twice or hidden.
        _updateApplyInProgress = true;
        UpdateNowButton.IsEnabled = false;
        UpdateBar.IsClosable = false;
        UpdateBar.IsOpen = true;
        UpdateBar.Message = "Downloading update...";
        // A Progress created on the UI thread posts its callbacks back to it. P0 formats the
        // fraction as a whole percentage, for example 0.5 shows as 50% in en-US.
        var progress = new Progress<double>(fraction =>
            UpdateBar.Message = $"Downloading update... {fraction:P0}");
        // A null return means the installer was launched. CancellationToken.None means nothing
        // here can cancel the download.
        error = await UpdateChecker.DownloadAndLaunchAsync(offeredUpdate, progress, CancellationToken.None);
        if (error is null)
        {
            UpdateBar.Message = "Installing... SELLAREN will restart when the update finishes.";
            // After a successful launch the window closes, and the in-progress flag stays set.
            Close();
            return;
        }

        // On failure the lock state is undone and the error shows in the bar. Severity is left at
        // Error, since nothing here sets it back.
        _updateApplyInProgress = false;
        UpdateBar.Severity = InfoBarSeverity.Error;
        UpdateBar.Message = error;
        UpdateBar.IsClosable = true;
        UpdateNowButton.IsEnabled = true;
    }
}
