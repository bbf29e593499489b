using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>
/// The welcome screen, up while no layout is open: new, open, new from a ROM, the arcade and the
/// machine library, and the recent layouts to open again.
/// </summary>
public sealed partial class MainWindow
{
    private void ShowWelcome()
    {
        RefreshWelcomeRecent();
        WelcomeOverlay.Visibility = Visibility.Visible;
    }

    private void HideWelcome() => WelcomeOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The welcome page's other commands' keys, answered while it shows: Ctrl+Shift+N a layout
    /// from a ROM, Ctrl+B the machines wall.
    /// </summary>
    private void RegisterWelcomeAccelerators()
    {
        AddAppKey(Windows.System.VirtualKey.N, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, () =>
        {
            if (WelcomeOverlay.Visibility == Visibility.Visible) _ = NewFromRomAsync(null);
        });
        AddAppKey(Windows.System.VirtualKey.B, Windows.System.VirtualKeyModifiers.Control, () =>
        {
            if (WelcomeOverlay.Visibility == Visibility.Visible) ShowGallery();
        });
    }

    /// <summary>The recent layouts still on disk, newest first; the empty note when there are none.</summary>
    private void RefreshWelcomeRecent()
    {
        List<RecentLayoutRow> rows = _settings.RecentFiles
            .Where(File.Exists)
            .Select(path => new RecentLayoutRow(Path.GetFileName(path), path))
            .ToList();
        WelcomeRecentList.ItemsSource = rows;
        WelcomeNoRecent.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WelcomeClearRecent.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnWelcomeNewClick(object sender, RoutedEventArgs e) => OnMenuFileNew(sender, e);

    private void OnWelcomeOpenClick(object sender, RoutedEventArgs e) => OnMenuFileOpen(sender, e);

    private void OnWelcomeNewFromRomClick(object sender, RoutedEventArgs e) => OnMenuFileNewFromRom(sender, e);

    private async void OnWelcomeRecentItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RecentLayoutRow row) await OpenRecentPathAsync(row.Path);
    }

    private void OnWelcomeClearRecentClick(object sender, RoutedEventArgs e)
    {
        OnClearRecentClick(sender, e);
        RefreshWelcomeRecent();
    }
}
