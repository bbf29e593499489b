using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Updates;

namespace Sellaren.WinUI;

/// <summary>The update bar: a newer release on offer, installed when the user says so.</summary>
public sealed partial class MainWindow
{
    /// <summary>Puts <paramref name="manifest"/>'s release on the update bar, where Update now installs it.</summary>
    private void OfferUpdate(UpdateManifest manifest)
    {
        _offeredUpdate = manifest;
        UpdateBar.Severity = InfoBarSeverity.Informational;
        UpdateBar.Title = "Update available";
        UpdateBar.Message = $"SELLAREN {manifest.Version} is available; this is {AppVersionInfo.InstalledVersion}.";
        UpdateBar.IsClosable = true;
        UpdateBar.IsOpen = true;
        UpdateNowButton.IsEnabled = true;
    }

    private async void OnUpdateNowClick(object sender, RoutedEventArgs e) => await ApplyOfferedUpdateAsync();

    /// <summary>
    /// A layout made by a newer SELLAREN: says so, and offers the update check, which is what
    /// makes it open.
    /// </summary>
    private async Task OfferUpdateForNewerLayoutAsync(string title, string path, LayoutReadProblem problem)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = $"{Path.GetFileName(path)}: {ReadFailureText(problem)}", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Check for updates",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
            await CheckForUpdatesAsync();
    }
}
