using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Interop;

namespace Sellaren.WinUI;

/// <summary>File drop, file accelerators, Save/Save As, and manifest assembly.</summary>
public sealed partial class MainWindow
{
    void InitialiseFileDrop() => _designer.InitialiseFileDrop();

    /// <summary>The File-menu save, open/new, help and settings accelerators.</summary>
    void RegisterFileAccelerators()
    {
        AddAppKey(Windows.System.VirtualKey.S, Windows.System.VirtualKeyModifiers.Control, () => SaveAsync());
        AddAppKey(Windows.System.VirtualKey.S, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, () => SaveAsAsync());
        RegisterOpenNewAccelerators();
        RegisterWelcomeAccelerators();
        AddAppKey(Windows.System.VirtualKey.F1, Windows.System.VirtualKeyModifiers.None, () => OpenHelp("welcome"));
        // Ctrl+, opens Settings.
        AddAppKey((Windows.System.VirtualKey)188, Windows.System.VirtualKeyModifiers.Control, () => OnMenuSettings(this, new RoutedEventArgs()));
    }

    /// <summary>Adds a window-wide key chord; <see cref="AppChordGate"/> decides whether it runs.</summary>
    void AddAppKey(Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            // Marked handled even when the gate refuses it, so a refused chord still goes no
            // further.
            args.Handled = true;
            if (!AppChordGate.Runs((int)key, (int)modifiers, _kioskMode, MachinesOverlayOpen)) return;
            action();
        };
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>The working manifest with the active skin's element changes committed; shared by Save
    /// and Save As.</summary>
    LayoutManifest BuildCurrentManifest() => CommitActiveSkinElements(_workingManifest);

    async Task SaveAsync()
    {
        if (_kioskMode) return;
        // A club layout saves through its own path, ahead of any file path.
        if (IsClub)
        {
            SaveClub();
            return;
        }
        // A starter opened from a program file is saved as a new layout.
        if (_openedProgramPath is not null) { await SaveProgramStarterAsAsync(); return; }
        // A layout never saved to a file goes through Save As.
        if (_currentFilePath == null)
        {
            await SaveAsAsync();
            return;
        }
        // A layout opened from another platform's release is saved as a .sellaren elsewhere: the original
        // file is never overwritten.
        if (ImportPlatforms.IsLegacy(_currentFilePath))
        {
            var target = LegacySaveTarget(_currentFilePath);
            // An existing .sellaren at the target is never overwritten silently; the user picks a name
            // instead.
            if (target == null || File.Exists(target))
            {
                await SaveLegacyAsAsync(_currentFilePath);
                return;
            }
            // WriteBundle makes the target the current file, so the next Ctrl+S writes the .sellaren
            // directly.
            WriteBundle(BuildCurrentManifest(), target);
            return;
        }
        WriteBundle(BuildCurrentManifest(), _currentFilePath);
    }

    /// <summary>Where a legacy-opened layout saves on Ctrl+S: a .sellaren under the conversion folder; null
    /// when there is none.</summary>
    static string? LegacySaveTarget(string openedPath) =>
        LegacyLayoutPaths.SaveTarget(openedPath, LayoutsLocation.ConversionFolder());

    /// <summary>Where a legacy-opened layout saves: the conversion folder's .sellaren, else the data
    /// folder's, creating that folder when it is used.</summary>
    static (string Path, bool NeedsFix) LegacySaveTargetOrFallback(string openedPath)
    {
        var (path, needsFix) = LegacyLayoutPaths.SaveTargetOrFallback(openedPath,
            LayoutsLocation.ConversionFolder(), SellarenStorage.DataDirectory);
        if (needsFix) Directory.CreateDirectory(Path.GetDirectoryName(path)!); // the data folder may not exist yet
        return (path, needsFix);
    }

    static string DataFolderNote(string path) =>
        $" No layouts folder is set, so it is in SELLAREN's data folder: {Path.GetDirectoryName(path)}.";

