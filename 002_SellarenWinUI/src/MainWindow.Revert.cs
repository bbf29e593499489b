using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>The editor's saved/working manifests and baseline resets.</summary>
public sealed partial class MainWindow
{
    async void OnRevertClick(object sender, RoutedEventArgs e)
    {
        // A layout with no unsaved changes reverts without asking.
        if (_dirty)
        {
            var result = await ShowDialogAsync(new()
            {
                Title = "Revert to last save?",
                Content = "All changes since the last save will be lost.",
                PrimaryButtonText = "Revert",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            });
            if (result != ContentDialogResult.Primary) return;
        }
        RevertToBaseline();
    }

    void RevertToBaseline()
    {
        var previousSkinId = _activeSkinId;
        InitialiseSkinState(_baselineManifest);
        // The previous skin stays active only if the baseline still has it, or it is the drawn
        // skin; otherwise InitialiseSkinState's choice stands.
        if (previousSkinId == DrawnSkinId || _baselineManifest.Skins.Any(skin => skin.Id == previousSkinId))
            _activeSkinId = previousSkinId;
        ClearSelection();
        ResetCabinet();
        // Undo history is cleared so it cannot step back into the changes just thrown away.
        _history.Clear();
        BuildCabinetFrom(ActiveSkinManifest(), wireWindowChrome: true);
        RebuildCabinetStyleMenu(); // redetect from the reloaded layout
        _dirty = false;
        _autosaveDirty = false;
        UpdateTitle();
        UpdatePropertyPanel();
        // The layout on disk is this again, so the sidecar that was offering to redo an unsaved
        // session no longer has anything to offer.
        DeleteAutosaveSidecar();
        StatusText.Text = "Reverted to the loaded layout.";
    }
}
