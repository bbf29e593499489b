/*
 * Imports one face from another layout file as a new cabinet style, renames the active style,
 * opens files dropped on the grid, and picks image files. The import reads the file and lists its
 * faces. A dialog then asks for a face and a name, and refuses blank or duplicate names before it
 * closes. When the ROM hashes do not match, it asks for confirmation. It then copies the face's
 * elements, adding each referenced image into the current document once, and fills reel-theme
 * slots the current manifest lacks. Finally it appends the new skin to _workingManifest and
 * switches to it.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Windows.Storage;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    private async void ImportSkinClicked(object sender, RoutedEventArgs? e)
    {
        // Does nothing unless a layout is open, which matters because _document is dereferenced
        // with the null-forgiving operator further down.
        if (!_layoutOpen) return;
        string? path = Sellaren.WinUI.Interop.FileDialog.PickSingleFile(_hwnd, LayoutsFolder(),
            new[] { Sellaren.Layout.Import.ImportPlatforms.OpenFilter, ("All files", "*.*") },
            "Import skin from layout");
        if (path == null) return;
        string fileName = Path.GetFileName(path);

        LayoutBundle source;
        try
        {
            // Any exception while reading is reported with the file name and message, and the
            // import stops before anything in the current layout changes.
            source = Sellaren.Layout.Import.ImportPlatforms.ReadFile(path);
        }
        catch (Exception ex)
        {
            await ShowImageErrorAsync($"Could not read {fileName}: {ex.Message}");
            return;
        }

        var faces = BuildSourceFaceList(source);
        if (faces.Count == 0)
        {
            await ShowImageErrorAsync($"{fileName} contains no importable faces.");
            return;
        }

        // The combo lists the labels in the same order as faces, so faceCombo.SelectedIndex
        // indexes faces directly here and after the dialog closes.
        var faceCombo = new ComboBox
        {
            ItemsSource = faces.Select(f => f.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var nameBox = new TextBox
        {
            PlaceholderText = "New style name",
            AcceptsReturn = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var errorBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(faceCombo);
        panel.Children.Add(nameBox);
        panel.Children.Add(errorBlock);

        var dialog = new ContentDialog
        {
            Title = "Import skin",
            Content = panel,
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };

        // Pre-fill with the first face's own official name (e.g. "Game on",
        // "Special video pk") rather than an empty box or a generated
        // placeholder. Saving a name that duplicates one already in the
        // manifest is refused inline by the Closing handler below rather than
        // failing a later step with no way to retry this dialog.
        string? previousLabel = faces[0].Label;
        nameBox.Text = previousLabel;
        // Pre-select the whole name so typing replaces it outright instead of
        // making the user delete the prefilled text first.
        nameBox.SelectionStart = 0;
        nameBox.SelectionLength = nameBox.Text.Length;

        // The name box follows the combo only while it is empty or still matches the previous
        // face's label, trimmed and ignoring case. For example, switching from "Game on" to
        // "Special video pk" replaces the prefilled text, but after typing "My cab" a switch
        // leaves the name alone. previousLabel is updated on every change either way.
        faceCombo.SelectionChanged += (_, _) =>
        {
            string label = faces[faceCombo.SelectedIndex].Label;
            if (
                string.IsNullOrEmpty(nameBox.Text) ||
                string.Equals(nameBox.Text.Trim(), previousLabel, StringComparison.OrdinalIgnoreCase)
            )
            {
                nameBox.Text = label;
            }
            previousLabel = label;
        };

        // Only the Import button is checked. An empty or whitespace-only name keeps the dialog
        // open with no message. A name matching an existing skin, compared by current culture
        // ignoring case, shows the inline error and reselects the text for retyping.
        dialog.Closing += (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary) return;
            if (string.IsNullOrEmpty(nameBox.Text) || nameBox.Text.Trim().Length == 0)
            {
                args.Cancel = true;
                return;
            }
            string trimmed = nameBox.Text.Trim();
            bool duplicate = _workingManifest.Skins.Any(skin =>
                string.Equals(skin.Name, trimmed, StringComparison.CurrentCultureIgnoreCase));
            if (duplicate)
            {
                args.Cancel = true;
                errorBlock.Text = "A skin with this name already exists. Choose a different name.";
                errorBlock.Visibility = Visibility.Visible;
                nameBox.SelectionStart = 0;
                nameBox.SelectionLength = nameBox.Text.Length;
                nameBox.Focus(FocusState.Programmatic);
            }
        };

        ContentDialogResult dialogResult = await dialog.ShowAsync();
        if (dialogResult != ContentDialogResult.Primary)
        {
            FocusKeySink();
            return;
        }

        // The Closing handler has already refused blank and duplicate names, so this trimmed name
        // is non-empty here.
        string name = nameBox.Text.Trim();
        SourceFace face = faces[faceCombo.SelectedIndex];

        // When the source and the current ROM declare the same built-for hash this gate is
        // skipped and no dialog appears at all. Mismatched or undeclared -> one confirmation
        // before continuing.
        string? sourceHash = GetDeclaredRomSha256(source.ProfileJson);
        // If either side declares no hash, sameRom is false, so two undeclared layouts still get
        // the confirmation.
        string? currentHash = GetDeclaredRomSha256(_document!.ProfileJson);
        bool sameRom = sourceHash != null && currentHash != null
            && string.Equals(sourceHash, currentHash, StringComparison.OrdinalIgnoreCase);
        if (!sameRom)
        {
            var confirm = new ContentDialog
            {
                Title = "Different ROM",
                Content = "The source face was built for a different or unconfirmed ROM. "
                        + "Its lamp, button, reel, display, DIP and coin bindings may not line up "
                        + "with this machine. Import it anyway?",
                PrimaryButtonText = "Import anyway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            ContentDialogResult confirmResult = await confirm.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary)
            {
                FocusKeySink();
                return;
            }
        }

        // Copy the source face's elements, remapping every image asset into this document under a
        // fresh internal name so they cannot collide with anything already in the layout package.
        IReadOnlyList<LayoutElement> sourceElements = DeepCopyElements(face.Elements);
        // The map is case-insensitive, so the same source asset used by several elements or reel
        // slots is added to the document once. For example, two elements both pointing at
        // "art/reel.png" cause one AddAsset call, and both receive the same new internal name.
        var oldToNew = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var copied = new List<LayoutElement>(sourceElements.Count);

        // Returns null when the path is null or the source bundle has no bytes for it. Otherwise
        // it returns the already-assigned name or a newly added one.
        string? RemapAsset(string? designerRelative)
        {
            // A null result leaves the caller to decide; the reel theme falls back to the original
            // value. An unset picture stays unset.
            if (designerRelative is null || !source.Assets.TryGetValue(designerRelative, out byte[]? bytes)) return null;
            string packageRelative = designerRelative;
            if (oldToNew.TryGetValue(packageRelative, out string? existingNew)) return existingNew;

            // AddAsset stores the bytes under a new internal name derived from the original file
            // name, and that name is recorded for reuse.
            string newInternalName = _document!.AddAsset(bytes, Path.GetFileName(packageRelative));
            oldToNew[packageRelative] = newInternalName;
            return newInternalName;
        }

        foreach (LayoutElement src in sourceElements)
        {
            copied.Add(RemapElementAssets(src, RemapAsset));
        }

        // Merge reel-theme gaps: fill in reel slots the current manifest left unset, but never
        // overwrite one already pointing at something.
        var mergedTheme = new Dictionary<int, string>(_workingManifest.ReelTheme);
        foreach (var pair in source.Manifest.ReelTheme)
        {
            if (!mergedTheme.ContainsKey(pair.Key))
            {
                mergedTheme[pair.Key] = RemapAsset(pair.Value) ?? pair.Value;
            }
        }
        // The manifest is rebuilt from the current designer state before the new skin is appended,
        // and UniquePhotoSkinId picks the id against this rebuilt manifest.
        _workingManifest = BuildCurrentManifest();

        var newSkin = new LayoutSkin
        {
            Id = UniquePhotoSkinId(_workingManifest),
            Name = name,
            Elements = copied,
            CanvasWidth = face.CanvasW,
            CanvasHeight = face.CanvasH,
            BackgroundColour = face.Background,
        };

        var updatedSkins = _workingManifest.Skins.ToList();
        updatedSkins.Add(newSkin);
        // Skins and ReelTheme are replaced together in one with-expression, producing a new
        // manifest record.
        _workingManifest = _workingManifest with { Skins = updatedSkins, ReelTheme = mergedTheme };

        SwitchActiveSkin(newSkin.Id);

        // Notes are only offered when the ROMs differ; a matching import just gets the inline
        // status message.
        if (!sameRom)
        {
            // Both hashes may be null here; they are passed through as they are.
            await OfferImportNotesAsync(path, face.Label, sourceHash, currentHash);
        }
        else
        {
            StatusText.Text = $"Imported \"{name}\" from {fileName}.";
        }

        FocusKeySink();
    }

    // Renames the active cabinet style.
    private async void RenameSkinClicked(object sender, RoutedEventArgs? e)
    {
        // The drawn style cannot be renamed, and nothing happens if the active id is no longer in
        // the manifest.
        if (!_layoutOpen || _activeSkinId == DrawnSkinId) return;
        LayoutSkin? skin = _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId);
        if (skin == null) return;

        var nameBox = new TextBox
        {
            Text = skin.Name,
            PlaceholderText = "Cabinet style name",
            SelectionStart = 0,
            SelectionLength = skin.Name.Length,
            AcceptsReturn = false,
        };
        var dialog = new ContentDialog
        {
            Title = "Rename cabinet style",
            Content = nameBox,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        ContentDialogResult dialogResult = await dialog.ShowAsync();
        if (dialogResult != ContentDialogResult.Primary)
        {
            FocusKeySink();
            return;
        }

        string newName = nameBox.Text.Trim();
        // The unchanged check is exact and case-sensitive, so changing only the letter case still
        // counts as a rename.
        if (newName.Length == 0 || newName == skin.Name)
        {
            FocusKeySink();
            return;
        }

        _workingManifest = BuildCurrentManifest();
        // Only the skin with the active id gets the new name through a with-copy; every other skin
        // is kept as it is.
        var skins = _workingManifest.Skins
            .Select(s => s.Id == _activeSkinId ? s with { Name = newName } : s)
            .ToList();
        _workingManifest = _workingManifest with { Skins = skins };
        MarkDirty();
        // The menu is rebuilt after the manifest change so it shows the new name.
        RebuildCabinetStyleMenu();
        StatusText.Text = $"Cabinet style renamed to {newName}.";
        FocusKeySink();
    }

    private async void OnGridDrop(object sender, DragEventArgs e)
    {
        // Only drags carrying external files are handled. Handled is set before the first await.
        if (!IsExternalFileDrag(e)) return;
        e.Handled = true;

        string? path = null;
        bool readFailed = false;
        // The deferral keeps the drag data usable across the asynchronous read, and the finally
        // block completes it on both success and failure.
        var deferral = e.GetDeferral();
        try
        {
            IEnumerable<Windows.Storage.StorageFile> files = (await e.DataView.GetStorageItemsAsync()).OfType<Windows.Storage.StorageFile>();
            // OfType drops folders and the first remaining file wins, so a drop containing only
            // folders leaves path null.
            path = files.Select(file => file.Path).FirstOrDefault();
        }
        catch (Exception ex)
        {
            readFailed = true;
            StatusText.Text = $"Dropped file could not be read: {ex.Message}";
        }
        finally
        {
            deferral.Complete();
        }

        if (path == null)
        {
            // The folder message is skipped after a read failure so the exception text stays
            // visible.
            if (!readFailed) StatusText.Text = "Drop a layout or ROM file, not a folder.";
            return;
        }
        await OpenDroppedFileAsync(path);
    }

    private async Task<StorageFile?> PickImageFileAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
            FileTypeFilter = { ".png", ".jpg", ".jpeg", ".bmp" },
        };
        // A desktop WinUI picker must be tied to the window handle before it is shown.
        // PickSingleFileAsync returns null if the user cancels.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, _hwnd);
        return await picker.PickSingleFileAsync();
    }
}
