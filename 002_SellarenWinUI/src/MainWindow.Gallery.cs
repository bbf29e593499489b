using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout.Gallery;
using Sellaren.Layout.Library;
using Sellaren.WinUI.Rendering;
using Windows.UI;

namespace Sellaren.WinUI;

/// <summary>
/// The machines wall: opened from the File menu and the welcome screen, closed by its button or
/// Escape, and the renaming and deleting of the shelves the user made.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>A wall tile's size; the arcade and new-layout dialogs size their number boxes by its width.</summary>
    private const double GalleryTileWidth = 220;
    private const double GalleryTileHeight = 300;

    /// <summary>How many recent layouts are kept, and how many lines of a long list a message names.</summary>
    private const int MaxRecentFiles = 10;

    /// <summary>True while the machines wall covers the window; it keeps the keys the machine would take.</summary>
    private bool MachinesOverlayOpen => GalleryOverlay.Visibility == Visibility.Visible;

    /// <summary>The library card a layout shows under: the one holding it, else a card of its own.</summary>
    private LibraryCard Opened(LibraryEntry layout) =>
        _library?.Cards.FirstOrDefault(card => card.Layouts.Any(entry => string.Equals(entry.Path, layout.Path, StringComparison.OrdinalIgnoreCase)))
        ?? new LibraryCard
        {
            Key = layout.Path,
            Layouts = [layout],
            Makers = layout.Maker is { } maker ? [maker] : [],
            Sources = [layout.Extension],
            TechLabels = [],
            SearchText = layout.Title,
        };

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

    /// <summary>An opaque colour from its three channels.</summary>
    private static Color Hex(byte r, byte g, byte b) => Color.FromArgb(0xFF, r, g, b);

    /// <summary>A rounded chip of words on a tile.</summary>
    private static Border Badge(string text, Color background, Color foreground) => new()
    {
        Background = new SolidColorBrush(background),
        CornerRadius = new(4),
        Padding = new(6, 2, 6, 2),
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(foreground) },
    };

    /// <summary>A machine's tile, in its family's colour.</summary>
    private static FrameworkElement BuildThumbnail(GalleryMachine machine) => BuildClassicThumbnail(machine.FamilyAccent);

    /// <summary>A drawn tile: <paramref name="accent"/> at the top fading to the wall's black.</summary>
    private static FrameworkElement BuildClassicThumbnail(string accent) => new Border
    {
        Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = new(0, 1),
            GradientStops =
            {
                new GradientStop { Color = HexColor.Parse(accent, GalleryFamilyDefault), Offset = 0 },
                new GradientStop { Color = Hex(0x0B, 0x0D, 0x12), Offset = 1 },
            },
        },
    };
}
