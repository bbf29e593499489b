/*
 * Cuts pictures out of backdrop photos and stores them in layout elements, and runs the dialog
 * that masks a lit picture against its unlit one. Each crop from CropFromSourceAsync returns the
 * image and the rectangle it covered in the source photo, and that rectangle becomes the element's
 * PhotoAnchor. ExtractIntoAsync passes one element version through each job's apply function and
 * an optional finish step. It then sets the box, swaps the source and pushes one SlotExtractAction
 * holding snapshots from before and after. MaskLitPictureAsync decodes the picture pair off the UI
 * thread and redraws the previews as the controls change. After the dialog closes it checks the
 * element again before it commits a masked or solid lit asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using WinColor = Windows.UI.Color;
using WinPoint = Windows.Foundation.Point;
using WinRect = Windows.Foundation.Rect;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Holds a rectangle as integer left, top, right and bottom edges rather than as a position and
    /// a size.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>Cuts a lamp's dark picture, and its lit one where there is a lit
    /// backdrop, out of the backdrop photos again for the lamp's current box.</summary>
    private async Task<(LampElement Lamp, string Message)> RecutLampPicturesAsync(LampElement lamp)
    {
        // With no backdrop there is nothing to cut from, so the lamp comes back null and the
        // message explains what the caller shows instead.
        if (!TryGetBackgroundPair(lamp.BoardIndex, out var unlitSource, out var litSource))
            return (null, "The pictures were dropped: there is no backdrop photo to cut them from again, so the lamp is drawn as a panel.");

        var box = new WinRect(lamp.X, lamp.Y, lamp.Width, lamp.Height);
        // The tuple is the rectangle that was cut from the unlit photo, and it becomes the lamp's
        // anchor below.
        var (offImage, (x, y, w, h)) = await CropFromSourceAsync(unlitSource, box, null);
        if (offImage == null)
            return (null, "The pictures could not be cut for the new box.");

        // The dark picture is the default for both states, so a lamp with no lit backdrop uses the
        // same image lit and unlit.
        var onImage = offImage;
        if (litSource != null)
            onImage = (await CropFromSourceAsync(litSource, box, null)).Item1 ?? offImage;

        var anchor = new PhotoAnchor { X = x, Y = y, Width = w, Height = h };
        // The changes go on a copy made with `with`, so the lamp that was passed in is left
        // unchanged.
        var recut = lamp with { OffImage = offImage, OnImage = onImage };
        recut.PhotoAnchor = anchor;
        return (recut, litSource == null
            ? "Its picture was cut again from the photo."
            : "Its dark and lit pictures were cut again from the photos.");
    }

    /// <summary>Cuts each job's picture out of its source for the canvas box,
    /// applies it to the element and records the change as one undo step.</summary>
    private async Task ExtractIntoAsync(
        EditorElement target,
        IReadOnlyList<(ExtractSource Source, Func<LayoutElement, string, LayoutElement> Apply)> jobs,
        WinRect canvasRect,
        Func<LayoutElement, Task<(LayoutElement, string)>> finish,
        bool resizeToBox,
        string what)
    {
        try
        {
            // This snapshot is taken before anything is changed, so undo can restore the element's
            // earlier geometry.
            var before = Capture(target);
            var original = target.Source;
            var updated = original;
            PhotoAnchor anchor = null;

            // Jobs run in order, and each apply receives the version built by the jobs before it
            // together with the new cropped file.
            foreach (var (source, apply) in jobs)
            {
                var (file, (x, y, w, h)) = await CropFromSourceAsync(source, canvasRect, null);
                // A failed crop stops the extract before the target has been touched, so no undo
                // step is pushed and the status text is left as it was.
                if (file == null)
                    return;
                updated = apply(updated, file);
                // Only the first anchorable job whose backdrop is the board's live background
                // supplies the anchor, and later matches are ignored.
                if (source.Anchorable
                    && ReferenceEquals(source.Backdrop, LiveBackgroundFor(target.Source.BoardIndex))
                    && anchor == null)
                {
                    anchor = new PhotoAnchor { X = x, Y = y, Width = w, Height = h };
                }
            }

            string note = null;
            // The finish step may replace the element and can add a note to the status message.
            if (finish != null)
                (updated, note) = await finish(updated);

            if (resizeToBox)
            {
                target.X = canvasRect.X;
                target.Y = canvasRect.Y;
                // The box is at least 1 in each direction, so a drag 0 wide gives a width of 1.
                target.Width = Math.Max(1d, canvasRect.Width);
                target.Height = Math.Max(1d, canvasRect.Height);
            }

            // When an anchor exists and the live photo frame is known, the box taken from the
            // anchor replaces any resize to the drawn box.
            if (anchor != null)
            {
                // The anchor is set on a fresh copy, so `original`, which the undo action keeps,
                // does not gain it.
                var anchored = updated with { };
                anchored.PhotoAnchor = anchor;
                updated = anchored;
                if (TryGetLivePhotoFrame(target.Source.BoardIndex, out var frame))
                {
                    var box = PhotoAnchorGeometry.DeriveBox(anchor, ref frame);
                    target.X = box.Item1;
                    target.Y = box.Item2;
                    target.Width = box.Item3;
                    target.Height = box.Item4;
                }
            }

            // This snapshot is taken after every geometry change, so redo restores the final box.
            var after = Capture(target);
            target.Source = updated;
            RebuildElementControl(target);
            UpdateHandles();
            PushAction(new SlotExtractAction(this, target, before, after, original, updated));
            // The property panel shows the primary element, so it is refreshed only when that
            // element is the target.
            if (ReferenceEquals(target, Primary))
                UpdatePropertyPanel();
            StatusText.Text = note == null ? $"Extracted {what}." : $"Extracted {what}. {note}";
        }
        catch (Exception ex)
        {
            // Any exception in the extract ends up here and is shown only as its message in the
            // status bar.
            StatusText.Text = "Extract failed: " + ex.Message;
        }
    }

    private async Task ShowImportErrorAsync(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Image import failed",
            Content = message,
            CloseButtonText = "OK",
        };
        // A WinUI 3 ContentDialog needs a XamlRoot before it can be shown.
        dialog.XamlRoot = RootGrid.XamlRoot;
        await dialog.ShowAsync();
    }

    /// <summary>Shows the lit-mask dialog for an element with a lit and an unlit
    /// picture, then masks the lit picture or makes it solid again.</summary>
    private async Task MaskLitPictureAsync(EditorElement vm)
    {
        var (litName, unlitName) = LitPair(vm.Source);
        // Both asset names must resolve to bytes that are not null in the document, otherwise
        // there is nothing to compare.
        if (litName == null || unlitName == null
            || !_document.Assets.TryGetValue(litName, out var litBytes) || litBytes == null
            || !_document.Assets.TryGetValue(unlitName, out var unlitBytes) || unlitBytes == null)
        {
            StatusText.Text = "This element needs both a lit and an unlit picture to mask.";
            return;
        }

        (byte[] Pixels, int Width, int Height) lit, unlit;
        try
        {
            (lit, unlit) = await Task.Run(() => DecodeLitPair(litBytes, unlitBytes));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText.Text = "The pictures could not be read: " + ex.Message;
            return;
        }

        var hasSeeThrough = LitMask.HasSeeThrough(lit.Pixels);
        // The larger side is scaled to the preview size, but a small picture is never enlarged
        // more than four times.
        var scale = Math.Min(4d, LitMaskPreviewSize / Math.Max(lit.Width, lit.Height));
        var litImage = new Image { Width = lit.Width * scale, Height = lit.Height * scale, Stretch = Stretch.Uniform };
        var maskImage = new Image { Width = lit.Width * scale, Height = lit.Height * scale, Stretch = Stretch.Uniform };
        // The bitmaps are at the picture's own size, and the Image controls stretch them to the
        // scaled size.
        var litBitmap = new WriteableBitmap(lit.Width, lit.Height);
        var maskBitmap = new WriteableBitmap(lit.Width, lit.Height);
        litImage.Source = litBitmap;
        maskImage.Source = maskBitmap;

        var threshold = new Slider
        {
            Header = "Threshold: how much a pixel must change to count as light",
            Minimum = 1d,
            Maximum = 160d,
            StepFrequency = 1d,
            Value = Math.Clamp(_settings.LitMaskThreshold, 1, 160),
        };
        var feather = new Slider
        {
            Header = "Feather: pixels the edge fades out over",
            Minimum = 0d,
            Maximum = 24d,
            StepFrequency = 1d,
            Value = Math.Clamp(_settings.LitMaskFeather, 0, 24),
        };
        // The box starts ticked when the lit name already marks a masked picture, and it is shown
        // only if see-through pixels exist.
        var fromSolid = new CheckBox
        {
            Content = "Start from the whole picture",
            IsChecked = LitMaskPicture.IsMaskedName(litName),
            Visibility = hasSeeThrough ? Visibility.Visible : Visibility.Collapsed,
        };
        ToolTipService.SetToolTip(fromSolid, "The lit picture already has see-through parts. Ticked, they are ignored and the mask is worked out afresh (right after an earlier mask). Clear, the new mask is laid over them (right for a lamp cut out along an outline).");
        var found = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

        LitMaskSettings ReadSettings() => new LitMaskSettings
        {
            Threshold = (int)threshold.Value,
            Feather = (int)feather.Value,
        };

        // Every control change redraws both previews and the found text, and the first call fills
        // them before the dialog opens.
        void Refresh() => RenderLitMaskPreview(lit, unlit, ReadSettings(), fromSolid.IsChecked == true, litBitmap, maskBitmap, found);

        threshold.ValueChanged += (_, _) => Refresh();
        feather.ValueChanged += (_, _) => Refresh();
        fromSolid.Checked += (_, _) => Refresh();
        fromSolid.Unchecked += (_, _) => Refresh();
        Refresh();

        var previews = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12d };
        previews.Children.Add(Captioned("Lit, over the unlit picture", litImage));
        previews.Children.Add(Captioned("Mask (white shows)", maskImage));

        var panel = new StackPanel { Spacing = 10d, MinWidth = 420d };
        panel.Children.Add(new TextBlock
        {
            Text = "Only what changes between the unlit and the lit picture stays in the lit picture; the rest goes see-through, so the unlit picture shows round the glow.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(previews);
        panel.Children.Add(found);
        panel.Children.Add(threshold);
        panel.Children.Add(feather);
        panel.Children.Add(fromSolid);

        var dialog = new ContentDialog
        {
            Title = "Mask the lit picture",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Apply",
            SecondaryButtonText = hasSeeThrough ? "Make solid again" : string.Empty,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.XamlRoot = RootGrid.XamlRoot;

        var result = await dialog.ShowAsync();
        // None means the dialog was cancelled or dismissed.
        if (result == ContentDialogResult.None)
            return;
        // The element is looked up again by id, and nothing is applied if it is gone or its lit
        // picture changed while the dialog was open.
        if (!TryGetVm(vm.Id, out var current) || current == null || LitPair(current.Source).Item1 != litName)
            return;

        if (result == ContentDialogResult.Secondary)
        {
            // A null result means there were no see-through parts to remove.
            var solid = await Task.Run(() => SolidLitPicture(litBytes));
            if (solid == null)
            {
                StatusText.Text = "The lit picture is already solid.";
                return;
            }
            // The solid picture is added as a new asset, and the element is pointed at it.
            CommitSource(current, WithLit(current.Source, _document.AddAsset(solid, SolidFileName(litName))));
            UpdatePropertyPanel();
            StatusText.Text = "The lit picture is solid again: the whole box it was cut from shows when it lights.";
            return;
        }

        var settings = ReadSettings();
        var (maskedName, message) = await MaskLitAsync(litName, litBytes, unlitBytes, settings, fromSolid.IsChecked.GetValueOrDefault());
        // The clamped slider values are saved even if masking produced no picture.
        _settings.LitMaskThreshold = settings.ClampedThreshold;
        _settings.LitMaskFeather = settings.ClampedFeather;
        SaveSettings();
        // A null name means no masked picture was made, so only the message is shown.
        if (maskedName != null)
        {
            CommitSource(current, WithLit(current.Source, maskedName));
            UpdatePropertyPanel();
        }
        StatusText.Text = message;
    }
}
