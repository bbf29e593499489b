/*
 * Forwards the Cabinet style menu's clicks to the designer's own methods, one handler per item, so
 * the window can wire the items without knowing how each action works.
 */
using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>The Cabinet style menu items, as the window hands their clicks on.</summary>
internal sealed partial class LayoutDesigner
{
    internal void OnMenuRenameSkin(object sender, RoutedEventArgs e) => RenameSkinClicked(sender, e);

    /// <summary>
    /// Delete, duplicate and the developer additions drop sender and e; only rename and import pass
    /// them on.
    /// </summary>
    internal void OnMenuDeleteSkin(object sender, RoutedEventArgs e) => DeleteCabinetStyle();

    internal void OnMenuDuplicateSkin(object sender, RoutedEventArgs e) => DuplicateCabinetStyle();

    internal void OnMenuImportSkin(object sender, RoutedEventArgs e) => ImportSkinClicked(sender, e);

    internal void OnMenuDevAddPhotoSkinFromImage(object sender, RoutedEventArgs e) => AddPhotoBackgroundSkin();

    internal void OnMenuDevAddLampFromSprites(object sender, RoutedEventArgs e) => AddLampElement();

    internal void OnMenuDevAddButtonFromSprites(object sender, RoutedEventArgs e) => AddButtonElement();
}
