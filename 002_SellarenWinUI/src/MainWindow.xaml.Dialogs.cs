/*
 * Builds the window's modal dialogs, each returning or acting only when the primary button is
 * chosen. The largest finds a reel's windows and the first band picture held in the layout assets.
 * It then looks for a catalogue strip card for that reel and offers cutting options. On Cut it
 * hands a ReelBandCutRequest to either the catalogue cut or the window cut, and reports known
 * failures in the status text. The smaller dialogs confirm a sound ROM replacement, offer a reload
 * for new sound, and confirm a board change by listing its warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Asks how a reel's band picture is to be cut into symbol pictures, then cuts
    /// it into the catalogue's strip or onto the reel's windows.</summary>
    private async Task PrepareReelSymbolsAsync(
        (int Board, int Object) key,
        string title)
    {
        // This reel's windows in the layout document.
        List<ReelElement> windows = _editorElements
            .Select(vm => vm.Source)
            .OfType<ReelElement>()
            .Where(window => window.BoardIndex == key.Board && window.ReelIndex == key.Object)
            .ToList();
        // Going on needs three things: the reel-symbol window must have FrameworkElement content
        // to lend its XamlRoot, a window must have a non-empty BandImage, and that image's bytes
        // must be in the assets. Failing any of them gives the no-band-picture message.
        UIElement? content = _reelSymbolWindow?.Content;
        if (content is FrameworkElement root
            && windows.FirstOrDefault(window => !string.IsNullOrEmpty(window.BandImage))
            is { } reel
            && _document.Assets.TryGetValue(reel.BandImage, out byte[]? bytes))
        {
            // The catalogue's rolling strip for this reel's board, when the board set knows one.
            IReelSymbolCatalogue? catalogue = Layout.Bundles.BoardSets
                .ReelSymbols(_workingManifest.Board);
            ReelSymbolState state = CurrentReelSymbolState();
            (ReelSymbolGroup Group, ReelStripCard Card)? group = null;
            // Takes the first group that lists no boards or lists this board and holds a strip
            // card whose Reel equals the reel index. A null catalogue yields an empty array, so
            // group stays null.
            foreach (ReelSymbolGroup candidate in catalogue?.Groups(state)
                ?? Array.Empty<ReelSymbolGroup>())
            {
                if (candidate.Boards != null
                    && !candidate.Boards.Contains(key.Board))
                {
                    continue;
                }

                // catalogue is non-null here, since a null catalogue means the loop never runs.
                if (catalogue!.Strips(state, candidate).FirstOrDefault(
                    strip => strip.Reel == key.Object) is { } card)
                {
                    group = (candidate, card);
                    break;
                }
            }

            // With no catalogue group and only a placeholder band, nothing can be fitted, so the
            // method returns before showing any dialog.
            if (group == null && _host.ReelBandsFor(key.Object).IsPlaceholder)
            {
                StatusText.Text = $"{title}: this machine's reel band is not known, so "
                    + "there are no symbols to fit pictures to. The band picture draws "
                    + "the reel whole.";
                return;
            }

            // With a card, perReel is its slot count and fullCircle its MachineStops; without one,
            // both are the host band's SymbolsPerReel. For example, 22 slots on 44 machine stops
            // gives 22 in the fit label and 44 in the stops box.
            int perReel = group == null
                ? _host.ReelBandsFor(key.Object).SymbolsPerReel
                : group.Value.Card.Slots.Count;
            int fullCircle = group == null ? perReel : group.Value.Card.MachineStops;
            // With zero stops the fit option is shown disabled and unchecked, and every-stop
            // starts checked instead.
            bool setStrip = perReel > 0;
            Brush muted = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            var fit = new RadioButton
            {
                Content = setStrip
                    ? $"Fit pictures to the symbols in this strip ({perReel} stops)"
                    : "Fit pictures to the symbols in this strip"
                      + " (this reel has no strip yet)",
                IsChecked = setStrip,
            };
                fit.IsEnabled = setStrip;
            // The shared GroupName keeps fit and every-stop mutually exclusive even though the
            // replace checkbox sits between them.
            fit.GroupName = "cut-band";
            var replace = new CheckBox
            {
                Content = "Replace pictures already fitted",
                Margin = new Thickness(28, 0, 0, 0),
            };
            var circle = new RadioButton
            {
                Content = "Make every stop a symbol of its own",
                IsChecked = !setStrip,
            };
                // Every-stop and its stop count are enabled only when a catalogue group was found,
                // because only then is there a strip to enter stops into.
                circle.IsEnabled = group != null;
            circle.GroupName = "cut-band";
            var stops = new NumberBox
            {
                Header = "Stops on the picture",
                Minimum = 1,
                Maximum = 400,
                Value = fullCircle,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(28, 0, 0, 0),
            };
                stops.IsEnabled = group != null;

            // BandStart only changes the wording here; the request below carries it for the cut
            // itself.
            int start = reel.BandStart;
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = start == 0
                    ? "The band picture is cut into one picture per stop, each "
                      + "symbol taking the stop the band draws where it sits."
                    : $"The band picture is cut into one picture per stop. Band "
                      + $"start is {start}, so each symbol takes the stop the band "
                      + $"draws where it sits, as the band start turns it.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = muted,
            });
            panel.Children.Add(fit);
            panel.Children.Add(replace);
            panel.Children.Add(circle);
            panel.Children.Add(stops);
            panel.Children.Add(new TextBlock
            {
                Text = group == null
                    ? "This machine's band comes from its program, so its stops "
                      + "cannot be made symbols of their own; the pictures go on "
                      + "this reel's windows only."
                    : "Making every stop its own symbol enters a strip of \"Stop 1\" to "
                      + "\"Stop n\"; merge the repeats in the reel's strip editor "
                      + "afterwards by picking, say, Stop 1 in slot 9.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = muted,
            });

            // Cut is the default button, and the dialog is attached to the reel-symbol window's
            // XamlRoot rather than RootGrid's.
            var dialog = new ContentDialog
            {
                Title = "Cut band into symbols",
                Content = panel,
                PrimaryButtonText = "Cut",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root.XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // An emptied NumberBox reports NaN, so the stop count falls back to fullCircle;
            // otherwise it is rounded, so 23.6 becomes 24. The asset name stem is the band image's
            // file name without extension, and ImageBytesToBitmapFile stores each cut picture.
            ReelBandCutRequest request = new(
                bytes,
                reel.Orientation == ReelOrientation.Horizontal,
                reel.BandStart,
                fit.IsChecked == true
                    ? ReelBandCutMode.FitToSymbols
                    : ReelBandCutMode.EveryStop,
                replace.IsChecked == true,
                double.IsNaN(stops.Value)
                    ? fullCircle
                    : (int)Math.Round(stops.Value),
                Path.GetFileNameWithoutExtension(reel.BandImage),
                ImageBytesToBitmapFile);
            try
            {
                // The group found earlier decides the target: the catalogue's strip when there is
                // one, otherwise this reel's windows.
                if (group != null)
                {
                    CutWithCatalogue(catalogue!, group.Value.Group, key, request, title);
                }
                else
                {
                    CutOnWindows(key, request, title);
                }
            }
            catch (Exception error)
                when (error is InvalidOperationException
                    or IOException
                    or UnauthorizedAccessException)
            {
                // Only invalid-operation, IO and access errors are reported here; any other
                // exception propagates to the caller.
                StatusText.Text = $"{title}'s band picture could not be cut: "
                    + error.Message;
            }
        }
        else
        {
            StatusText.Text = $"{title} has no band picture to cut.";
        }
    }

    /// <summary>Asks whether to reload the layout now so the cabinet plays the new sound ROM.</summary>
    private async Task<bool> OfferReloadForSoundAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Sound ROM added",
            Content = "The cabinet must reload this layout to play the new sound. "
                     + "Reload now?",
            PrimaryButtonText = "Reload now",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Asks before a new sound ROM replaces the one the layout plays.</summary>
    private async Task<bool> ConfirmReplaceSoundAsync(string existingSound)
    {
        // The current sound's name appears in the text, and Cancel is the default so that Enter
        // does not replace it.
        var dialog = new ContentDialog
        {
            Title = "Replace sound ROM?",
            Content = "This layout already has a sound ROM (" + existingSound + "). "
                     + "Replace it with the file you chose?",
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Lists each warning as a dash-prefixed wrapped line inside a scroll viewer capped at
    /// MaxHeight 420. Returns true only for the change-board button; Cancel is the default.
    /// </summary>
    private async Task<bool> ConfirmUpdateChanges(
        IReadOnlyList<string> warnings,
        string newName)
    {
        var content = new StackPanel { Spacing = 8 };
        foreach (string warning in warnings)
        {
            content.Children.Add(new TextBlock
            {
                Text = "- " + warning,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var dialog = new ContentDialog
        {
            Title = "Move this layout to " + newName + "?",
            Content = new ScrollViewer { Content = content, MaxHeight = 420 },
            PrimaryButtonText = "Change board, save and reload",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Stores a cut-out picture in the layout's assets under its stem; the asset path it got.</summary>
    private string ImageBytesToBitmapFile(byte[] bytes, string name) =>
        _document.AddAsset(bytes, Path.HasExtension(name) ? name : name + ".png");
}
