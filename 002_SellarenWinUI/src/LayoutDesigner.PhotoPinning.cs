using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// The board's own text for this switch, chosen from the switch list instead of typed. A cabinet's switch has
    /// one real name, and retyping it is exactly the unawareness that lets a button name a switch the machine
    /// never reports. Offered only when the board has names to offer.
    /// </summary>
    private void AddNamedInputRow(EditorElement vm, ButtonElement b)
    {
        // With no names from the board, no row is shown, and any Input already set stays as it is.
        if (_host.BoardNamedInputs(b.BoardIndex).Count == 0)
        {
            return;
        }
        var display = new Button
        {
            Content = string.IsNullOrEmpty(b.Input) ? "(none)" : b.Input,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        display.Click += (_, _) => OpenNamedInputPicker(vm, display);
        AddRow("Input", display);
        AddHint("The board's own name for the switch this button closes. Overrides the action above.");
    }

    /// <summary>
    /// The names the board states itself, behind a search box. A list of every input the machine has is long
    /// enough that scanning it for one line is the thing that does not happen.
    /// </summary>
    private void OpenNamedInputPicker(EditorElement vm, Button anchor)
    {
        // The board is read once, when the picker opens.
        var board = vm.Source.BoardIndex;
        var flyout = new Flyout
        {
            ShouldConstrainToRootBounds = false,
            AllowFocusOnInteraction = true,
        };
        var search = new TextBox { PlaceholderText = "Search input name" };
        // This picker exists to be typed into, so both the flyout and its search box take focus.
        search.AllowFocusOnInteraction = true;
        search.IsTabStop = true;
        var list = new StackPanel { Spacing = 2 };
        void Fill()
        {
            // The list is rebuilt on every keystroke from the board's filtered names.
            var found = _host.BoardNamedInputs(board, search.Text);
            list.Children.Clear();
            foreach (var name in found)
            {
                var row = new Button { Content = name, HorizontalAlignment = HorizontalAlignment.Stretch };
                row.Click += (_, _) =>
                {
                    // Records that are not buttons go through unchanged.
                    Commit(vm, r => r is ButtonElement btn ? btn with { Input = name } : r);
                    flyout.Hide();
                    // Rebuilding the panel refreshes the label on the display button.
                    UpdatePropertyPanel();
                };
                list.Children.Add(row);
            }
        }
        search.TextChanged += (_, _) => Fill();
        Fill();

        // The way back to typing a free-form expression: the board's list covers the inputs it states itself,
        // and a switch that will not close or a virtual switch does not appear there but is still expressible.
        var typeOwn = new Button { Content = "(none) - use the action", HorizontalAlignment = HorizontalAlignment.Stretch };
        typeOwn.Click += (_, _) =>
        {
            // A null Input shows as "(none)", and the button falls back to its action.
            Commit(vm, r => r is ButtonElement btn ? btn with { Input = null } : r);
            flyout.Hide();
            UpdatePropertyPanel();
        };

        var stack = new StackPanel { Spacing = 8, Width = 320 };
        stack.Children.Add(search);
        stack.Children.Add(new ScrollViewer { MaxHeight = 360, Content = list });
        stack.Children.Add(typeOwn);
        flyout.Content = stack;
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// The background picture the layout will render right now for this board: the one on the board itself, or
    /// else the only one shown anywhere.
    ///
    /// The anchor's coordinate system is stated in the artwork's own pixels.
    /// </summary>
    private EditorElement? LiveBackgroundFor(int board)
    {
        EditorElement? other = null;
        int shown = 0;
        foreach (var candidate in _editorElements)
        {
            if (candidate.Source is not BackgroundElement { Image: { } path })
            {
                continue;
            }
            // The picture counts only when the renderer is drawing it. One with no asset behind it, or with nothing
            // left to draw into, is not on the canvas at all, and an anchor against it would persist a number that
            // says where something sits when nothing does.
            if (_document.PixelSize(path) is null || candidate.Width <= 0 || candidate.Height <= 0)
            {
                continue;
            }
            // A picture on the same board wins at once, even if more pictures follow in the list.
            // Among several on the board, list order decides.
            if (candidate.Source.BoardIndex == board)
            {
                return candidate;
            }
            // Only the first live picture found off this board is kept. The count is there only to
            // tell whether it was the only one.
            other ??= candidate;
            shown++;
        }
        // With none on this board, a single picture elsewhere is the only one to register against; with several
        // there is no telling which.
        return shown == 1 ? other : null;
    }

    private bool TryGetLivePhotoFrame(int board, out PhotoFrame frame)
    {
        var background = LiveBackgroundFor(board);
        if (background?.Source is not BackgroundElement { Image: { } path } backdrop ||
            _document.PixelSize(path) is not (var ow, var oh))
        {
            frame = default;
            return false;
        }
        // The frame is built from the placed box and fit, plus the artwork's pixel size, so
        // anchors stay in image pixels.
        frame = PhotoAnchorGeometry.Frame(background.X, background.Y, background.Width, background.Height, backdrop.Fit, ow, oh);
        // A frame can be built and still not be usable. Callers then treat the board as having no
        // photo.
        return frame.IsUsable;
    }

    /// <summary>
    /// Carries every pinned element across the backdrop after the backdrop moves, resizes or re-fits.
    ///
    /// The correction direction matters: only elements that asked to follow are changed, and the backdrop's own
    /// geometry is never touched. Pinning someone else's element to a backdrop must not cost this one its place on
    /// the canvas.
    /// </summary>
    private void RefreshAnchoredFromPhoto()
    {
        bool anyMoved = false;
        foreach (var vm in _editorElements)
        {
            // A backdrop that carries an anchor of its own is still never moved here.
            if (vm.Source.PhotoAnchor is not { } anchor || vm.Source is BackgroundElement)
            {
                continue;
            }
            if (!TryGetLivePhotoFrame(vm.Source.BoardIndex, out var frame))
            {
                continue;
            }
            var (nx, ny, nw, nh) = PhotoAnchorGeometry.DeriveBox(anchor, frame);
            // An exact comparison, so the handles are redrawn only when a derived value really
            // differs.
            if (nx != vm.X || ny != vm.Y || nw != vm.Width || nh != vm.Height)
            {
                vm.X = nx;
                vm.Y = ny;
                vm.Width = nw;
                vm.Height = nh;
                anyMoved = true;
            }
        }
        if (anyMoved)
        {
            UpdateHandles();
        }
    }

    /// <summary>
    /// Registers the selected elements against the backdrop as it stands right now.
    ///
    /// Nothing moves when they are pinned, which is why this is a one-way commitment rather than a stored offset:
    /// the record keeps the photo's own pixels, so a later move is allowed to be a wholesale one.
    /// </summary>
    private void PinSelectionToPhoto()
    {
        var edits = new List<FormatEdit>();
        foreach (var vm in _selected)
        {
            // Elements with no live photo on their board are skipped without a message. The status
            // line counts only the ones that were pinned.
            if (vm.Source is BackgroundElement || !TryGetLivePhotoFrame(vm.Source.BoardIndex, out var frame))
            {
                continue;
            }
            var before = Capture(vm);
            var after = vm.Source with { PhotoAnchor = PhotoAnchorGeometry.AnchorFor(vm.X, vm.Y, vm.Width, vm.Height, frame) };
            // The same captured geometry is used as both before and after, because pinning moves
            // nothing.
            edits.Add(new FormatEdit(vm, vm.Source, after, before, before));
        }
        // When nothing could be pinned, this stops so that no empty undo step is pushed.
        if (edits.Count == 0)
        {
            return;
        }
        // All edits are applied first and then pushed as one composite action, so a single undo
        // reverts the whole selection.
        foreach (var edit in edits)
        {
            ApplyFormatEdit(edit, useBefore: false);
        }
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, edits));
        StatusText.Text = edits.Count == 1
            ? "Pinned to the photo - it now follows the background wherever it goes."
            : $"Pinned {edits.Count} elements to the photo - they now follow the background wherever it goes.";
    }

    private void UnpinSelectionFromPhoto()
    {
        var edits = new List<FormatEdit>();
        foreach (var vm in _selected)
        {
            // Unpinning needs no live frame, so it works even after the backdrop has gone.
            if (vm.Source.PhotoAnchor is null)
            {
                continue;
            }
            var before = Capture(vm);
            var after = vm.Source with { PhotoAnchor = null };
            edits.Add(new FormatEdit(vm, vm.Source, after, before, before));
        }
        if (edits.Count == 0)
        {
            return;
        }
        foreach (var edit in edits)
        {
            ApplyFormatEdit(edit, useBefore: false);
        }
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, edits));
        StatusText.Text = edits.Count == 1
            ? "Unpinned from the photo."
            : $"Unpinned {edits.Count} elements from the photo.";
    }

    /// <summary>
    /// Re-registers the pinned elements after a gesture moved, resized or re-fitted one of them.
    ///
    /// Both directions are covered in one pass: when the backdrop itself was among the changed elements, everything
    /// pinned follows it first, and each changed pinned element is then registered again where it now sits.
    /// </summary>
    private void SyncPhotoGeometry(IReadOnlyList<EditorElement> changed)
    {
        // The backdrop is handled first. That way pinned elements that moved in the same gesture
        // are registered again from the box it gave them.
        if (changed.Any(vm => vm.Source is BackgroundElement))
        {
            RefreshAnchoredFromPhoto();
        }
        foreach (var vm in changed)
        {
            if (vm.Source is BackgroundElement || vm.Source.PhotoAnchor is null)
            {
                continue;
            }
            if (!TryGetLivePhotoFrame(vm.Source.BoardIndex, out var frame))
            {
                continue;
            }
            // The source is assigned directly, with no undo entry of its own, because the gesture
            // that caused the change owns the undo.
            vm.Source = vm.Source with { PhotoAnchor = PhotoAnchorGeometry.AnchorFor(vm.X, vm.Y, vm.Width, vm.Height, frame) };
            // Only the primary element's text is shown in the panel, so only that one is refreshed
            // live.
            if (ReferenceEquals(vm, Primary) && _photoAnchorText is not null && vm.Source.PhotoAnchor is { } anchor)
            {
                _photoAnchorText.Text = DescribeAnchor(anchor);
            }
        }
    }

    private void AddPhotoAnchorRows(EditorElement vm)
    {
        // A backdrop is never pinned to itself by its own flag - moving it is the whole point - so the control is
        // offered for everything else, and only when there is a picture to anchor against.
        if (vm.Source is BackgroundElement || !TryGetLivePhotoFrame(vm.Source.BoardIndex, out _))
        {
            return;
        }

        var pin = new ToggleSwitch
        {
            Header = "Pinned to the photo",
            IsOn = vm.Source.PhotoAnchor is not null,
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(pin,
            "Registers the element against the backdrop photograph's own pixels, so moving or resizing the backdrop carries it along. " +
            "Nothing moves when it is pinned; what changes is what happens the next time the backdrop does.");
        PropertyHost.Children.Add(pin);

        var where = new TextBlock { Text = vm.Source.PhotoAnchor is { } anchor ? DescribeAnchor(anchor) : string.Empty, TextWrapping = TextWrapping.Wrap };
        var whereRow = new StackPanel
        {
            Spacing = 2,
            Visibility = vm.Source.PhotoAnchor is null ? Visibility.Collapsed : Visibility.Visible,
        };
        whereRow.Children.Add(new TextBlock { Text = "On the photo", Style = (Style)Application.Current.Resources["CaptionStyle"] });
        whereRow.Children.Add(where);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(whereRow,
            "Where this sits on the backdrop image, in that image's own pixels. It follows the element, so dragging the element re-registers it here.");
        PropertyHost.Children.Add(whereRow);
        // This is kept so that SyncPhotoGeometry can update the text while a drag is going on.
        _photoAnchorText = where;

        // The toggle acts on the whole selection, not just vm, and the panel is rebuilt so the
        // switch reflects the result.
        pin.Toggled += (_, _) =>
        {
            if (pin.IsOn)
            {
                PinSelectionToPhoto();
            }
            else
            {
                UnpinSelectionFromPhoto();
            }
            UpdatePropertyPanel();
        };
    }

    /// <summary>
    /// Invariant culture fixes the separators, and "0" rounds to whole pixels. For example, a width
    /// of 120.6 is shown as "121".
    /// </summary>
    private static string DescribeAnchor(PhotoAnchor anchor) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{anchor.Width:0} x {anchor.Height:0} px at {anchor.X:0}, {anchor.Y:0}");

    private void AddReelHoleRow(EditorElement vm, string? image)
    {
        // Without an image path, the cut button is not offered.
        if (image is not { Length: > 0 })
        {
            return;
        }
        // A single picture can be both the glass over the reels and the scene behind them, with a transparent
        // window per reel.
        var punch = new Button { Content = "Cut out the reel windows", HorizontalAlignment = HorizontalAlignment.Stretch };
        punch.Click += (_, _) => CutReelHolesAsync(vm);
        PropertyHost.Children.Add(punch);
        AddHint("Makes this picture see-through wherever a reel window lies under it, so it can sit over the reels as the reel glass. Move and size the reel windows first; the holes are cut where they are now.");
    }

    /// <summary>
    /// Punches the reel windows that lie under this picture out of it. The result is stored as a new asset, which
    /// the element then uses in place of the original.
    /// </summary>
    private async Task CutReelHolesAsync(EditorElement vm)
    {
        var source = vm.ToRecord();
        var (path, fit, box) = source switch
        {
            StaticImageElement image => (image.Image, image.Fit, ElementBounds.Of(image)),
            GlassOverlayElement { Fit: { } glassFit } glass => (glass.Image, glassFit, ElementBounds.Of(glass)),
            GlassOverlayElement glass => (glass.Image, ImageFit.Stretch, new ElementBounds(0, 0, _workingManifest.CanvasWidth, _workingManifest.CanvasHeight)),
            _ => (null, ImageFit.Stretch, default)
        };
        // Without a usable path or a loaded asset, the cut does nothing and shows no message.
        if (path is not { Length: > 0 } || !_document.Assets.TryGetValue(path, out var current) || current is null)
        {
            return;
        }
        // Every element goes in as a record. PictureHoles picks which of them are reel windows
        // lying under the picture.
        var reels = _editorElements.Select(e => e.ToRecord()).ToArray();
        // The hole test uses the resolved box. A glass overlay with no Fit is placed over the
        // whole canvas, stretched, whatever its own X, Y and size say.
        var holes = PictureHoles.ReelHolesUnder(reels, source with { X = box.X, Y = box.Y, Width = box.Width, Height = box.Height });
        if (holes.Count == 0)
        {
            StatusText.Text = "No reel window lies under this picture. Place the reel windows first.";
            return;
        }

        byte[]? edited;
        try
        {
            // The callback returns true only when Punch changed at least one pixel. A null result
            // is read below as "nothing left to cut".
            edited = await PngPixelEdit.EditAsync(current, (pixels, width, height) =>
                PictureHoles.Punch(pixels, width, height, fit, box, holes) > 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every failure except OutOfMemoryException ends up here. It is reported in the status
            // line and the element keeps its old picture.
            StatusText.Text = path + " could not be read to cut: " + ex.Message;
            return;
        }
        if (edited is null)
        {
            StatusText.Text = "The picture is already see-through over every reel window under it.";
            return;
        }

        // A new name rather than the original's: the same picture may be wanted unpunched on the board behind the
        // reels, and replacing it in place would punch that one too.
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.EndsWith("-reels", StringComparison.OrdinalIgnoreCase))
        {
            // Trims an earlier suffix so cutting an already cut picture again keeps one suffix.
            // For example, "glass-reels.png" gives the name "glass-reels", which becomes "glass"
            // and is stored as "glass-reels.png", not "glass-reels-reels.png".
            name = name[..^"-reels".Length];
        }
        // The element is pointed at the name AddAsset returns, not at the name asked for here.
        var stored = _document.AddAsset(edited, name + "-reels.png");
        CommitIf<LayoutElement>(vm, el => el switch
        {
            StaticImageElement image => image with { Image = stored },
            GlassOverlayElement glass => glass with { Image = stored },
            _ => el
        });
        UpdatePropertyPanel();

        // A glass drawn before the reels is cut and then hidden behind them, which is precisely the mistake this
        // exists to make easy to spot rather than one to make.
        var drawnBehindReels = _editorElements.Any(other => other.Source is ReelElement
            && _editorElements.IndexOf(other) > _editorElements.IndexOf(vm)
            && holes.Any(hole => hole.Bounds == ElementBounds.Of(other.ToRecord())));
        // Worked example: one hole gives "one reel window", and three give "3 reel windows".
        var count = holes.Count == 1 ? "one reel window" : $"{holes.Count} reel windows";
        StatusText.Text = drawnBehindReels
            ? $"Cut {count} out of the picture. Use Bring to Front so it draws over the reels."
            : $"Cut {count} out of the picture.";
    }
}
