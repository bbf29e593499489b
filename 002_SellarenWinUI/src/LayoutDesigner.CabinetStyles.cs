/*
 * Manages the layout's cabinet styles (skins): deleting the active one, duplicating it under a new
 * name, building a photo-background style from an imported image, and adding lit/dark sprite
 * buttons and lamps while a photo style is active. Each action returns early when no layout is
 * open. Every change builds a new `_workingManifest` through `with` expressions over copied skin
 * lists rather than editing lists in place. After a change the code switches the active skin and
 * writes the outcome to `StatusText`; the delete, duplicate and photo-style actions also tie the
 * change into the cabinet style state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core;
using Sellaren.Core.Buttons;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
namespace Sellaren.WinUI
{
    internal sealed partial class LayoutDesigner
    {
        /// <summary>
        /// Shows a confirmation, moves the designer off the doomed style, and only then removes it,
        /// so the active skin never names a skin that has just disappeared.
        /// </summary>
        public async void DeleteCabinetStyle()
        {
            // The Classic skin is the manifest itself; it has nothing to delete.
            if (!_layoutOpen || _activeSkinId == DrawnSkinId)
            {
                return;
            }
            var skin = _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId);
            if (skin is null)
            {
                return;
            }

            // A style with a blank name is shown by its id in the dialog and status text.
            string name = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name;
            bool wasDefault = _workingManifest.DefaultSkinId == skin.Id;
            string message = $"Delete the cabinet style \"{name}\" and every element on it?";
            if (wasDefault)
            {
                message += " It is the layout's default style, so the layout will open on Classic instead.";
            }
            // An empty element list with a single skin means the style being deleted is the only
            // content, so the warning mentions a blank layout.
            if (_workingManifest.Elements.Count == 0 && _workingManifest.Skins.Count == 1)
            {
                message += " Classic has no elements, so the layout will be left blank.";
            }
            message += " Undo does not bring it back; close without saving to keep it.";

            var dlg = new ContentDialog
            {
                Title = "Delete cabinet style",
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary)
            {
                FocusKeySink();
                return;
            }

            string deletedId = skin.Id;
            // A deleted default falls back to Classic; otherwise the designer moves to whatever
            // `ResolveSkinId` returns for the manifest's default id.
            SwitchActiveSkin(wasDefault
                ? DrawnSkinId
                : ResolveSkinId(_workingManifest, _workingManifest.DefaultSkinId));
            if (_activeSkinId == deletedId)
            {
                // The fallback resolved back to the style being removed.
                SwitchActiveSkin(DrawnSkinId);
            }

            _workingManifest = CabinetStyleRemoval.Delete(_workingManifest, deletedId);
            // Passes null as the remembered skin for this layout id, since the remembered style
            // may be the one removed.
            _settings.RememberActiveSkin(_workingManifest.Id, null);
            // Deletion is not undoable, so the change exists only as unsaved state until the
            // layout is saved.
            MarkDirty();
            RebuildCabinetStyleMenu();
            StatusText.Text = $"Deleted cabinet style \"{name}\".";
            FocusKeySink();
        }
        /// <summary>
        /// Prompts for a name prefilled with the current style's name plus " copy", fully selected
        /// so typing replaces it.
        /// </summary>
        public async void DuplicateCabinetStyle()
        {
            if (!_layoutOpen)
            {
                return;
            }
            // Classic is shown by its fixed name, and so is any active id missing from the skin
            // list.
            string currentName = _activeSkinId == DrawnSkinId
                ? DrawnSkinName
                : _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId)?.Name ?? DrawnSkinName;
            var box = new TextBox
            {
                Text = currentName + " copy",
                PlaceholderText = "Cabinet style name",
                SelectionStart = 0,
                SelectionLength = (currentName + " copy").Length,
                AcceptsReturn = false,
            };
            var dlg = new ContentDialog
            {
                Title = "Duplicate cabinet style",
                Content = box,
                PrimaryButtonText = "Duplicate",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary)
            {
                FocusKeySink();
                return;
            }
            // Surrounding spaces are dropped, and an all-blank name cancels without any message.
            string name = box.Text.Trim();
            if (name.Length == 0)
            {
                FocusKeySink();
                return;
            }
            // Copy from the effective skin: if the layout file has no skins yet, the Classic
            // elements are what the artist should start the copy from.
            _workingManifest = BuildCurrentManifest();
            // Copies the active skin's elements through `DeepCopyElements` to seed the new style.
            var copy = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId));
            // Duplicates draw their ids from the same `UniquePhotoSkinId` scheme as photo styles.
            string id = UniquePhotoSkinId(_workingManifest);
            var skins = _workingManifest.Skins.ToList();
            skins.Add(new LayoutSkin { Id = id, Name = name, Elements = copy });
            // `ToList` made a new list, so the previous manifest's skin list is left as it was.
            _workingManifest = _workingManifest with { Skins = skins };
            SwitchActiveSkin(id);
            StatusText.Text = $"Duplicated cabinet style as \"{name}\".";
            FocusKeySink();
        }
        public async void AddPhotoBackgroundSkin()
        {
            if (!_layoutOpen)
            {
                return;
            }
            var file = await PickImageFileAsync();
            if (file is null)
            {
                return;
            }

            string assetKey;
            try
            {
                // A failure while reading the file or storing the asset is reported and aborts
                // before the manifest is touched.
                byte[] bytes = await File.ReadAllBytesAsync(file.Path);
                assetKey = _document.AddAsset(bytes, file.Name);
            }
            catch (Exception ex)
            {
                await ShowImageErrorAsync($"Could not import {file.Name}: {ex.Message}");
                return;
            }

            _workingManifest = BuildCurrentManifest();
            string skinId = UniquePhotoSkinId(_workingManifest);
            // For id "photo" the name is "Photo-real"; for an id such as "photo-2", the text after
            // the six-character "photo-" prefix gives "Photo-real (2)".
            string skinName = skinId == "photo" ? "Photo-real" : $"Photo-real ({skinId.Substring("photo-".Length)})";
            // The photo covers the whole canvas and is stretched to its width and height.
            var background = new BackgroundElement
            {
                Id = ElementId.New(),
                Name = "Cabinet photo",
                Width = _workingManifest.CanvasWidth,
                Height = _workingManifest.CanvasHeight,
                Image = assetKey,
                Fit = ImageFit.Stretch,
            };
            // Only reels, segment displays and buttons are carried over from the active skin; any
            // other element kind is left out of the new style.
            var gameElements = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId)
                .Where(element => element is ReelElement or SegmentDisplayElement or ButtonElement)
                .ToList());
            var skins = _workingManifest.Skins.ToList();
            skins.Add(new LayoutSkin
            {
                Id = skinId,
                Name = skinName,
                Elements = new List<LayoutElement> { background }.Concat(gameElements).ToList(),
            });
            _workingManifest = _workingManifest with { Skins = skins };
            SwitchActiveSkin(skinId);
            StatusText.Text = $"Added {skinName} from {file.Name}.";
        }
        /// <summary>
        /// Adds a button only while a photo style is active; in any other style the method does
        /// nothing.
        /// </summary>
        async void AddButtonElement()
        {
            if (!_layoutOpen)
            {
                return;
            }
            if (IsPhotoSkinActive())
            {
                var file = await PickImageFileAsync();
                if (file is null) return;
                // `ImportPictureAsync` yields an asset key and a flag that is later passed to
                // `SpriteKeying.Note`; null means the import failed and the add stops.
                var keyed = await ImportPictureAsync(file);
                if (keyed is null) return;
                StatusText.Text = "Choose the optional dark sprite, or cancel to leave the button transparent while off.";
                var offFile = await PickImageFileAsync();
                // Cancelling the second picker leaves the off image unset, but choosing a file
                // that then fails to import aborts the whole add.
                var off = offFile is null ? ((string, bool)?)null : await ImportPictureAsync(offFile);
                if (offFile is not null && off is null) return;
                // The starting size comes from the lit sprite, not from the dark one.
                var (width, height) = SpriteStartSize(keyed.Value.Item1);
                // New buttons start as the Spin button on lamp port 0 bit 0.
                AddNewElement(new ButtonElement
                {
                    Width = width,
                    Height = height,
                    Button = CabinetButton.Spin,
                    Lamp = new LampBinding(0, 0),
                    OnImage = keyed.Value.Item1,
                    OffImage = off?.Item1,
                });
                // Both import flags go to `SpriteKeying.Note`, which receives null for the dark
                // flag when no dark sprite was chosen.
                StatusText.Text = (off is null ? "Added button sprite at port 0 bit 0; off state is transparent. " : "Added lit/dark button sprites at port 0 bit 0. ") + SpriteKeying.Note(keyed.Value.Item2, off?.Item2);
            }
        }
        /// <summary>
        /// Follows the same photo-only, lit-then-optional-dark sprite flow as `AddButtonElement`,
        /// but builds a `LampElement`, which has no cabinet button assignment.
        /// </summary>
        async void AddLampElement()
        {
            if (!_layoutOpen) return;
            if (IsPhotoSkinActive())
            {
                var file = await PickImageFileAsync();
                if (file is null) return;
                var keyed = await ImportPictureAsync(file);
                if (keyed is null) return;
                StatusText.Text = "Choose the optional dark sprite, or cancel to leave the lamp transparent while off.";
                var offFile = await PickImageFileAsync();
                var off = offFile is null ? ((string, bool)?)null : await ImportPictureAsync(offFile);
                if (offFile is not null && off is null) return;
                var (width, height) = SpriteStartSize(keyed.Value.Item1);
                AddNewElement(new LampElement
                {
                    Width = width,
                    Height = height,
                    Lamp = new LampBinding(0, 0),
                    OnImage = keyed.Value.Item1,
                    OffImage = off?.Item1,
                });
                StatusText.Text = (off is null ? "Added lamp sprite at port 0 bit 0; off state is transparent. " : "Added lit/dark lamp sprites at port 0 bit 0. ") + SpriteKeying.Note(keyed.Value.Item2, off?.Item2);
            }
        }
    }
}
