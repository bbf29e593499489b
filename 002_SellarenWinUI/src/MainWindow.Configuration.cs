using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Puts a profile edit into the layout as one undo step; the board adopts the new text.</summary>
    private void ApplyBoardProfileEdit(BoardProfileEdit edit)
    {
        var action = new BoardProfileAction(this, edit, _document.ProfileJson ?? string.Empty);
        action.Redo();
        PushAction(action);
    }

    /// <summary>Puts a board window's section into the working layout under its key, as an undoable step.</summary>
    private void ApplyBoardSectionEdit(BoardSectionEdit edit)
    {
        var before = ConfigurationSnapshot.Take(this);
        _workingManifest = _workingManifest with { ExtensionData = new Dictionary<string, JsonElement>(
            _workingManifest.ExtensionData ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal) { [edit.Key] = edit.Json } };
        PushAction(new ConfigurationAction(this, before, ConfigurationSnapshot.Take(this)));
    }

    /// <summary>Offers to save the layout and reload it, so the machine is built from what changed; <paramref name="reason"/> says why.</summary>
    private async Task OfferSaveAndReloadAsync(string reason)
    {
        var dialog = new ContentDialog
        {
            Title = "Save and reload?",
            Content = new TextBlock { Text = reason + " Save the layout and reload it now?", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Save and reload",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        await SaveAsync();
        // Reloaded only when the save left the layout clean in a bundle file.
        if (!_dirty && _currentFilePath is { } path && BundleExtensions.IsBundlePath(path))
            RelaunchWith(path);
    }

    /// <summary>Asks before the layout moves to <paramref name="newName"/>, listing what may not carry over.</summary>
    private async Task<bool> ConfirmBoardChangeAsync(string newName, IReadOnlyList<string> warnings)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"The layout moves to {newName}, keeping every element, picture and ROM." +
                   (warnings.Count == 0 ? " Nothing is expected to be lost." : " What may not carry over:"),
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var warning in warnings)
            panel.Children.Add(new TextBlock { Text = "• " + warning, TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog
        {
            Title = "Change the board to " + newName + "?",
            Content = new ScrollViewer { Content = panel, MaxHeight = 360 },
            PrimaryButtonText = "Change board",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }
}
