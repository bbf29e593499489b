using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout.Library;

namespace Sellaren.WinUI;

/// <summary>
/// The machines wall: opened from the File menu and the welcome screen, closed by its button or
/// Escape, and the renaming and deleting of the shelves the user made.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>True while the machines wall covers the window; it keeps the keys the machine would take.</summary>
    private bool MachinesOverlayOpen => GalleryOverlay.Visibility == Visibility.Visible;

    private void OnMenuBrowseMachines(object sender, RoutedEventArgs e) => ShowGallery();

    private void OnWelcomeGalleryClick(object sender, RoutedEventArgs e) => ShowGallery();

    private void OnGalleryCloseClick(object sender, RoutedEventArgs e) => CloseGallery();

    /// <summary>Puts the wall up over the cabinet, built on first use and filled with what the library holds now.</summary>
    private void ShowGallery()
    {
        EnsureLibraryChrome();
        GalleryOverlay.Visibility = Visibility.Visible;
        RefreshWall();
        LibrarySearchBox.Focus(FocusState.Programmatic);
    }

    /// <summary>Takes the wall down, as opening a machine from it does.</summary>
    private void HideGallery() => GalleryOverlay.Visibility = Visibility.Collapsed;

    /// <summary>Takes the wall down and gives the keys back to the machine.</summary>
    private void CloseGallery()
    {
        HideGallery();
        FocusKeySink();
    }

    /// <summary>Asks for a new name for one of the user's shelves; the library refuses a name that is taken.</summary>
    private async Task RenameShelfAsync(LibraryUserShelf shelf)
    {
        if (_library is not { } library) return;
        if (await PromptForNameAsync("Rename shelf", "Rename", shelf.Name, name => library.RenameShelf(shelf.Id, name)) is { } renamed)
            StatusText.Text = $"Renamed the shelf \"{shelf.Name}\" to \"{renamed.Trim()}\".";
    }

    /// <summary>Deletes one of the user's shelves once the user confirms; the machines on it stay in the library.</summary>
    private async Task DeleteShelfAsync(LibraryUserShelf shelf)
    {
        if (_library is not { } library) return;
        if (!await ConfirmDialogAsync("Delete shelf", $"Delete the shelf \"{shelf.Name}\"? The machines on it stay in the library.", "Delete", "Cancel"))
            return;
        library.DeleteShelf(shelf.Id);
        StatusText.Text = $"Deleted the shelf \"{shelf.Name}\".";
    }
}
