using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Rendering;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;

namespace Sellaren.WinUI;

// The layout designer: grouping, alignment guides, artwork hit-testing, and the image rows of the
// property panel (buttons / lamps / static images / backgrounds) with their extract tools.
internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Clicking a grouped element selects its whole group. Only visible, selectable members count,
    /// and if none qualify the click changes nothing, not even the clicked element.
    /// </summary>
    internal void SelectWithGroup(EditorElement vm, bool additive)
    {
        var group = GroupContaining(vm.Id);
        if (group == null)
        {
            if (additive) ToggleSelect(vm); else SelectOnly(vm);
            return;
        }

        var members = _editorElements.Where(e => group.Contains(e.Id) && Selectable(e) && e.IsVisible).ToList();
        if (members.Count == 0) return;
        if (!additive)
        {
            _selected.Clear();
            _selected.AddRange(members);
            OnSelectionChanged();
            return;
        }

        // An additive click toggles the group as a unit. If any member is already selected, every
        // member is deselected, so a partly selected group clears rather than completing.
        if (members.Any(_selected.Contains)) foreach (var member in members) _selected.Remove(member);
        else foreach (var member in members) if (!_selected.Contains(member)) _selected.Add(member);
        OnSelectionChanged();
    }

    internal void RemoveFromGroups(string id)
    {
        bool removed = false;
        // |= does not short-circuit, so the id is removed from every group that holds it, not just
        // the first.
        foreach (var g in _groups) removed |= g.Remove(id);
        if (removed) PruneSmallGroups();
    }

    internal void ClearGroups() => _groups.Clear();

    /// <summary>
    /// A group left with zero or one member groups nothing, so it is dropped.
    /// </summary>
    private void PruneSmallGroups() => _groups.RemoveAll(g => g.Count < 2);

    internal void UpdateGroupingMenuState()
    {
        // Grouping needs two or more selected elements. Ungroup is offered as soon as any selected
        // element belongs to a group.
        bool enabled = _editMode && _selected.Count >= 2;
        bool ungroup = _editMode && _selected.Any(vm => GroupContaining(vm.Id) != null);
        MenuGroup.IsEnabled = enabled;
        MenuUngroup.IsEnabled = ungroup;
    }

    // Snaps a single dragged element against every other visible element.
    internal (double X, double Y) ApplyGuideSnap(EditorElement vm, double proposedX, double proposedY)
    {
        // Only a single-element drag snaps. A multi-element drag moves unsnapped and leaves the
        // guide lines as they were.
        if (_selected.Count != 1) return (proposedX, proposedY);
        var proposed = new ElementBounds(proposedX, proposedY, vm.Width, vm.Height);
        var others = _editorElements
            .Where(other => !ReferenceEquals(other, vm) && other.IsVisible)
            .Select(other => new ElementBounds(other.X, other.Y, other.Width, other.Height));
        var snap = AlignmentGuides.Snap(proposed, others, EditOverlay.Width, EditOverlay.Height, 6);
        // Guides are drawn even with snapping off, so alignment stays visible. Only the met flags
        // and the returned position honour the toggle.
        DrawGuides(snap.VerticalLine, snap.HorizontalLine);
        _guideMetX = _snapToGuides && snap.VerticalLine != null;
        _guideMetY = _snapToGuides && snap.HorizontalLine != null;
        return !_snapToGuides ? (proposedX, proposedY) : (snap.X, snap.Y);
    }

    private void DrawGuides(double? verticalX, double? horizontalY)
    {
        // Vertical takes pool slot 0 and horizontal takes the next free slot. Vertical only gives
        // required 1 (slot 0); both give 2 (slots 0 and 1); horizontal only uses slot 0.
        int required = (verticalX != null ? 1 : 0) + (horizontalY != null ? 1 : 0);
        EnsureGuideLines(required);
        // Collapses only the lines shown last time that are beyond the new count.
        for (int i = required; i < _activeGuideCount; i++) _guideLines[i].Visibility = Visibility.Collapsed;
        _activeGuideCount = required;
        int used = 0;
        double width = EditOverlay.Width, height = EditOverlay.Height;
        if (verticalX is double x)
        {
            var line = _guideLines[used++];
            line.X1 = x; line.X2 = x; line.Y1 = 0; line.Y2 = height;
            line.Visibility = Visibility.Visible;
        }
        if (horizontalY is double y)
        {
            var line = _guideLines[used];
            line.X1 = 0; line.X2 = width; line.Y1 = y; line.Y2 = y;
            line.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The pool only grows, and new lines start collapsed, so DrawGuides decides what shows.
    /// </summary>
    private void EnsureGuideLines(int count)
    {
        while (_guideLines.Count < count)
        {
            // Not hit-testable, so a guide under the cursor never steals a pick or a drag.
            var line = new Line { Stroke = GuideBrush, StrokeThickness = EditorChromeScale, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            // Always topmost: guides span every backdrop, so a layer-ordered canvas would cover
            // panels that live on later layers than the overlay.
            Canvas.SetZIndex(line, OverlayFurnitureZIndex);
            EditOverlay.Children.Add(line);
            _guideLines.Add(line);
        }
    }

    internal void ClearGuides()
    {
        foreach (var line in _guideLines) line.Visibility = Visibility.Collapsed;
        _activeGuideCount = 0;
    }

    internal void ResetGuideLines()
    {
        // Forgets the pooled lines, so the next EnsureGuideLines builds fresh ones on the overlay.
        _guideLines.Clear();
        _activeGuideCount = 0;
        ResetGridLines();
    }

    internal void OnGuideSnapToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not AppBarToggleButton toggle) return;
        _snapToGuides = toggle.IsChecked == true;
        _settings.SnapToGuides = _snapToGuides;
        SaveSettings();
    }

    internal List<Line> GuideLines => _guideLines;
    internal bool SnapToGuides { get => _snapToGuides; set => _snapToGuides = value; }

    internal void OnCabinetBuilt(Sellaren.Layout.LayoutManifest manifest)
    {
        RefreshMachineFilter(manifest);
        EnsureArtworkHitMasks();
    }

    // Kicks off a load for every picture in the manifest. Returns immediately; masks land as their
    // decodes complete, and until then a picture still hit-tests as its whole bounding box -- the
    // picker stays responsive on a large layout instead of waiting on every PNG. Deduplicated by
    // array identity, the same key _hitMasks uses.
    private void EnsureArtworkHitMasks()
    {
        foreach (string path in EditorHitTest.PicturePaths(_editorElements.Select(vm => vm.Source)))
        {
            // A path with no asset bytes has no mask to build and stays a bounding-box hit.
            if (!_document.Assets.TryGetValue(path, out byte[]? encoded) || encoded == null) continue;
            if (_hitMasks.TryGetValue(encoded, out _)) continue;
            // Add returns false when a load for these bytes is already in flight, so each array
            // has at most one decode running.
            if (!_hitMasksLoading.Add(encoded)) continue;
            _ = LoadHitMaskAsync(encoded);
        }
    }

    private async Task LoadHitMaskAsync(byte[] encoded)
    {
        try
        {
            // The decode runs off the UI thread itself (see PngPixelEdit.EditAsync), but the mask build
            // and the cache write belong here: picking is a snapshot on the UI thread, so publication
            // has to land there too.
            ArtworkHitMask? mask = null;
            await PngPixelEdit.EditAsync(encoded, (pixels, width, height) =>
            {
                mask = ArtworkHitMask.FromBgra(pixels, width, height);
                return false;  // nothing to write back
            });
            // Stays null if the decode never reached the callback; nothing is cached then.
            if (mask != null) _hitMasks.AddOrUpdate(encoded, mask);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
        {
            // A corrupt or undecodable file keeps its bounding-box hit area; to do better the picker
            // would have to refuse artwork it cannot read, which loses the common case for no safety.
        }
        finally
        {
            // Failed decodes are never cached, so once the loading mark is cleared, a later pick
            // retries them.
            _hitMasksLoading.Remove(encoded);
        }
    }

    // Hit-tests against elements that are actually visible. A hidden element's adorner is collapsed,
    // so an unfiltered pick would otherwise keep returning it with no visual feedback at all.
    private string? ElementUnderPoint(Point point) => ElementUnderPoint(point, _ => true);

    // The extract tools pick against a narrower set still: you can only grab from a backdrop, or from
    // something painted over one, so the rest would only shadow what you are aiming at.
    private string? ElementUnderPoint(Point point, Func<LayoutElement, bool> takes)
    {
        // Picking also starts loads for pictures added since the cabinet was built.
        EnsureArtworkHitMasks();
        var bounds = new ElementBounds(0, 0, _workingManifest.CanvasWidth, _workingManifest.CanvasHeight);
        var elements = _editorElements.Select(vm => vm.ToRecord()).ToList();
        return EditorHitTest.TopElementAt(elements, point.X, point.Y, bounds,
            element => _adornerById.TryGetValue(element.Id, out var a) && a.IsHitTestVisible && takes(element),
            path => _document.Assets.TryGetValue(path, out byte[]? encoded) && encoded != null && _hitMasks.TryGetValue(encoded, out var mask) ? mask : null);
    }

    private void AddBackgroundImageRows(EditorElement vm, Sellaren.Layout.BackgroundElement bg)
    {
        AddImagePickerRow(vm, "Image", bg.Image, allowClear: true, path => CommitBackgroundImage(vm, path));
        AddImagePickerRow(vm, "Lit twin (extract source)", bg.LitImage, allowClear: true,
            path => CommitIf<Sellaren.Layout.BackgroundElement>(vm, s => s with { LitImage = path }));
    }

    private void CommitBackgroundImage(EditorElement vm, string? path)
    {
        if (vm.Source is not Sellaren.Layout.BackgroundElement bg) return;
        Sellaren.Layout.ImageFit fit = bg.Fit;
        // Only a Stretch fit with a new image is reconsidered. Clearing the image, or any other
        // fit, keeps the current fit.
        if (fit == Sellaren.Layout.ImageFit.Stretch && path != null)
        {
            // An unreadable file keeps Stretch: there is nothing certain to decide from without its dimensions.
            if (_document.PixelSize(path) is (int aw, int ah)
                && !NaturalArtworkSize.IsTrueToShape(vm.Width / aw, vm.Height / ah))
            {
                fit = Sellaren.Layout.ImageFit.Fit;
            }
        }
        CommitIf<Sellaren.Layout.BackgroundElement>(vm, s => s with { Image = path, Fit = fit });
        // Reports only when the fit was switched, so a plain image change stays silent.
        if (fit != bg.Fit)
        {
            StatusText.Text = "Artwork changed. It is a different shape from the backdrop, so it is fitted inside it rather than stretched; choose Fill under Fit to stretch it.";
        }
    }

    private void AddStaticImageRows(EditorElement vm, Sellaren.Layout.StaticImageElement img)
    {
        // When the user picks a new static/button image, snap the bounding box to the image's
        // natural size.
        AddImagePickerRow(vm, "Image", img.Image, allowClear: true, path =>
        {
            CommitIf<Sellaren.Layout.StaticImageElement>(vm, s => s with { Image = path });
            // The box snap runs after the image commit and pushes its own geometry change. A clear
            // passes null, and the box is left alone.
            SnapSpriteBoxToImage(vm, path);
        });
    }

    private void AddButtonImageRows(EditorElement vm, Sellaren.Layout.ButtonElement b)
    {
        AddImagePickerRow(vm, "On image", b.OnImage, allowClear: true,
            path => { CommitIf<ButtonElement>(vm, s => s with { OnImage = path }); SnapSpriteBoxToImage(vm, path); },
            (src, p) => src is ButtonElement bb ? bb with { OnImage = p } : src);
        AddImagePickerRow(vm, "Off image", b.OffImage, allowClear: true,
            path => { CommitIf<ButtonElement>(vm, s => s with { OffImage = path }); SnapSpriteBoxToImage(vm, path); },
            (src, p) => src is ButtonElement bb ? bb with { OffImage = p } : src);
    }

    private void AddLampImageRows(EditorElement vm, Sellaren.Layout.LampElement l)
    {
        AddImagePickerRow(vm, "On image", l.OnImage, allowClear: true,
            path => { CommitIf<LampElement>(vm, s => s with { OnImage = path }); SnapSpriteBoxToImage(vm, path); },
            (src, p) => src is LampElement ll ? ll with { OnImage = p } : src);
        AddImagePickerRow(vm, "Off image", l.OffImage, allowClear: true,
            path => { CommitIf<LampElement>(vm, s => s with { OffImage = path }); SnapSpriteBoxToImage(vm, path); },
            (src, p) => src is LampElement ll ? ll with { OffImage = p } : src);
    }

    // Resizes the element's bounding box to its image's natural box, as one undoable geometry change.
    private void SnapSpriteBoxToImage(EditorElement vm, string? path)
    {
        // No path, an unreadable file, or no natural box from Fit leaves the element untouched,
        // with no undo entry.
        if (NaturalBox(vm, path) is not ElementBounds box) return;
        // Captured before ApplyBox so undo restores the previous geometry.
        var geoms = new[] { (vm, Capture(vm)) };
        ApplyBox(vm, box);
        PushGeometryChange(geoms);
        StatusText.Text = "Box snapped to the image's natural size, so it matches the background it was cut from.";
    }

    private ElementBounds? NaturalBox(EditorElement vm, string? path)
    {
        if (path == null || _document.PixelSize(path) is not (int aw, int ah)) return null;
        var elements = _editorElements.Select(element => element.ToRecord()).ToList();
        int boardIndex = vm.Source.BoardIndex;
        ElementBounds? seat = null;
        // The seat box is used only while seats are focused and the board's seat box has a
        // positive size.
        if (_focusSeats.Count > 0 && SeatFocus.Boxes(elements).TryGetValue(boardIndex, out var seatBox) &&
            seatBox.Width > 0 && seatBox.Height > 0)
        {
            seat = new ElementBounds(seatBox.X, seatBox.Y, seatBox.Width, seatBox.Height);
        }

        var (scaleX, scaleY) = NaturalArtworkSize.PhotoScale(elements, _document.PixelSize, boardIndex, seat);
        // A seat can feed the photo scale without a focused board. The target area is the seat
        // only when a board is focused too; otherwise it is the whole canvas.
        var target = _focusBoard.HasValue && seat != null
            ? seat.Value
            : new ElementBounds(0, 0, _workingManifest.CanvasWidth, _workingManifest.CanvasHeight);
        return NaturalArtworkSize.Fit(new ElementBounds(vm.X, vm.Y, vm.Width, vm.Height), aw, ah, scaleX, scaleY, target.Width, target.Height);
    }

    private static void ApplyBox(EditorElement vm, ElementBounds box)
    {
        vm.X = box.X; vm.Y = box.Y; vm.Width = box.Width; vm.Height = box.Height;
    }

    private bool CanSizeSelectionToArtwork() => _selected.Exists(HasSizableArtwork);

    // Sizes the selected elements to their artwork's natural box.
    internal void SizeSelectionToArtwork()
    {
        // Every resized element goes into one list, so the whole selection undoes as a single
        // step.
        var changed = new List<(EditorElement, MainWindow.Geom)>();
        foreach (var vm in _selected)
        {
            if (NaturalBox(vm, NaturalArtworkSize.ArtworkOf(vm.Source)) is not ElementBounds box) continue;
            changed.Add((vm, Capture(vm)));
            ApplyBox(vm, box);
        }
        // Nothing resized means no undo entry is pushed.
        if (changed.Count == 0)
        {
            StatusText.Text = "Nothing in the selection has artwork of a different size to take.";
            return;
        }
        PushGeometryChange(changed);
        StatusText.Text = changed.Count == 1 ? "Sized the element to its artwork." : $"Sized {changed.Count} elements to their artwork.";
    }

    // commit receives the chosen asset path (or null for a clear). If extractApply is supplied,
    // the Extract button uses it to build a new element of the same concrete type
    // (e.g. ButtonElement with the new On image) instead of mutating an existing LayoutElement.
    private void AddImagePickerRow(EditorElement vm, string header, string? currentPath,
        bool allowClear, Action<string?> commit, Func<LayoutElement, string, LayoutElement>? extractApply = null)
    {
        var nameLabel = new TextBlock { Text = currentPath != null ? System.IO.Path.GetFileName(currentPath) : "(none)", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, Opacity = 0.7 };
        var browse = new Button { Content = "Browse...", Padding = new Thickness(8, 4, 8, 4), MinWidth = 0 };
        browse.Click += (_, _) => _ = ImportBackgroundAsync(nameLabel, commit);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(browse);
        if (extractApply != null) row.Children.Add(BuildExtractButton(vm, extractApply));
        row.Children.Add(nameLabel);
        if (allowClear)
        {
            var clear = new Button { Content = "Clear", Padding = new Thickness(8, 4, 8, 4), MinWidth = 0 };
            // While the property panel is suppressed, Clear neither relabels nor commits.
            clear.Click += (_, _) => { if (_suppressPropertyPanel) return; nameLabel.Text = "(none)"; commit(null); };
            row.Children.Add(clear);
        }
        AddRow(header, row);
    }

    /// <summary>"Extract" drop-down button: a single source gets its Grab and Draw-a-box items directly;
    /// several fold into per-source submenus. The menu is rebuilt each time it opens.</summary>
    private DropDownButton BuildExtractButton(EditorElement vm, Func<LayoutElement, string, LayoutElement> extractApply)
    {
        var flyout = new MenuFlyout();
        var button = new DropDownButton
        {
            Content = "Extract",
            Padding = new Thickness(8, 4, 8, 4), MinWidth = 0,
            Flyout = flyout,
        };
        // Rebuilt on each open, so the sources reflect the backdrops as they are now.
        flyout.Opening += (_, _) => PopulateExtractFlyout(flyout, vm, extractApply);
        return button;
    }

    private void PopulateExtractFlyout(MenuFlyout flyout, EditorElement vm, Func<LayoutElement, string, LayoutElement> extractApply)
    {
        flyout.Items.Clear();
        var sources = EnumerateExtractSources();
        if (sources.Count == 0)
        {
            flyout.Items.Add(new MenuFlyoutItem { Text = "Load a background image first", IsEnabled = false });
            return;
        }
        // With one source, the menu lists its Grab and Draw-a-box items directly, with no
        // submenus.
        if (sources.Count == 1)
        {
            var only = sources[0];
            var grab = new MenuFlyoutItem { Text = "Grab what is under this element" };
            grab.Click += (_, _) => ExtractIntoSlotUnderElementAsync(vm, only, extractApply);
            flyout.Items.Add(grab);
            var marquee = new MenuFlyoutItem { Text = "Draw a box..." };
            marquee.Click += (_, _) => BeginMarqueeExtract(vm, "into slot", c => RunSlotExtractAsync(vm, only, c, extractApply, resizeToBox: true));
            flyout.Items.Add(marquee);
            return;
        }
        var grabMenu = new MenuFlyoutSubItem { Text = "Grab what is under this element, from" };
        var marqueeMenu = new MenuFlyoutSubItem { Text = "Draw a box, from" };
        foreach (var source in sources)
        {
            var captured = source;
            var grabItem = new MenuFlyoutItem { Text = captured.Label };
            grabItem.Click += (_, _) => ExtractIntoSlotUnderElementAsync(vm, captured, extractApply);
            grabMenu.Items.Add(grabItem);
            var marqueeItem = new MenuFlyoutItem { Text = captured.Label };
            marqueeItem.Click += (_, _) => BeginMarqueeExtract(vm, "into slot", c => RunSlotExtractAsync(vm, captured, c, extractApply, resizeToBox: true));
            marqueeMenu.Items.Add(marqueeItem);
        }
        flyout.Items.Add(grabMenu);
        flyout.Items.Add(marqueeMenu);
    }
}
