/*
 * Imports pictures into the document's asset store and cuts elements out of a board's background
 * image. Importing a background shows a file picker tied to the window, checks the bytes, asks
 * before accepting a file over 2 MB, stores it, and reports the asset key to a label and a
 * callback. Extraction maps a canvas rectangle, with an optional polygon outline, into image
 * pixels and crops that area to PNG. For some kinds it also cuts the lit picture of the board's
 * background pair and may mask it against the unlit cut. It then adds one element; each exit path,
 * including the exception handler, leaves extract mode with a status message.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using System.Threading.Channels;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Color = Windows.UI.Color;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;
using Size = Windows.Foundation.Size;
using Windows.UI;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    internal async Task ImportBackgroundAsync(Microsoft.UI.Xaml.Controls.TextBlock nameLabel, Action<string> commit)
    {
        // While property-panel updates are suppressed, the import does nothing and no picker
        // opens.
        if (_suppressPropertyPanel) return;
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
        };
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".bmp");
        // In a desktop WinUI app, a FileOpenPicker must be tied to the window handle before it can
        // be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, _hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(file.Path); }
        catch (Exception ex) { await ShowImageErrorAsync($"Could not read {file.Name}: {ex.Message}"); return; }

        // Problem returns null for an acceptable file; otherwise its message is shown and nothing
        // is stored.
        var problem = Sellaren.Layout.Editing.ImageFileCheck.Problem(bytes, file.Name);
        if (problem != null) { await ShowImageErrorAsync(problem); return; }
        // The limit is 2 MiB (2,097,152 bytes). For example, a 3,145,728-byte file is reported as
        // "3.0 MB". Close is the default button, so pressing Enter declines the import.
        if (bytes.Length > 2 * 1024 * 1024)
        {
            double mb = bytes.Length / (1024.0 * 1024.0);
            var proceed = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Large image",
                Content = $"{file.Name} is {mb:F1} MB. Large images increase the bundle size and may slow rendering.",
                PrimaryButtonText = "Use anyway",
                CloseButtonText = "Cancel",
                XamlRoot = RootGrid.XamlRoot,
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            };
            // Any result other than Primary, including dismissing the dialog, stops the import
            // before the asset is added.
            if ((await proceed.ShowAsync()) != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        }
        string key;
        try { key = _document.AddAsset(bytes, file.Name); }
        catch (Exception ex) { await ShowImageErrorAsync($"Could not import {file.Name}: {ex.Message}"); return; }
        // The label shows only the file-name part of the key, while commit receives the full key.
        nameLabel.Text = Path.GetFileName(key);
        commit(key);
    }

    private async Task ExtractAsync(Rect canvasRect, IReadOnlyList<(double, double)>? outline)
    {
        // The kind is read once, so the kind and its display name stay consistent across the
        // awaits that follow.
        var kind = _extractKind;
        var name = ExtractedElement.Name(kind);
        try
        {
            var bg = LiveBackgroundFor(WorkingBoard);
            // Extraction needs a live background whose source is a BackgroundElement with an image
            // key.
            if (bg?.Source is not Sellaren.Layout.BackgroundElement source || source.Image is not { } bgKey)
            {
                StatusText.Text = $"No background image to extract a {name} from.";
                CancelExtractMode();
                return;
            }
            if (!_document.Assets.TryGetValue(bgKey, out var bgBytes) || bgBytes == null)
            {
                StatusText.Text = "Background image is not loaded.";
                CancelExtractMode();
                return;
            }
            // Only the pixel width and height are used, to map the canvas area into image pixels.
            var (imgW, imgH, _, _) = await Sellaren.WinUI.Rendering.BitmapCrop.GetImageSizeAsync(bgBytes);

            // The canvas rectangle is mapped through the background's placement and fit mode. A
            // zero width or height means the selection missed the image.
            var (px, py, pw, ph) = Sellaren.WinUI.Rendering.BitmapCropMapping.ToPixelRect(canvasRect.X, canvasRect.Y, canvasRect.Width, canvasRect.Height,
                bg.X, bg.Y, bg.Width, bg.Height, source.Fit, imgW, imgH);
            if (pw == 0 || ph == 0)
            {
                StatusText.Text = "Selected area is outside the background image.";
                CancelExtractMode();
                return;
            }
            var crop = new Windows.Graphics.Imaging.BitmapBounds { X = (uint)px, Y = (uint)py, Width = pw, Height = ph };
            byte[] png;
            if (outline == null)
                png = await  Sellaren.WinUI.Rendering.BitmapCrop.CropToPngAsync(bgBytes,  crop);
            else
            {
                // The outline points use the same mapping, but they are made relative to the
                // crop's top-left corner (px, py).
                var polygon = Sellaren.Layout.Editing.ExtractOutline.ToCropPixels(outline, bg.X, bg.Y, bg.Width, bg.Height, source.Fit, imgW, imgH, px, py);
                var (cutPng, filled) = await Sellaren.WinUI.Rendering.BitmapCrop.CropOutlineToPngAsync(bgBytes, crop, polygon);
                png = cutPng;
                // A filled count of zero means the polygon covers no image pixels. The check runs
                // before any asset is stored.
                if (filled == 0)
                {
                    StatusText.Text = "That outline encloses no pixels of the background image.";
                    CancelExtractMode();
                    return;
                }
            }
            var key = _document.AddAsset(png, $"extracted-{name}.png");
            string? litKey = null;
            // A lit cut is made only for kinds that take one and only when the board has a
            // background pair. It uses the same rectangle and outline as the unlit cut.
            if (ExtractedElement.TakesLitCut(kind) && TryGetBackgroundPair(WorkingBoard, out _, out var pair) && pair != null)
            {
                var (cutKey, _) = await CropFromSourceAsync(pair, canvasRect, outline);
                litKey = cutKey;
            }

            string? placement = null;
            // Masking runs only when the setting is on and both cuts are present in the assets. If
            // the mask comes back empty, Key is null, so the unmasked lit cut is kept and the note
            // explains why.
            if (litKey != null && _settings.MaskLitOnGrab && _document.Assets.TryGetValue(litKey, out var lit) && lit != null
                && _document.Assets.TryGetValue(key, out var unlit) && unlit != null)
            {
                var masked = await MaskLitAsync(litKey, lit, unlit, GrabMaskSettings);
                placement = masked.Note;
                litKey = masked.Key ?? litKey;
            }

            // The element's box is in image pixels. Its canvas window comes from the live photo
            // frame when there is one, and otherwise from the selected rectangle.
            var elementBox = new PhotoAnchor { X = px, Y = py, Width = pw, Height = ph };
            (double left, double top, double width, double height) window;
            if (TryGetLivePhotoFrame(WorkingBoard, out var frame))
                window = PhotoAnchorGeometry.DeriveBox(elementBox, in frame);
            else
                window = (canvasRect.X, canvasRect.Y, canvasRect.Width, canvasRect.Height);
            var element = ExtractedElement.Create(kind, key, litKey, new ElementBounds(window.left, window.top, window.width, window.height), elementBox, WorkingBoard);
            AddElements([element]);
            CancelExtractMode();
            StatusText.Text =
                (outline == null
                    ? $"Extracted {name}. {ExtractedElement.NextStep(kind)}"
                    : $"Cut a {name} out along the outline. {ExtractedElement.NextStep(kind)}")
                + (placement == null ? string.Empty : $" {placement}");
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Extract {name} failed: {ex.Message}";
            CancelExtractMode();
        }
    }

    private async Task<(string? Key, string Note)> MaskLitAsync(string litPath, byte[] litBytes, byte[] unlitBytes, LitMaskSettings settings, bool fromSolid = false)
    {
        // The pixel comparison runs on the thread pool so the UI thread is not blocked.
        var (masked, result) = await Task.Run(() => Sellaren.Layout.Editing.LitMaskPicture.Mask(litBytes, unlitBytes, settings, fromSolid));
        // An empty result stores nothing and returns a null key, so callers fall back to the
        // original lit picture.
        if (result.IsEmpty) return (null, "The lit and unlit pictures do not differ here, so the lit picture was left whole. " +
            "Mask the lit picture, under the lamp's pictures, can try a lower threshold.");
        var key = _document.AddAsset(masked!, Sellaren.Layout.Editing.LitMaskPicture.MaskedFileName(litPath));
        // LampShare is printed as a whole percentage; for example, 0.25 prints as about 25%.
        var note = $"The lit picture is masked to its light ({result.LampShare:P0} of the box).";
        if (result.IsNearlyAll)
            note += " Nearly all of the box changes between the two photographs, so the mask hides little; " +
                    "if the surround should not change, raise the threshold in Mask the lit picture.";
        return (key, note);
    }

    /// <summary>
    /// Returns null after showing the error when reading or storing fails. Otherwise it returns the
    /// key and whether the picture was keyed.
    /// </summary>
    private async Task<(string Key, bool Keyed)?> ImportPictureAsync(Windows.Storage.StorageFile file)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // Prepare may replace the bytes. When it keys the picture, the stored name changes, so
            // "lamp.jpg" becomes "lamp-keyed.png".
            bytes = Sellaren.Layout.Editing.SpriteKeying.Prepare(bytes, out bool keyed);
            var key = _document.AddAsset(bytes, keyed ? Path.GetFileNameWithoutExtension(file.Name) + "-keyed.png" : file.Name);
            return (key, keyed);
        }
        catch (Exception ex)
        {
            await ShowImageErrorAsync($"Could not import {file.Name}: {ex.Message}");
            return null;
        }
    }
}
