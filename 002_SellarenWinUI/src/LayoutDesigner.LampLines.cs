using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using MicrosoftFontWeights = Microsoft.UI.Text.FontWeights;

namespace Sellaren.WinUI;

/// <summary>
/// The editing surface of the layout designer: edit mode, element selection,
/// drag, resize, the arrange actions and the property panel. The window owns
/// the document and the renderer; this owns only what happens when you point
/// at the edit canvas, which is why it talks back through
/// <see cref="ILayoutDesignerHost"/> rather than holding a reference to the
/// window.
/// </summary>
internal sealed partial class LayoutDesigner
{
    private void AddLampLineRows(EditorElement vm, LampElement lamp)
    {
        // Read once, because the rows and the drag both follow an index into
        // it, and a second read of the list could disagree with what was drawn.
        var lines = lamp.Lines ?? [];
        // The lamp is about to be watched line by line, so lit ones may stop
        // being chased together: a drag below would write every spot and lose one.
        ClaimLampLines(vm.Id, lines.Count);
        ForgetLampLineRows();
        AddHint(
            $"Lit by {lines.Count} bulb{(lines.Count == 1 ? "" : "s")}, each fading its own patch of the " +
            "lit picture in. On the glass each line's spot is two rings: drag inside a spot to move it, " +
            "drag the filled handle on its outer ring to size it, and the hollow handle on its inner " +
            "ring to soften or harden its edge. Click a spot to pick its line. The picked line is shown " +
            "lit while this lamp is selected.");

        // IsChecked is set before the handlers below are attached, so building the box never calls
        // SetPreviewAllLampLines.
        var preview = new CheckBox
        {
            Content = "Preview all bulbs lit",
            IsChecked = _previewAllLampLines
        };
        ToolTipService.SetToolTip(preview,
            "Show every line's patch lit at once while this lamp is selected, to see the whole glass. " +
            "Only the editor shows it; playing the machine is unaffected.");
        preview.Checked += (_, _) => SetPreviewAllLampLines(true);
        preview.Unchecked += (_, _) => SetPreviewAllLampLines(false);
        PropertyHost.Children.Add(preview);
        for (var index = 0; index < lines.Count; index++)
        {
            // A copy for each pass, because the lambdas below all share one loop variable
            // otherwise, and would all see lines.Count by the time a row is used.
            var i = index;
            var line = lines[index];
            var label = $"Line {index + 1}";
            // Counted before the title goes in, so the frame takes everything from the title
            // through the remove button and nothing added before.
            var from = PropertyHost.Children.Count;

            // The line's title goes in with its rows, so the frame built below
            // takes both.
            PropertyHost.Children.Add(new TextBlock { Text = label, FontWeight = MicrosoftFontWeights.SemiBold });
            _host.AddLampBindingRow(vm, $"{label}: lamp", line.Lamp, picked =>
                CommitLine(vm, i, l => l with { Lamp = picked ?? LampChase.Unbound }));
            AddImagePickerRow(vm, $"{label}: lit picture (blank for the lamp's own)", line.OnImage, true,
                path => CommitLine(vm, i, l => l with { OnImage = path }));
            AddImagePickerRow(vm, $"{label}: mask", line.Mask, true,
                path => CommitLine(vm, i, l => l with { Mask = path }));
            AddLampLineSpotRow(vm, i, label, line.Spot);
            AddLampLineWarning(vm, i, line);
            var remove = new Button { Content = "Remove this line", HorizontalAlignment = HorizontalAlignment.Stretch };
            remove.Click += (_, _) => RemoveLampLine(vm, i);
            PropertyHost.Children.Add(remove);

            // Adds one frame, one spot box and one warning for this line, so each list's index
            // matches the line index.
            FrameLampLineRows(from, i);
        }

        AddHint(
            "Across and down are fractions of the lamp's box from 0 to 1, not pixels: 0.5, 0.5 is its " +
            "centre. Radius is a fraction of the box's shorter side. Feather is how much of the radius " +
            "the edge fades over, 0 for a hard disc and 1 for a glow from the centre. Numbers left off " +
            "keep their value. A blank spot means no spot, and a line with no spot and no mask lights " +
            "the whole picture. A mask is a picture the size of the lamp, black where the bulb's light " +
            "does not reach and white where it does, as MFME's lamp masks are; it wins over the spot.");
        AddAddLampLineRow(vm, lamp);
        // After every frame exists, so the picked line's frame is the one given the accent.
        HighlightLampLineFrames();
    }

