using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.WinUI.Interop;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary><b>Machines ▸ Key mapping...</b>: the keys of the open cabinet's buttons, each rebindable.</summary>
    private void OnMenuCabinetKeyMapping(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen)
        {
            StatusText.Text = "Open a cabinet first - the keys press its buttons.";
            return;
        }
        SellarenWindowChrome.OpenOrFocus(
            () => _keyMappingWindow,
            w => _keyMappingWindow = w,
            () => new KeyMappingWindow(_workingManifest.Name, BuildKeyMapEntries(), (id, chord) => ApplyButtonKeyChange(id, chord!)));
    }

    /// <summary>Shows the station menu items where the machine has two or more player stations, ticked as the settings say.</summary>
    private void UpdateStationMenuState()
    {
        var shown = _host is { PlayerStations.Count: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        MenuStationOutlines.Visibility = shown;
        MenuStationMarker.Visibility = shown;
        MenuStationOutlines.IsChecked = _settings.StationOutlines;
        MenuStationMarker.IsChecked = _settings.StationMarker;
    }

    private void OnMenuViewStationOutlines(object sender, RoutedEventArgs e)
    {
        _settings.StationOutlines = MenuStationOutlines.IsChecked;
        SaveSettings();
        UpdateSeatOverlay();
    }

    private void OnMenuViewStationMarker(object sender, RoutedEventArgs e)
    {
        _settings.StationMarker = MenuStationMarker.IsChecked;
        SaveSettings();
        UpdateSeatOverlay();
    }

    /// <summary><b>File ▸ Save artwork...</b>: writes every picture the layout carries into a chosen folder, by its name in the layout.</summary>
    private void OnMenuFileSaveArtwork(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen || _document.Assets.Count == 0)
        {
            StatusText.Text = "This layout carries no artwork.";
            return;
        }
        var folder = FileDialog.PickFolder(_hwnd, LayoutsFolder(), "Save the layout's artwork to");
        if (folder is null) return;
        var written = 0;
        try
        {
            foreach (var (name, bytes) in _document.Assets)
            {
                var path = Path.GetFullPath(Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar)));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                written++;
            }
            StatusText.Text = $"Saved {written} {(written == 1 ? "picture" : "pictures")} to {folder}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"Saved {written} pictures before the artwork could not be written: {ex.Message}";
        }
    }

    /// <summary>
    /// <b>Developer ▸ Factory reset...</b>: every setting back to its default, after a confirmation;
    /// an open layout is reopened in a fresh window so every part starts from the defaults.
    /// </summary>
    private async void OnMenuDevFactoryResetAll(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Reset every setting?",
            Content = "All of SELLAREN's settings go back to how they were first installed. Layouts, batteries and save states are not touched.",
            PrimaryButtonText = "Reset",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        _settings = new EditorSettings();
        SaveSettings(keepDiskPrompts: false);
        if (_currentFilePath is { } path)
        {
            RelaunchWith(path);
            return;
        }
        StatusText.Text = "Settings are back to their defaults.";
    }

    /// <summary>
    /// <b>File ▸ Close layout</b>: after the unsaved-changes question, a fresh window starts on the
    /// welcome page with no layout, as the program first opens, and this one closes.
    /// </summary>
    private async void CloseLayoutCommand()
    {
        if (!_layoutOpen || _kioskMode) return;
        if (_dirty && !await ConfirmDiscardAsync()) return;
        if (Environment.ProcessPath is not { } exe) return;
        _host?.ReleaseBatteryOwnership();
        _relaunching = true;
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = exe, UseShellExecute = false });
        if (process is not null) AllowSetForegroundWindow((uint)process.Id);
        Close();
    }

    /// <summary>A folder picked for the window, or null.</summary>
    private string? PickFolder(string title) => FileDialog.PickFolder(_hwnd, null, title);

    /// <summary>Flips a latched switch the way a click on its control does, so the control's own state follows.</summary>
    private static void ToggleButtonInput(Sellaren.Layout.ButtonElement element, Button control)
    {
        KeyLog.Write($"service switch {element.Id}: toggled from its window");
        Invoke(control);
    }
}