    async Task SaveLegacyAsAsync(string openedPath)
    {
        var path = FileDialog.PickSaveFile(_hwnd,
            LayoutsFolder(), Path.GetFileName(ImportPlatforms.SavePathFor(openedPath)),
            [ new("SELLAREN layout", "*.sellaren") ], ".sellaren".TrimStart('.'), "Save layout");
        if (path == null) return;
        // A chosen name with a legacy extension is refused, so the opened file is never written
        // over.
        if (ImportPlatforms.IsLegacy(path))
        {
            await ShowErrorDialogAsync("Choose another name", "SELLAREN saves layouts as .sellaren files and never overwrites the file a layout was opened from.");
            return;
        }
        WriteBundle(BuildCurrentManifest(), path);
    }

    async Task SaveAsAsync()
    {
        if (!_layoutOpen) return; // the Save As accelerator also answers on the welcome page: nothing is open
        // A club is saved as a copy of its whole file.
        if (IsClub) { await SaveAs(); return; }
        var initial = _currentFilePath != null ? Path.GetFileNameWithoutExtension(_currentFilePath) : _activeMachineName;
        if (_layoutOpen)
        {
            var nameBox = new TextBox { Header = "Name:", Text = initial };
            var result = await ShowDialogAsync(new()
            {
                Title = "Save layout",
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = nameBox,
            });
            if (result != ContentDialogResult.Primary) return;
            // An unusable name stops the save here, before the file picker opens.
            if (LayoutFileName.Resolve(nameBox.Text) is not { } fileName)
            {
                await ShowErrorDialogAsync("Invalid name", $"\"{nameBox.Text.Trim()}\" is not a usable file name. Choose a different name.");
                return;
            }
            // The resolved name, not the typed text, becomes the picker's suggestion.
            initial = fileName;
        }
        // A name "Demo" is suggested as "Demo.sellaren".
        var suggested = initial + ".sellaren";
        var path = FileDialog.PickSaveFile(_hwnd,
            LayoutsFolder(), suggested,
            [ new("SELLAREN layout", "*.sellaren") ], ".sellaren".TrimStart('.'), "Save layout");
        if (path != null) WriteBundle(BuildCurrentManifest(), path);
    }

    void WriteBundle(LayoutManifest manifest, string path)
    {
        // Any failure lands in the catch and leaves the path, baselines and dirty flags as they
        // were, so the layout stays unsaved.
        try
        {
            // The canvas is fitted before pruning, so the written file and the new baseline both
            // carry the fitted canvas.
            manifest = MaybeFitCanvasToContent(manifest);
            // Unused pictures are left out, except those a board set implies.
            var pruned = AssetPruner.Prune(manifest, _document.Assets, out var droppedAssets,
                asset => BoardSets.IsImplicitAsset(manifest.Board, asset));
            // Everything in the bundle besides the manifest and pictures is carried over from the
            // loaded document.
            var updated = LayoutBundle.Rebuild(manifest, pruned, _document.Roms, _document.ProfileJson,
                _document.VariantProfiles, _document.OtherEntries);
            LayoutBundleWriter.WriteFile(updated, path);
            // None of this state changes unless the write succeeded.
            _currentFilePath = path;
            _openedProgramPath = null;
            // The saved manifest becomes the baseline, so Revert returns to what was just written.
            _baselineManifest = manifest;
            _workingManifest = manifest;
            _dirty = false;
            _autosaveDirty = false; // the real file is now the truth; a sidecar from the old one is moot
            UpdateHealKeepMenuState(); // this layout file just changed, so the session choice resets
            UpdateTitle();
            DeleteAutosaveSidecar();
            AddRecentFile(path, false);
            RefreshSharedLayoutId();
            // One dropped picture gives "Saved a.sellaren; left out 1 unused picture".
            StatusText.Text = droppedAssets > 0
                ? $"Saved {Path.GetFileName(path)}; left out {droppedAssets} unused {(droppedAssets == 1 ? "picture" : "pictures")}"
                : $"Saved {Path.GetFileName(path)}";
        }
        catch (Exception ex) { StatusText.Text = "Save failed: " + ex.Message; }
    }

    /// <summary>On save, fits the canvas to its content when the setting asks for it.</summary>
    LayoutManifest MaybeFitCanvasToContent(LayoutManifest manifest)
    {
        if (!_settings.AutoFitCanvasOnSave) return manifest;
        return Sellaren.Layout.Editing.CanvasContentFit.Apply(manifest);
    }
}