    /// <summary>
    /// Shows every line's patch lit while the lamp is selected, to see the whole
    /// glass. Ignored while the property panel is being rebuilt.
    /// </summary>
    private void SetPreviewAllLampLines(bool on)
    {
        if (_suppressPropertyPanel) return;
        _previewAllLampLines = on;
        ApplyLampLinePreview();
    }

    /// <summary>
    /// Gives one line's rows a rounded frame. A frame, not a different label,
    /// because the eye picks a group out of a column of text before it reads a word.
    /// </summary>
    private void FrameLampLineRows(int first, int index)
    {
        var rows = new StackPanel { Spacing = 8 };
        // In with their own title, so the group reads as one unit rather than
        // as a heading over a line of controls.
        while (PropertyHost.Children.Count > first)
        {
            var child = PropertyHost.Children[first];
            PropertyHost.Children.RemoveAt(first);
            rows.Children.Add(child);
        }

        var frame = new Border
        {
            Child = rows,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6)
        };
        // Focus anywhere in the frame picks its line, without repainting the
        // panel around the control that took the focus.
        frame.GotFocus += delegate { SelectLampLine(index, bringIntoView: false); };
        // And a tap anywhere in it, even one a row's own control has handled.
        frame.AddHandler(UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SelectLampLine(index, bringIntoView: false)), true);
        PropertyHost.Children.Add(frame);
        _lampLineFrames.Add(frame);
    }

    private void HighlightLampLineFrames()
    {
        var accent = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentBrush"];
        var rest = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PanelBorderBrush"];
        // Frames are added one per line in line order, so frame i is line i's.
        for (var i = 0; i < _lampLineFrames.Count; i++)
            _lampLineFrames[i].BorderBrush = i == _selectedLampLine ? accent : rest;
    }

    /// <summary>A line's spot, as four numbers in its own box. The actual spot is dragged
    /// on the glass, where a reader using this has their eye.</summary>
    private void AddLampLineSpotRow(EditorElement vm, int index, string label, LampSpot spot)
    {
        var shown = LampSpotText.Format(spot);
        // Tag holds the text as last set from the document; ShowLampLineSpot sets it together with
        // Text.
        var box = new TextBox { Header = label + ": spot (across, down, radius, feather)", Text = shown, Tag = shown };
        ToolTipService.SetToolTip(box,
            "Four numbers, such as 0.3, 0.6, 0.15, 0.5. Or drag the spot on the glass, which fills " +
            "these in.");
        var spotBox = new LampSpotBox { owner = this, box = box, vm = vm, index = index, label = label };
        box.LostFocus += spotBox.OnLostFocus;
        // Enter commits without leaving the box; leaving it commits as well.
        box.KeyDown += spotBox.OnKeyDown;
        PropertyHost.Children.Add(box);
        _lampLineSpotBoxes.Add(box);
    }

    /// <summary>
    /// The likeliest mistake with a line, which is one that cannot show as one:
    /// without a spot or a mask the bulb lights the whole picture, and the lamp
    /// looks exactly as it did with one line. Said here, under the line's rows,
    /// with a button that gives it a starter spot.
    /// </summary>
    private void AddLampLineWarning(EditorElement vm, int index, LampPictureLine line)
    {
        var fix = new Button { Content = "Give it a spot", HorizontalAlignment = HorizontalAlignment.Stretch };
        fix.Click += (_, _) =>
        {
            // Committed first, then shown in the rows at once, since the panel is not redrawn
            // around the glass.
            CommitLine(vm, index, l => l with { Spot = LampPictureLines.StarterSpot });
            ShowLampLineSpot(index, LampPictureLines.StarterSpot);
            SelectLampLine(index, bringIntoView: false);
            StatusText.Text = $"Line {index + 1} has a small spot in the middle of the lamp. Drag it to " +
                              "where the bulb sits.";
        };
        var warning = new StackPanel { Spacing = 4 };
        warning.Children.Add(new TextBlock
        {
            Text = "This line lights the whole picture: it has no spot and no mask.",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"],
            Foreground = LampLineWarningBrush,
            TextWrapping = TextWrapping.Wrap
        });
        warning.Children.Add(fix);
        // Built for every line and only collapsed, so the list holds one warning per line and
        // ShowLampLineSpot can show or hide it by index without a rebuild.
        warning.Visibility = WholePicture(line.Spot, line.Mask) ? Visibility.Visible : Visibility.Collapsed;
        PropertyHost.Children.Add(warning);
        _lampLineWarnings.Add(warning);
    }

    /// <summary>Sets one line's spot row and its warning to the document's, after
    /// a drag on the glass or <c>Give it a spot</c>, without waiting for the panel
    /// to be redrawn around the glass. A no-op when no lamp's rows are the panel's.</summary>
    private void ShowLampLineSpot(int index, LampSpot spot)
    {
        if (index >= 0 && index < _lampLineSpotBoxes.Count)
        {
            var shown = LampSpotText.Format(spot);
            var box = _lampLineSpotBoxes[index];
            box.Tag = shown;
            box.Text = shown;
        }
        if (index >= 0 && index < _lampLineWarnings.Count && Primary is { } vm)
        {
            // Only the spot has just changed; the mask still comes from the document. A null or
            // empty mask both count as none.
            var mask = LampLine(vm, index)?.Mask;
            _lampLineWarnings[index].Visibility = WholePicture(spot, mask) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Both must be missing: a spot with an empty mask, or a mask with no spot, is not the whole
    /// picture.
    /// </summary>
    private static bool WholePicture(LampSpot? spot, string? mask) => spot is null && string.IsNullOrEmpty(mask);
    private static LampPictureLine? LampLine(EditorElement vm, int index) =>
        vm.Source is LampElement lamp && lamp.Lines is { } lines && index >= 0 && index < lines.Count
            ? lines[index]
            : null;

    /// <summary>A bulb that lights its own separate patch of the picture, fading in beside
    /// the others. Distinct from a lamp's blend layers, which mix colours behind one lens.</summary>
    private void AddAddLampLineRow(EditorElement vm, LampElement lamp)
    {
        var why = LampPictureLines.WhyNotAdd(lamp);
        // A lamp with no lines list and one with an empty list both get the first-time button and
        // hint.
        var first = lamp.Lines is not { Count: > 0 };
        var add = new Button
        {
            Content = first ? "Light by several bulbs..." : "Add another line",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = why is null
        };
        ToolTipService.SetToolTip(add, why ??
            "Give this lamp several bulbs, each lighting its own patch of the lit picture: MFME's " +
            "blended lamp. The lamp's binding becomes the first line's, and each new line starts as a " +
            "small spot in the middle, ready to be dragged.");
        add.Click += (_, _) => AddLampLine(vm);
        PropertyHost.Children.Add(add);
        if (first)
            AddHint(why ?? "For a picture lit by several bulbs behind one glass, such as a top box " +
                           "legend lit by a row of them. Each line fades its own patch of the lit " +
                           "picture in, with soft edges, so the glass brightens patch by patch rather " +
                           "than in rectangles. A lamp's blend lines are a different thing: they mix " +
                           "colours behind one lens.");
    }

    /// <summary>Turns a lamp lit by its own picture into one lit by several bulbs, the
    /// one already there becoming the first line, or adds a further line, and selects
    /// the new line so its rows are the panel's.</summary>
    private void AddLampLine(EditorElement vm)
    {
        if (vm.Source is not LampElement lamp) return;
        if (LampPictureLines.WhyNotAdd(lamp) is { } why) { StatusText.Text = why; return; }
        var became = lamp.Lines is not { Count: > 0 };
        var index = lamp.Lines?.Count ?? 0;
        // Set before the commit, so the panel rebuilt below frames and highlights the new line.
        _lampLineOwner = vm.Id;
        _selectedLampLine = index;
        CommitIf<LampElement>(vm, source => LampPictureLines.Add(source, null));
        // Always, even with no change to commit: the spot handles have to be
        // on the glass where the next line's spot is to be dragged.
        UpdatePropertyPanel();
        UpdateLampSpotEditing();
        StatusText.Text = became
            ? "This lamp is now lit by lines. Its binding became line 1's, with a small spot in the " +
              "middle: drag the spot on the glass to where that bulb sits, then add a line for each " +
              "further bulb."
            : $"Added line {index + 1}, a small spot in the middle. Pick its lamp and drag the spot to " +
              "where its light lands.";
    }

    private void RemoveLampLine(EditorElement vm, int index)
    {
        if (vm.Source is not LampElement { Lines: { } lines } || index < 0 || index >= lines.Count) return;
        // Read before the commit, which changes the count.
        var last = lines.Count == 1;
        CommitIf<LampElement>(vm, remove => LampPictureLines.Remove(remove, index));
        // A line removed above the picked one shifts it up, so the same line stays picked: picked
        // 3, remove 1, picked 2. Removing the picked line itself leaves the index where it is.
        if (index < _selectedLampLine) _selectedLampLine--;
        UpdatePropertyPanel();
        UpdateLampSpotEditing();
        StatusText.Text = last
            // Named, because the lamp's own binding is what it will be lit by
            // again if the last line was the one holding it.
            ? "The last line is gone: the lamp is lit as one again, by the lamp that line named."
            : $"Removed line {index + 1}.";
    }

    /// <summary>Changes one line, as one undo step.</summary>
    private void CommitLine(EditorElement vm, int index, Func<LampPictureLine, LampPictureLine> change) =>
        CommitIf<LampElement>(vm, lamp => LampPictureLines.Change(lamp, index, change));

    /// <summary>
    /// Elements not in the editor's list have index -1 and sort first; the sort is stable, so ties
    /// keep their selection order.
    /// </summary>
    private List<EditorElement> SelectedInPaintOrder() =>
        _selected.OrderBy(vm => _editorElements.IndexOf(vm)).ToList();

    internal bool CanMergeSelection()
    {
        if (!_editMode || _selected.Count < 2) return false;
        // The records are compared by count with the selection, so one element that is not a lamp
        // refuses the merge.
        var lamps = _selected.Select(vm => vm.ToRecord()).OfType<LampElement>().ToList();
        return lamps.Count == _selected.Count && LampMerge.WhyNot(lamps) is null;
    }

    internal bool CanSplitSelection()
    {
        if (!_editMode || _selected.Count != 1) return false;
        return _selected[0].Source is LampElement { Cells.Count: > 0 };
    }

    internal async Task MergeSelectedLampsAsync()
    {
        if (!_editMode)
        {
            StatusText.Text = "Enter Edit Mode to merge lamps.";
            return;
        }

        // Paint order, not click order, so the same selection always merges the same way.
        var selected = SelectedInPaintOrder();
        var members = selected.Select(vm => vm.ToRecord()).OfType<LampElement>().ToList();
        if (members.Count != selected.Count)
        {
            StatusText.Text = "Select only lamps to merge them.";
            return;
        }

        var why = LampMerge.WhyNot(members);
        if (why is not null)
        {
            StatusText.Text = why;
            return;
        }

        var result = LampMerge.Merge(members);
        var merged = result.Lamp;
        var artworkNote = string.Empty;
        if (result.MembersHadArtwork)
        {
            var (recut, note) = await RecutLampPicturesAsync(merged);
            // A null recut keeps the merged lamp as it came out of the merge, and the note is
            // still shown.
            merged = recut ?? merged;
            artworkNote = note;
        }
        ReplaceElements(members, [merged]);
        StatusText.Text = $"Merged {members.Count} lamps into one. {artworkNote}".TrimEnd();
    }

    internal async Task SplitSelectedLampAsync()
    {
        if (!_editMode)
        {
            StatusText.Text = "Enter Edit Mode to split a merged lamp.";
            return;
        }

        if (_selected.Count != 1
            || _selected[0].ToRecord() is not LampElement { Cells.Count: > 0 } merged)
        {
            StatusText.Text = "Select one merged lamp to split it.";
            return;
        }

        var parts = LampMerge.Split(merged).ToList();
        // Only the merged lamp's own lit or unlit picture calls for a recut; an empty path counts
        // as none.
        var headerArt = merged.OnImage is { Length: > 0 }
                        || merged.OffImage is { Length: > 0 };
        var artworkNote = string.Empty;
        if (headerArt)
        {
            // Parts are recut in order and the loop stops at the first that cannot be. With four
            // parts and the second failing, parts 3 and 4 stay as split, and the note is the
            // second's.
            for (var i = 0; i < parts.Count; i++)
            {
                var (recut, note) = await RecutLampPicturesAsync(parts[i]);
                parts[i] = recut ?? parts[i];
                artworkNote = note;
                if (recut is null) break;
            }
        }

        ReplaceElements([merged], parts);
        StatusText.Text = $"Split the merged lamp into {parts.Count} lamps. {artworkNote}".TrimEnd();
    }

    private void ReplaceElements(
        IReadOnlyList<LayoutElement> before,
        IReadOnlyList<LayoutElement> after)
    {
        var orderBefore = _editorElements.Select(vm => vm.Id).ToList();
        // The new elements take the lowest slot any replaced one held, or the end if none is
        // found. With order a, b, c, d and b, d replaced, the slot is 1, and a, c becomes a, new,
        // c.
        var insertAt = before
            .Select(element => orderBefore.IndexOf(element.Id))
            .Where(index => index >= 0)
            .DefaultIfEmpty(orderBefore.Count)
            .Min();
        var removed = before.Select(element => element.Id).ToHashSet();
        var orderAfter = orderBefore.Where(id => !removed.Contains(id)).ToList();
        orderAfter.InsertRange(
            Math.Min(insertAt, orderAfter.Count),
            after.Select(element => element.Id));
        var action = new ReplaceElementsAction(
            this,
            before.ToList(),
            after.ToList(),
            orderBefore,
            orderAfter);
        // Applied here and then pushed, so the merge or split is one undo step that restores both
        // the elements and their order.
        action.Redo();
        PushAction(action);
    }

    private void AddLampMergeItems(Microsoft.UI.Xaml.Controls.MenuFlyout flyout)
    {
        var merge = CanMergeSelection();
        var split = CanSplitSelection();
        // The separator goes in only when at least one of the two items follows it.
        if (!merge && !split) return;
        flyout.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        if (merge)
            flyout.Items.Add(Item("Merge Lamps", true, () => _ = MergeSelectedLampsAsync()));
        if (split)
            flyout.Items.Add(Item("Split Lamp", true, () => _ = SplitSelectedLampAsync()));
    }
    private void AddLampOverlayRows(EditorElement vm, LampElement lamp)
    {
        var overlay = lamp.Overlay;
        AddImagePickerRow(vm, "Mask picture (tints or dulls the lamp while lit)", overlay?.Image, true,
            path => CommitIf<LampElement>(vm, element => element with { Overlay = (element.Overlay ?? new LampOverlay()) with { Image = path } }));
        // Mode and strength mean nothing without a picture, so only the hint is shown.
        if (overlay is null || !overlay.HasImage)
        {
            AddHint("A mask is a picture laid over the lamp while it is lit, stretched to its box: " +
                    "white leaves the lamp as it is, grey dulls it and a colour tints it, as MFME's " +
                    "lamp masks do. The unlit lamp is never changed.");
            return;
        }
        AddCombo("Mask mode", Enum.GetValues<LampOverlayMode>(), overlay.Mode,
            mode => CommitIf<LampElement>(vm, element => element with { Overlay = (element.Overlay ?? new LampOverlay()) with { Mode = mode } }));
        AddSliderEditor("Mask strength", overlay.Strength, 0, 1, 0.05,
            value => CommitIf<LampElement>(vm, element => element with { Overlay = (element.Overlay ?? new LampOverlay()) with { Opacity = value } }));
        AddHint("Multiply tints or dulls the lit lamp by the picture's colours, as MFME does. Normal " +
                "lays the picture over the lamp at its own transparency. Strength 1 is the picture as " +
                "painted. Not drawn on a back-lit legend, a merged lamp drawn from colours, a lamp lit " +
                "by several bulbs or one mixing blend lines.");
    }
    private void AddLampSegmentDigitRows(EditorElement vm, LampSegmentDisplayElement led)
    {
        if (led.Digits.Count == 0) return;
        // No remembered digit gives 0. Clamped because the display may have fewer digits than when
        // it was remembered: 5 with four digits shows 3.
        var shown = Math.Clamp(_lampDigitShown.GetValueOrDefault(vm.Id), 0, led.Digits.Count - 1);
        var digits = Enumerable.Range(1, led.Digits.Count).ToArray();
        // The combo counts from 1 and the stored choice from 0.
        AddCombo("Digit to bind (1 is the leftmost)", digits, shown + 1, picked =>
        {
            _lampDigitShown[vm.Id] = picked - 1;
            UpdatePropertyPanel();
        });
        var digit = led.Digits[shown];
        for (var segment = 0; segment < 8; segment++)
        {
            // Copied for the same reason as the line index above: each binding row needs its own
            // segment.
            var slot = segment;
            _host.AddLampBindingRow(vm, LampSegmentDigits.SegmentNames[slot], LampSegmentDigits.Segment(digit, slot),
                picked => CommitIf<LampSegmentDisplayElement>(vm, element => element with
                {
                    Digits = LampSegmentDigits.WithSegment(element.Digits, shown, slot, picked)
                }));
        }
    }
    /// <summary>How close, in points, a tap must fall to a mark on the selected element,
    /// carried to the editor's chrome scale.</summary>
    private double SpotTolerance => 10.5 * EditorChromeScale;
    private EditorElement? SelectedLinedLamp()
    {
        // Only one selected lamp with lines and no chaser.
        return _editMode && _selected.Count == 1 && _selected[0].Source is LampElement { Lines.Count: > 0, Chaser: null }
            ? _selected[0]
            : null;
    }
}
