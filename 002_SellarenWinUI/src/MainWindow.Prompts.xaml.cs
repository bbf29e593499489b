/*
 * Shows modal ContentDialogs for the main window: saving layout changes on exit, choosing a linked
 * cabinet's station count, renaming a printed reel symbol, and a progress dialog while a ROM is
 * profiled. Each dialog is built in code, tied to a XamlRoot, awaited, and its result turned into
 * an action or a return value. The profiling dialog has no buttons and refuses to close until the
 * background work ends. Its progress text is set back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;
using Sellaren.Core.Profiler;
using Sellaren.Layout;
using Sellaren.Layout.Linked;
using Sellaren.Layout.ReelSymbols;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    private async Task PromptSaveOnExitAsync()
    {
        // A second call while the prompt is up returns at once. Without a XamlRoot no dialog can
        // be shown, so the layout is neither saved nor reverted.
        if (_saveOnExitPromptOpen || RootGrid.XamlRoot is null) return;
        _saveOnExitPromptOpen = true;
        try
        {
            ContentDialog dialog = new()
            {
                Title = "Save layout changes?",
                Content = "You have unsaved changes to the cabinet layout (element positions, lamps, displays, colours, shortcuts). Save them to the layout file now?\n\nThis is the layout design, not the game's credit, reels or RAM.",
                PrimaryButtonText = "Save", CloseButtonText = "Don't save",
                DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot
            };
            // Any result other than Save, including dismissal with Escape, reverts the layout to
            // its baseline.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await SaveAsync();
            else RevertToBaseline();
        }
        finally
        {
            // This runs even if SaveAsync throws, so a failed save does not leave the guard set
            // and block later prompts.
            _saveOnExitPromptOpen = false;
            FocusKeySink();
        }
    }

    private async Task<int?> PromptLinkedStationsAsync(ILinkedLayouts linked, LinkedSeating seating)
    {
        // The starting value is clamped so an out-of-range suggestion still opens valid. For
        // example, a suggestion of 10 with a range of 2 to 8 starts at 8.
        NumberBox stations = new()
        {
            Minimum = linked.MinStations, Maximum = linked.MaxStations,
            Value = Math.Clamp(seating.Stations, linked.MinStations, linked.MaxStations),
            SmallChange = 1, LargeChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Header = "Number of player stations",
            Width = 220
        };
        StackPanel panel = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = $"How many player stations should the cabinet have? " +
                                        $"({linked.MinStations} to {linked.MaxStations})",
                                 TextWrapping = TextWrapping.Wrap },
                stations,
                new TextBlock { Text = $"The suggested count comes from {seating.Authority}.",
                                 TextWrapping = TextWrapping.Wrap, Opacity = 0.7 }
            }
        };
        ContentDialog dialog = new()
        {
            Title = "New linked cabinet", Content = panel,
            PrimaryButtonText = "Create", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot
        };
        // Returning null lets the caller tell a cancel apart from a chosen count.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // NumberBox reports NaN when the box is cleared, so the suggested count is used instead.
        // The cast then truncates (3.7 becomes 3), and the clamp also bounds that fallback.
        double chosen = double.IsNaN(stations.Value) ? seating.Stations : stations.Value;
        return Math.Clamp((int)chosen, linked.MinStations, linked.MaxStations);
    }

    private async Task RenameReelSymbolAsync(IReelSymbolCatalogue catalogue, ReelSymbolGroup group, ReelSymbolRow symbol)
    {
        // The dialog is anchored to the reel symbol window, not the main window. If that window is
        // not open, nothing happens.
        if (_reelSymbolWindow?.Content is not FrameworkElement host) return;
        // The whole current name is selected so typing replaces it.
        TextBox name = new()
        {
            Text = symbol.Name,
            SelectionStart = 0,
            SelectionLength = symbol.Name.Length
        };
        StackPanel panel = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = $"What does {group.Title} actually print here? The name is kept in this layout's copy of the machine's record, so it is the name this layout uses. Which stops carry the symbol is the ROM's, and does not change.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
                },
                name
            }
        };
        ContentDialog dialog = new()
        {
            Title = "Rename a printed symbol", Content = panel,
            PrimaryButtonText = "Rename", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = host.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string wanted = name.Text.Trim();
        // A blank name or an unchanged one ends without a commit. The comparison is ordinal, so
        // changing only the case (Bell to bell) counts as a rename.
        if (wanted.Length == 0 || string.Equals(wanted, symbol.Name, StringComparison.Ordinal)) return;
        CommitReelSymbols(state => catalogue.Rename(state, group, symbol, wanted),
            $"'{symbol.Name}' is now called '{wanted}' on {group.Title}. Save the layout to keep it.");
    }

    private async Task<ProfilerResult?> ProfileRomAsync(string fileName, byte[] romBytes,
        IReadOnlyList<ProfilerReference> references, bool runSoak)
    {
        TextBlock progressText = new() { Text = "Starting profiler...", TextWrapping = TextWrapping.Wrap };
        ContentDialog dialog = new()
        {
            Title = "Profiling ROM", Content = progressText, XamlRoot = RootGrid.XamlRoot
        };
        bool allowClose = false;
        // Cancels every close, including Escape, until allowClose is set.
        dialog.Closing += (_, args) =>
        {
            if (!allowClose) args.Cancel = true;
        };
        // The show operation is kept rather than awaited, so profiling runs while the dialog is
        // up.
        IAsyncOperation<ContentDialogResult> shown = dialog.ShowAsync();
        try
        {
            ProfilerOptions options = new(true, runSoak, 200);
            // Task.Run moves profiling off the UI thread so the dialog stays responsive.
            ProfilerResult result = await Task.Run(() =>
                RunRomProfiler(fileName, romBytes, references, options, progressText));
            // allowClose must be set before Hide, or the Closing handler would cancel the Hide.
            // Awaiting shown makes sure the dialog has fully closed before another one opens.
            allowClose = true;
            dialog.Hide();
            await shown;
            return result;
        }
        catch (Exception ex)
        {
            allowClose = true;
            dialog.Hide();
            await shown;
            // The error dialog opens only after the progress dialog has closed. The caller
            // receives null.
            await ShowErrorDialogAsync("ROM profiling failed", ex.Message);
            return null;
        }
    }

    /// <summary>Profiles the ROM on the calling thread, showing each step it reports in <paramref name="progressText"/>.</summary>
    private ProfilerResult RunRomProfiler(string fileName, byte[] romBytes, IReadOnlyList<ProfilerReference> references,
        ProfilerOptions options, TextBlock progressText)
    {
        // The Progress is created on a pool thread, so its callbacks are not on the UI thread.
        // Each step is therefore queued to the window's dispatcher before the TextBlock is
        // updated.
        var progress = new Progress<string>(step => DispatcherQueue.TryEnqueue(() => progressText.Text = step));
        return ProfilerEngine.Profile(fileName, romBytes, references, options, progress);
    }
}
