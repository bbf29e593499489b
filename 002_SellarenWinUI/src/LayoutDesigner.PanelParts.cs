using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sellaren.Layout;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Editing;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    // -- Prize card and video screen rows ---------------------------------------

    /// <summary>Commits one prize card or video screen property of the element the panel
    /// shows as a single edit.</summary>
    private sealed partial class ElementPanelEdits
    {
        public LayoutDesigner designer;

        public EditorElement vm;

        /// <summary>
        /// An empty colour box clears the colour rather than storing an empty string.
        /// </summary>
        internal void CommitPrizeCardCaptionColour(string t) =>
            designer.CommitIf<PrizeCardElement>(vm, s => s with { CaptionColour = NullIfEmpty(t) });

        internal void CommitPrizeCardBorderColour(string t) =>
            designer.CommitIf<PrizeCardElement>(vm, s => s with { BorderColour = NullIfEmpty(t) });

        internal void CommitPrizeCardCornerRadius(double v) =>
            designer.CommitIf<PrizeCardElement>(vm, s => s with { CornerRadius = v });

        /// <summary>
        /// A negative source becomes 0.
        /// </summary>
        internal void CommitVideoSource(int v) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { Source = Math.Max(0, v) });

        internal void CommitVideoFit(ImageFit v) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { Fit = v });

        internal void CommitVideoScreenColour(string t) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { ScreenColour = NullIfEmpty(t) });

        internal void CommitVideoBezelColour(string t) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { BezelColour = NullIfEmpty(t) });

        internal void CommitVideoBezelThickness(double v) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { BezelThickness = v });

        internal void CommitVideoCornerRadius(double v) =>
            designer.CommitIf<VideoScreenElement>(vm, s => s with { CornerRadius = v });
    }

    // -- Font family combo --------------------------------------------------------

    /// <summary>
    /// An editable font family combo: a picked item, submitted text or the text left behind
    /// when focus goes elsewhere is one edit. "(default)" and an empty box mean no family.
    /// </summary>
    private sealed class FontFamilyCombo
    {
        public string? value;
        public LayoutDesigner owner = null!;
        public string? last;
        public Action<string?> commit = null!;
        public ComboBox combo = null!;

        internal bool Matches(string item) =>
            string.Equals(item, value, StringComparison.OrdinalIgnoreCase);

        internal void Apply(string? family)
        {
            var picked = NullIfEmpty(family);
            // The "(default)" item and an empty box both mean no family.
            if (string.Equals(picked, "(default)", StringComparison.OrdinalIgnoreCase))
                picked = null;
            // A picked item, a submitted text and the focus loss after them can all report the
            // same family. Comparing against the last committed value, ignoring case, keeps that
            // to one edit. Nothing commits while the panel is being filled.
            if (owner._suppressPropertyPanel || string.Equals(picked, last, StringComparison.OrdinalIgnoreCase))
                return;
            last = picked;
            commit(picked);
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a string, such as a cleared one, commits nothing.
            if (combo.SelectedItem is string item)
                Apply(item);
        }

        internal void OnTextSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args) =>
            Apply(args.Text);

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Focus moving into the open drop-down or another part of the combo is not the end of
            // the edit.
            if (combo.IsDropDownOpen || FocusIsWithin(combo))
                return;
            Apply(combo.Text);
        }
    }

    // -- Name and bounds -----------------------------------------------------------

    /// <summary>
    /// The name box shows each keystroke on the element, and the rename becomes one undoable
    /// change when the box loses focus. The bounds boxes set position and size, with a size
    /// of at least one.
    /// </summary>
    private sealed class ElementNameAndBounds
    {
        public LayoutDesigner owner = null!;
        public string? nameOnFocus;
        public EditorElement vm = null!;

        internal void OnNameGotFocus(object sender, RoutedEventArgs e)
        {
            nameOnFocus = owner._nameBox.Text;
        }

        internal void OnNameTextChanged(object sender, TextChangedEventArgs e)
        {
            // Filling the box while the panel loads must not write the name back to the element.
            if (owner._suppressPropertyPanel) return;
            vm.Name = owner._nameBox.Text;
        }

        internal void OnNameLostFocus(object sender, RoutedEventArgs e)
        {
            if (owner._suppressPropertyPanel) return;
            var name = owner._nameBox.Text;
            // An unchanged name pushes no undo entry.
            if (name == nameOnFocus) return;
            // The name was already written to the element on each keystroke, so the undo state is
            // the current capture with the name held at focus put back.
            var before = owner.Capture(vm) with { Name = nameOnFocus };
            owner.PushGeometryChange(new (EditorElement, MainWindow.Geom)[] { (vm, before) });
            // Taking the new name as the baseline keeps a second focus loss without typing from
            // pushing another undo entry.
            nameOnFocus = name;
        }

        internal void SetX(double v) => vm.X = v;

        internal void SetY(double v) => vm.Y = v;

        /// <summary>
        /// Sizes below one become one, so 0 or -5 gives 1.
        /// </summary>
        internal void SetWidth(double v) => vm.Width = Math.Max(1d, v);

        internal void SetHeight(double v) => vm.Height = Math.Max(1d, v);
    }

    // -- New skin from a face ----------------------------------------------------------

    /// <summary>
    /// The dialog that names a new skin after the face it starts from, refuses a name the
    /// designer cannot use, and copies each asset the source bundle holds into the document
    /// once, remembering where each copy went.
    /// </summary>
    private sealed class SkinFaceDialog
    {
        public LayoutDesigner owner = null!;
        public List<SourceFace> faces = null!;
        public ComboBox faceCombo = null!;
        public TextBox nameBox = null!;
        public string? previousLabel;
        public TextBlock errorBlock = null!;
        public Dictionary<string, string> oldToNew = null!;
        public LayoutBundle source = null!;

        internal void OnFaceChanged(object sender, SelectionChangedEventArgs args)
        {
            var face = faces[faceCombo.SelectedIndex];
            var typed = nameBox.Text.Trim();
            // The name follows the face only while the user has left it empty or still showing the
            // previous face's label, so a typed name is kept. Selecting all lets the next
            // keystroke replace the suggestion.
            if (string.IsNullOrEmpty(typed) || string.Equals(typed, previousLabel, StringComparison.OrdinalIgnoreCase))
            {
                nameBox.Text = face.Label;
                nameBox.SelectionStart = 0;
                nameBox.SelectionLength = nameBox.Text.Length;
            }
            previousLabel = face.Label;
        }

        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // Only the primary button is checked. Cancelling keeps the dialog open with the error
            // shown.
            if (args.Result != ContentDialogResult.Primary) return;
            var name = nameBox.Text.Trim();
            var error = owner.ValidateSkinName(name);
            if (error is not null)
            {
                errorBlock.Text = error;
                errorBlock.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Each source path is copied at most once. If two elements use "a/x.png", both get the
        /// path the first copy returned. Empty paths, and paths the bundle has no bytes for, come
        /// back unchanged.
        /// </summary>
        internal string CopyAsset(string oldPath)
        {
            if (string.IsNullOrEmpty(oldPath)) return oldPath;
            if (oldToNew.TryGetValue(oldPath, out var copied)) return copied;
            if (!source.Assets.TryGetValue(oldPath, out var bytes)) return oldPath;
            var added = owner._document.AddAsset(bytes, Path.GetFileName(oldPath));
            oldToNew[oldPath] = added;
            return added;
        }
    }

    // -- Lamp blend lines ------------------------------------------------------------

    /// <summary>Appends a blank blend line, bound to no lamp yet, to the lamp.</summary>
    private sealed class LampBlendLines
    {
        public LayoutDesigner owner = null!;
        public EditorElement vm = null!;

        internal void OnAddLine(object sender, RoutedEventArgs e)
        {
            owner.CommitIf<LampElement>(vm, source => source with
            {
                Blend = [.. source.Blend ?? Array.Empty<LampBlend>(), new LampBlend { Lamp = LampBinding.Named(string.Empty) }],
            });
            // The panel is rebuilt so the new line gets its own row.
            owner.UpdatePropertyPanel();
        }
    }

    /// <summary>One blend line's binding and colour. Picking no binding removes the line.</summary>
    private sealed class LampBlendLine
    {
        public int lineAt;
        public LampBlendLines lines = null!;

        internal void OnBindingPicked(LampBinding? picked)
        {
            lines.owner.CommitIf<LampElement>(lines.vm, source => source with
            {
                Blend = EditLine(source.Blend, lineAt, l => picked is not null ? l with { Lamp = picked } : null),
            });
            if (picked is null)
                lines.owner.UpdatePropertyPanel();
        }

        internal void OnColourChanged(string t)
        {
            lines.owner.CommitIf<LampElement>(lines.vm, source => source with
            {
                Blend = EditLine(source.Blend, lineAt, l => l with { LitColour = NullIfEmpty(t) }),
            });
        }
    }

    /// <summary>Selects a lamp picture line when its row is used.</summary>
    private sealed class LampLineSelection
    {
        public LayoutDesigner owner = null!;
        public int index;

        internal void Select()
        {
            // Selecting only on a change keeps repeated clicks on the same row from selecting it
            // again.
            if (owner._selectedLampLine != index)
                owner.SelectLampLine(index, false);
        }

        internal void OnActivated(object sender, RoutedEventArgs e) => Select();

        internal void OnPointerPressed(object sender, PointerRoutedEventArgs e) => Select();
    }

    /// <summary>
    /// The spot box of a lamp picture line: Enter or leaving the box reads up to four numbers
    /// and commits them as the line's spot, and the status line says what the spot now is.
    /// </summary>
    private sealed class LampSpotBox
    {
        public LayoutDesigner owner = null!;
        public TextBox box = null!;
        public EditorElement vm = null!;
        public int index;
        public string label = string.Empty;

        internal void Commit()
        {
            // Text equal to the box's Tag string commits nothing, as does any change made while
            // the panel is being filled.
            if (owner._suppressPropertyPanel || box.Text == box.Tag as string) return;
            var line = LampLine(vm, index);
            // The current spot is passed in, and on failure it is shown again, so the box goes
            // back to the committed value.
            if (!LampSpotText.TryParse(box.Text, line?.Spot, out var read, out var clamped))
            {
                owner.StatusText.Text = "Could not read that as numbers. Type up to four, such as 0.3, 0.6, 0.15, 0.5. The spot is unchanged.";
                owner.ShowLampLineSpot(index, line?.Spot);
                return;
            }
            owner.ShowLampLineSpot(index, read);
            owner.CommitLine(vm, index, source => source with { Spot = read });
            string status;
            if (read is not null)
            {
                // Clamped means some number was pulled into range. The status gives the ranges and
                // the value actually stored.
                status = clamped
                    ? "Across and down are fractions of the lamp's box from 0 to 1, not pixels, and a "
                      + $"radius is at most 2. {label}'s spot is now {LampSpotText.Format(read)}."
                    : label + ": " + DescribeSpot(read);
            }
            else
            {
                // A null result removes the spot. The message depends on whether the line has a
                // mask.
                var mask = line?.Mask;
                status = !string.IsNullOrEmpty(mask)
                    ? label + " has no spot; its mask says where its light lands."
                    : label + " has no spot or mask now, so it lights the whole picture.";
            }
            owner.StatusText.Text = status;
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e) => Commit();

        internal void OnKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key == VirtualKey.Enter)
            {
                Commit();
                args.Handled = true;
            }
        }
    }

    /// <summary>Sets the lamp's overlay picture; an empty path removes the overlay.</summary>
    private sealed partial class LampOverlayRow
    {
        public LayoutDesigner owner = null!;
        public EditorElement vm = null!;

        internal void OnOverlayPicked(string? path)
        {
            owner.CommitIf<LampElement>(vm, source => source with
            {
                Overlay = string.IsNullOrEmpty(path) ? null : (source.Overlay ?? new LampOverlay()) with { Image = path },
            });
            owner.UpdatePropertyPanel();
        }
    }
}
