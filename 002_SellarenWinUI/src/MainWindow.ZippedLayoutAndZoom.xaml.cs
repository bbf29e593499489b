/*
 * Lets the user pick which of several already-placed layouts to open, shows a start-up note taken
 * from the command line, and forwards every zoom control event to the designer. The chooser lists
 * each layout by file name and hands back the picked entry, or null. Zoom state and behaviour live
 * in _designer; these members only delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : ILayoutDesignerHost
{
    /// <summary>
    /// Expects placed to be non-empty, since the first entry is read for the folder name and
    /// preselected.
    /// </summary>
    private async Task<UnpackedLayout?> ChooseZippedLayoutAsync(string zipName, IReadOnlyList<UnpackedLayout> placed)
    {
        var list = new Microsoft.UI.Xaml.Controls.ListView
        {
            SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Single,
            MaxHeight = 360,
            MinWidth = 380,
        };
        foreach (var layout in placed)
        {
            // Tag carries the layout itself, so the selected row maps straight back to its entry
            // without index lookup.
            list.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem
            {
                Content = Path.GetFileNameWithoutExtension(layout.Path),
                Tag = layout,
            });
        }
        // Preselecting the first row means pressing Open at once picks it rather than returning
        // null.
        list.SelectedIndex = 0;

        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, MinWidth = 440 };
        // The folder shown comes from the first layout's path only.
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"{zipName} holds {placed.Count} layouts. All of them are now in the layouts folder ({Path.GetDirectoryName(placed[0].Path)}). Which one should open?",
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(list);

        Microsoft.UI.Xaml.Controls.ContentDialog dialog = new();
        dialog.Title = "Open a layout";
        dialog.Content = content;
        dialog.PrimaryButtonText = "Open";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary;
        // A WinUI 3 ContentDialog needs a XamlRoot before it is shown, or showing it fails.
        dialog.XamlRoot = RootGrid!.XamlRoot;

        var result = await ShowDialogAsync(dialog);
        // Null on Cancel, on closing the dialog, or when no row is selected.
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary
            && list.SelectedItem is Microsoft.UI.Xaml.Controls.ListViewItem item
            && item.Tag is UnpackedLayout chosen
            ? chosen
            : null;
    }

    private void ShowLaunchOpenNote()
    {
        // Skip(1) drops the executable path that GetCommandLineArgs puts first; a null note leaves
        // the status text as it is.
        var note = RelaunchArguments.OpenNote(Environment.GetCommandLineArgs().Skip(1));
        if (note != null)
        {
            OpenLog.Write($"start: open note \"{note}\"");
            StatusText!.Text = note;
        }
    }

    private void InitialiseZoomChrome() => _designer.InitialiseZoomChrome();

    private void SubscribeViewZoom(CabinetView view) => _designer.SubscribeViewZoom(view);

    private void SyncZoomControl() => _designer.SyncZoomControl();

    private void OnZoomSliderChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        => _designer.OnZoomSliderChanged(sender, e);

    private void OnZoomNumberChanged(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
        => _designer.OnZoomNumberChanged(sender, args);

    private void OnZoomInClick(object sender, RoutedEventArgs e) => _designer.OnZoomInClick(sender, e);

    private void OnZoomOutClick(object sender, RoutedEventArgs e) => _designer.OnZoomOutClick(sender, e);

    private void OnZoomResetClick(object sender, RoutedEventArgs e) => _designer.OnZoomResetClick(sender, e);

    private void OnMenuZoomLevel(object sender, RoutedEventArgs e) => _designer.OnMenuZoomLevel(sender, e);

    private void OnMenuZoomReset(object sender, RoutedEventArgs e) => _designer.OnMenuZoomReset(sender, e);
}
