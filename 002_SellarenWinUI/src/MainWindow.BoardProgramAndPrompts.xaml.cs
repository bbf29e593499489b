/*
 * Handles the main window's modal prompts: putting a changed board program into the working
 * layout, asking for a validated name, and checking for updates by hand. A board program edit
 * replaces the layout manifest and rebinds the profile. It records both states in an undo action
 * and, if the layout has a file, offers to save it and relaunch. The name prompt runs a caller's
 * commit callback and keeps the dialog open while that callback reports a problem. The update
 * check records the check time, fetches the release manifest, may refresh the layout compatibility
 * file, and then reports the result or offers the update.
 */
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using Sellaren.WinUI.Updates;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using Microsoft.Win32;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Sellaren.Core;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        /// <summary>
        /// Waits until no other dialog is open on the same XamlRoot before showing, since WinUI
        /// allows one ContentDialog at a time per root; the dialog's XamlRoot must be set before
        /// this is called.
        /// </summary>
        private static async Task<ContentDialogResult> ShowDialogSerializedAsync(ContentDialog dialog)
        {
            await WhenNoDialogOpenAsync(dialog.XamlRoot);
            return await dialog.ShowAsync();
        }

        /// <summary>
        /// Puts a changed board program into the working layout as an undoable
        /// step, then offers to save and reload so the machine runs it.
        /// </summary>
        private async Task ApplyBoardProgramEditAsync(BoardProgramEdit edit)
        {
            // Both the manifest and the profile are captured before any change, so the undo action
            // can restore the pair together.
            var manifestBefore = _workingManifest;
            var profileBefore = _document.ProfileJson;
            (LayoutManifest Manifest, string Name, byte[] Content) replaced;
            string profileAfter;
            try
            {
                // Both steps run inside the try, and the fields are assigned only after both
                // succeed, so a failure in either leaves the layout and profile unchanged.
                replaced = GameRomReplacement.Apply(_workingManifest, _document.Roms, edit.Program);
                // The profile is rebound against the ROM content that Apply actually produced, not
                // against the raw edit.
                profileAfter = edit.RebindProfile(profileBefore, replaced.Content);
            }
            catch (Exception e) when (e is InvalidOperationException
                or FormatException
                or ArgumentException
                or System.Text.Json.JsonException)
            {
                // Only the four listed exception types are reported here; any other exception
                // propagates to the caller.
                StatusText.Text = $"{edit.What}: it could not be put into the layout ({e.Message}).";
                return;
            }

            _workingManifest = replaced.Manifest;
            _document.ProfileJson = profileAfter;
            MarkDirty();
            // The action holds the before and after manifest and profile, so undo and redo can
            // switch between them in one step.
            PushAction(new BoardProgramAction(
                this, replaced.Name, replaced.Content, edit.Program,
                manifestBefore, replaced.Manifest, profileBefore, profileAfter));
            StatusText.Text = $"{edit.What}: put into the layout as {replaced.Name}. Save to keep it; the machine runs it after a reload.";

            // A layout never saved to a file has nothing to reload from, so the offer stops at the
            // status message.
            if (_currentFilePath is null) return;

            var reload = new ContentDialog
            {
                Title = edit.What,
                Content = "The layout now carries the new program, but the running machine was built from the old one. Save the layout and reload it now?",
                PrimaryButtonText = "Save and reload",
                CloseButtonText = "Later",
                DefaultButton = ContentDialogButton.Primary
            };
            reload.XamlRoot = RootGrid.XamlRoot;
            if (await reload.ShowAsync() != ContentDialogResult.Primary) return;

            await SaveAsync();
            // SaveAsync may fail or be cancelled, which leaves _dirty set; the relaunch happens
            // only when the save cleared it and the saved path is a bundle.
            if (!_dirty && _currentFilePath is { } path && BundleExtensions.IsBundlePath(path))
                RelaunchWith(path);
        }

        /// <summary>
        /// The commit callback returns null to accept the text, or a message to reject it. The
        /// method returns the accepted text, or null if the user cancels. For example, a callback
        /// returning "Name in use" shows that message under the box and keeps the dialog open.
        /// </summary>
        private async Task<string?> PromptForNameAsync(string title, string action, string initial, Func<string, string?> commit)
        {
            var box = new TextBox
            {
                Text = initial,
                PlaceholderText = "Friday night",
                MaxLength = 60
            };
            // The error caption stays collapsed until the first rejected commit.
            var error = Caption(string.Empty);
            error.Visibility = Visibility.Collapsed;

            var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
            panel.Children.Add(box);
            panel.Children.Add(error);

            var dialog = new ContentDialog
            {
                Title = title,
                Content = panel,
                PrimaryButtonText = action,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            dialog.XamlRoot = RootGrid.XamlRoot;

            string? committed = null;
            dialog.PrimaryButtonClick += (_, args) =>
            {
                var problem = commit(box.Text);
                if (problem is not null)
                {
                    error.Text = problem;
                    error.Visibility = Visibility.Visible;
                    // Cancelling the primary click keeps the dialog open, so the user can correct
                    // the name and retry.
                    args.Cancel = true;
                    return;
                }

                committed = box.Text;
            };
            // Focus is set on Loaded because the box is not in the visual tree before the dialog
            // shows it.
            box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);

            await dialog.ShowAsync();
            return committed;
        }

        private async Task CheckForUpdatesAsync()
        {
            var installed = AppVersionInfo.InstalledVersion;

            // Non-public builds only get an explanatory notice and make no network request.
            if (!AppVersionInfo.IsPublicRelease)
            {
                var dev = new ContentDialog
                {
                    Title = "Check for Updates",
                    Content = "This is a development or private (internal) build, so it updates from source or your local deploy, not from the released public installer.",
                    CloseButtonText = "OK"
                };
                dev.XamlRoot = RootGrid.XamlRoot;
                await dev.ShowAsync();
                return;
            }

            StatusText.Text = "Checking for updates...";
            // The check time is saved before the fetch, so an unreachable server still counts as a
            // check.
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            SaveSettings();

            var update = await UpdateChecker.FetchManifestAsync();
            StatusText.Text = string.Empty;

            if (update == null)
            {
                var offline = new ContentDialog
                {
                    Title = "Check for Updates", Content = "Could not reach the update server. Please check your connection and try again later.", CloseButtonText = "OK"
                };
                offline.XamlRoot = RootGrid.XamlRoot;
                await offline.ShowAsync();
                return;
            }

            // The && short-circuits, so the compatibility file is refreshed only when
            // UsePublishedCorrections is on.
            var corrected = _settings.UsePublishedCorrections
                && await UpdateChecker.TryRefreshHealsAsync(update, LayoutsLocation.Resolve(), App.ProfileHeals);
            var corrections = corrected ? "\n\nLayout compatibility file updated." : string.Empty;

            // When the fetched version is not an upgrade, for example equal to the installed one,
            // the user is told they are up to date.
            if (!UpdatePolicy.IsUpgrade(installed, update.Version))
            {
                var current = new ContentDialog
                {
                    Title = "Check for Updates",
                    Content = $"You are up to date.\n\nSELLAREN version {installed} is the latest release.{corrections}",
                    CloseButtonText = "OK"
                };
                current.XamlRoot = RootGrid.XamlRoot;
                await current.ShowAsync();
                return;
            }

            OfferUpdate(update);
            // The note is added after OfferUpdate, so it is appended to the update bar's message.
            if (corrected) UpdateBar.Message += "\nLayout compatibility file updated.";
            await ApplyOfferedUpdateAsync(corrected);
        }
    }
}
