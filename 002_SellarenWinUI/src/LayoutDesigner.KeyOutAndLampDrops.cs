/*
 * Adds editing tools to the layout designer's property panel and cabinet canvas. These are a
 * dropdown that extracts an element's off and lit pictures from the background photographs, and a
 * colour-key panel that turns a flat backing colour see-through in every picture an element has.
 * Announced lamps can also be dragged onto elements, onto empty canvas, or onto Inspector rows.
 * Lamp drags share the _draggingLamp field: BeginLampDrag sets it, and the canvas and row drop
 * handlers clear it before binding, so a finished drag cannot be reused by a later drop. Smaller
 * helpers check new skin names, read a profile's declared ROM hash and copy shipped notes into
 * internal storage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Dialogs;
using Sellaren.WinUI.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Puts a dropdown button row in the property panel; its menu is rebuilt each time it opens, so
    /// it reflects the background pair and settings of that moment rather than those when the panel
    /// was built.
    /// </summary>
    private void AddBothStatesExtractRow(
        EditorElement vm,
        Func<LayoutElement, string, LayoutElement> applyOff,
        Func<LayoutElement, string, LayoutElement> applyOn)
    {
        var flyout = new MenuFlyout();
        DropDownButton extractButton = new DropDownButton
        {
            Content = "Extract on + off",
            Padding = new Thickness(8, 4, 8, 4),
            MinWidth = 0,
            Flyout = flyout
        };
        // Because the items are built in Opening, a background loaded after the panel was drawn is
        // picked up without redrawing the panel.
        flyout.Opening += (_, _) => PopulateBothStatesFlyout(flyout, vm, applyOff, applyOn);
        AddRow("Extract from photo", extractButton);
    }

    /// <summary>
    /// Fills the menu from scratch: a disabled notice when there is no background pair, otherwise
    /// the grab and box commands and the masking toggle. applyOff and applyOn are passed unchanged
    /// to RunBothStatesExtractAsync.
    /// </summary>
    private void PopulateBothStatesFlyout(
        MenuFlyout flyout, EditorElement vm,
        Func<LayoutElement, string, LayoutElement> applyOff,
        Func<LayoutElement, string, LayoutElement> applyOn)
    {
        // Clearing first keeps items from piling up across repeated openings.
        flyout.Items.Clear();

        // off and on are captured by the click handlers below, so a command uses the pair found
        // when the menu opened.
        if (!TryGetBackgroundPair(vm.Source.BoardIndex, out ExtractSource? off,
                out ExtractSource? on))
        {
            flyout.Items.Add(new MenuFlyoutItem
            {
                Text = "Load a background image first",
                IsEnabled = false
            });
            return;
        }
        // Without a lit twin the commands still run, with a null lit source; this notice only
        // tells the user.
        if (on == null)
        {
            flyout.Items.Add(new MenuFlyoutItem
            {
                Text = "No lit twin set - will fill OFF only",
                IsEnabled = false
            });
        }

        MenuFlyoutItem grab = new MenuFlyoutItem { Text = "Grab what is under this element" };
        // The crop is the element's own box, and resizeToBox false keeps its size; the task is
        // discarded so the click handler does not wait on it.
        grab.Click += (_, _) => _ = RunBothStatesExtractAsync(vm, off, on,
            new Rect(vm.X, vm.Y, vm.Width, vm.Height), applyOff, applyOn, resizeToBox: false);
        flyout.Items.Add(grab);

        MenuFlyoutItem marquee = new MenuFlyoutItem { Text = "Draw a box..." };
        // The box path hands over the rectangle the user draws as the crop and lets the element
        // take that box's size.
        marquee.Click += (_, _) => BeginMarqueeExtract(vm, "on + off", crop =>
            RunBothStatesExtractAsync(vm, off, on, crop, applyOff, applyOn, resizeToBox: true));
        flyout.Items.Add(marquee);

        flyout.Items.Add(new MenuFlyoutSeparator());
        ToggleMenuFlyoutItem mask = new ToggleMenuFlyoutItem
        {
            Text = "Mask the lit picture to its light",
            IsChecked = _settings.MaskLitOnGrab,
            // A spare twin without a Lit picture has no light source, so masking it would blank
            // the picture outright.
            IsEnabled = on != null
        };
        ToolTipService.SetToolTip(mask,
            "Keep only what changes between the lit and unlit photographs in the lit " +
            "picture, so the unlit photograph shows round the glow instead of the " +
            "whole box brightening.");
        // The choice is saved as soon as it is toggled and applies to the next grab.
        mask.Click += (_, _) =>
        {
            _settings.MaskLitOnGrab = mask.IsChecked;
            SaveSettings();
            StatusText.Text = mask.IsChecked
                ? "The next grab masks the lit picture to its light."
                : "The next grab keeps the whole lit box.";
        };
        flyout.Items.Add(mask);
    }

    /// <summary>
    /// Tells the user, in a dialog, why a picture or an import could not be used.
    /// </summary>
    private async Task ShowImageErrorAsync(string message)
    {
        // OwnerWindow is taken with !, so this needs the designer to be hosted in a window that
        // has content.
        ContentDialog dialog = new ContentDialog
        {
            XamlRoot = this._host.OwnerWindow!.Content.XamlRoot,
            Title = "That picture cannot be used here",
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// A bundle's faces as shown to the user when it is being named: the drawn base face
    /// first, then each skin, falling back to the base face's canvas size and colour where
    /// the skin sets none of its own.
    /// </summary>
    private static List<SourceFace> BuildSourceFaceList(LayoutBundle source)
    {
        // The base face comes first under the reserved drawn-skin name, with the manifest's own
        // elements, canvas size and colour.
        var faces = new List<SourceFace>
        {
            new(LayoutDesigner.DrawnSkinName, source.Manifest.Elements,
                source.Manifest.CanvasWidth, source.Manifest.CanvasHeight,
                source.Manifest.BackgroundColour)
        };
        foreach (LayoutSkin skin in source.Manifest.Skins)
        {
            // A skin whose name is blank is shown by its Id instead.
            string name = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name!;
            faces.Add(new SourceFace(name, skin.Elements,
                skin.CanvasWidth ?? source.Manifest.CanvasWidth,
                skin.CanvasHeight ?? source.Manifest.CanvasHeight,
                skin.BackgroundColour ?? source.Manifest.BackgroundColour));
        }
        return faces;
    }

    /// <summary>
    /// Returns the message to show, or null when the name may be used. Names that differ only in
    /// case count as the same, both against the reserved base-face name and against existing skins.
    /// </summary>
    private string? ValidateSkinName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Please enter a name for the new skin.";
        }
        if (string.Equals(name, DrawnSkinName, StringComparison.OrdinalIgnoreCase))
        {
            return "\"Classic\" is reserved for the base face.";
        }
        // Needs _workingManifest to be set; a skin with a null Name never matches.
        if (this._workingManifest!.Skins.Any(s =>
            string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return "A cabinet style with this name already exists.";
        }
        return null;
    }

    /// <summary>The declared ROM hash from an integration profile associated with this cabinet.</summary>
    private static string? GetDeclaredRomSha256(string? profileJson)
    {
        // A missing profile and one that fails to parse give the same answer: null.
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return null;
        }
        try
        {
            return RomProfileJson.Deserialize(profileJson).DeclaredRomSha256;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Passes the element and the name-mapping function straight to ElementAssets.Remap.
    /// </summary>
    private static LayoutElement RemapElementAssets(LayoutElement element, Func<string, string> remap) =>
        ElementAssets.Remap(element, remap);

    /// <summary>
    /// Offers an imported skin's notes when it was adopted in the course of another import.
    /// </summary>
    private async Task OfferImportNotesAsync(
        string sourcePath, string importedFaceLabel,
        string? srcSha, string? curSha)
    {
        // Notes are looked for in the folder that holds the imported file, resolved to a full path
        // first.
        string sourceDir = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
        List<string> found = ImportedNotesDiscovery.ImportedNotes(sourceDir);
        // With no notes found, nothing is offered.
        if (found.Count == 0)
        {
            return;
        }
        // The host's offer is shown with the first found note and a compatibility text built from
        // the two hashes; the callback reports a note that could not be opened. Declining stops
        // before anything is copied.
        bool confirmed = await this._host.OfferManual!(
            Sellaren.Layout.Editing.ElementAssets.ProfileCompatibilityNote(
                srcSha!, curSha, song =>
                    _ = ShowImageErrorAsync(
                        "The shipped instructions could not be opened: " + song)),
            null, found[0], true);
        if (!confirmed)
        {
            return;
        }
        // Accepted notes go into a manuals folder under internal storage; CreateDirectory leaves
        // an existing folder as it is.
        string manualDir = Path.Combine(
            _host.OwnerWindow.Storage.InternalStoragePath, "manuals");
        Directory.CreateDirectory(manualDir);
        foreach (string manual in found)
        {
            // Each note is first aimed at its own file name; a file already there counts as the
            // same note only when its length and hash both match the source.
            string dest = Path.Combine(manualDir, manual + ".pdf");
            bool exists = false;
            if (System.IO.File.Exists(dest))
            {
                FileInfo info = new FileInfo(dest);
                exists = info.Length == System.IO.File.ReadAllBytes(Path.Combine(sourceDir, manual + ".pdf")).Length
                    && ImportedNotesDiscovery.HashesMatch(
                        p => ImportedNotesDiscovery.HashesMatch(p, File.ReadAllBytes),
                        Path.Combine(sourceDir, manual + ".pdf"), dest, File.ReadAllBytes);
                // A different file holds the name, so the copy is named after the imported face
                // and numbered until the name is free or holds the same content. For example, face
                // "Red Door" with "Red Door.pdf" and "Red Door (2).pdf" both taken by other files
                // lands as "Red Door (3).pdf".
                if (!exists)
                {
                    string selected = importedFaceLabel;
                    string safe = SanitiseFileName(selected);
                    dest = Path.Combine(manualDir, safe + ".pdf");
                    for (int n = 2; File.Exists(dest) && !ImportedNotesDiscovery.HashesMatch(
                            p => ImportedNotesDiscovery.HashesMatch(p, File.ReadAllBytes),
                            Path.Combine(sourceDir, manual + ".pdf"), dest, File.ReadAllBytes); n++)
                    {
                        dest = Path.Combine(manualDir, $"{safe} ({n}).pdf");
                    }
                    // When the chosen file already holds the same content, no copy is made.
                    if (!ImportedNotesDiscovery.HashesMatch(
                            p => ImportedNotesDiscovery.HashesMatch(p, File.ReadAllBytes),
                            Path.Combine(sourceDir, manual + ".pdf"), dest, File.ReadAllBytes))
                    {
                        File.Copy(Path.Combine(sourceDir, manual + ".pdf"), dest);
                    }
                }
            }
            else
            {
                // Nothing has that name yet, so the note is copied straight in.
                File.Copy(Path.Combine(sourceDir, manual + ".pdf"), dest);
            }
            // With a reference open, the note's source file name is added to its republish state;
            // Distinct, ignoring case, stops repeated imports from listing the same name twice.
            if (_host.OwnerWindow?.CurrentReferenceId is string refId)
            {
                ManualRepublishState state = _host.OwnerWindow.Storage.LoadRepublish(refId);
                _host.OwnerWindow.Storage.SaveRepublish(refId, state with
                {
                    ImportedManuals =
                        state.ImportedManuals.Concat(Enumerable.Repeat(manual + ".pdf", 1))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                });
            }
        }
    }

    /// <summary>
    /// Removes characters the file system forbids by splitting on them and joining the pieces, then
    /// trims. A name that is blank before or after falls back to "import notes". On Windows, "A/B:
    /// C" becomes "AB C".
    /// </summary>
    private static string SanitiseFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "import notes";
        }
        string safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? "import notes" : safe.Trim();
    }

    /// <summary>
    /// Adds the colour-key controls only when the element has at least one picture that can be
    /// keyed. The typed colour is kept in _lastKeyColour, so the next panel starts with it.
    /// </summary>
    private void AddKeyOutRows(EditorElement vm)
    {
        if (KeyedPictures.Of(vm.Source).Count == 0)
        {
            return;
        }
        var colour = new TextBox
        {
            Header = "Key out a colour (#rrggbb)",
            Text = _lastKeyColour,
            PlaceholderText = "auto: what the corners agree on"
        };
        ToolTipService.SetToolTip(
            colour,
            "The flat colour painted round the picture. Leave it blank to use " +
            "whatever colour three of the picture's four corners agree on.");
        var tolerance = new NumberBox
        {
            Header = "Tolerance (0 to 255)",
            Value = 40,
            Minimum = 0,
            Maximum = 255,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 5,
            LargeChange = 20
        };
        ToolTipService.SetToolTip(
            tolerance,
            "How far each of red, green and blue may sit from the colour and " +
            "still go see-through.");
        var apply = new Button
        {
            Content = "Make it see-through",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The button is disabled while keying runs so a second click cannot start an overlapping
        // run; finally turns it back on even after an error.
        apply.Click += async (_, _) =>
        {
            _lastKeyColour = colour.Text.Trim();
            // A cleared NumberBox holds NaN, so a non-finite value falls back to 40. Otherwise the
            // value is rounded and clamped into 0 to 255, so 12.6 becomes 13 and 300 becomes 255.
            int maskTolerance = double.IsFinite(tolerance.Value)
                ? (int)Math.Clamp(Math.Round(tolerance.Value), 0, 255)
                : 40;
            apply.IsEnabled = false;
            try
            {
                await KeyOutColourAsync(vm, _lastKeyColour, maskTolerance);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Out-of-memory errors pass through; any other failure is reported in the status
                // line.
                StatusText.Text = $"The colour could not be keyed out: {ex.Message}";
            }
            finally
            {
                apply.IsEnabled = true;
            }
        };
        PropertyHost.Children.Add(colour);
        PropertyHost.Children.Add(tolerance);
        PropertyHost.Children.Add(apply);
        // Plain pictures and glass overlays get one hint; lamps and buttons get another that
        // points round bulbs at the Bulb shape.
        AddHint(vm.Source is StaticImageElement || vm.Source is GlassOverlayElement
            ? "Every pixel near the colour in this picture goes see-through, for a picture " +
              "whose windows were painted in one flat colour."
            : "For a lamp or button that is not a rectangle: paint round it in one flat " +
              "colour, then name that colour here and every pixel near it goes " +
              "see-through in all its pictures. A round bulb needs none of this: set its " +
              "shape to Bulb.");
    }

    /// <summary>
    /// Keys <paramref name="colourText"/> (or the corners' own colour, when it is blank) out of every
    /// picture the element has, and repoints the element at the keyed copies.
    /// An element that is no longer there when the keying finishes is left alone.
    /// </summary>
    private async Task KeyOutColourAsync(EditorElement vm, string colourText, int tolerance)
    {
        // A null key lets ChromaKey take the colour from the picture corners. The caller trims the
        // text, so blank input leaves the key null.
        uint? key = null;
        if (colourText.Length > 0)
        {
            if (ChromaKey.ParseKeyColour(colourText) is not uint parsed)
            {
                StatusText.Text = $"'{colourText}' is not a colour. Use #rrggbb, or leave it blank.";
                return;
            }
            key = parsed;
        }
        // Picture names with no asset in the document are skipped without a message.
        var sources = new List<(string Name, byte[] Png)>();
        foreach (string name in KeyedPictures.Of(vm.Source))
        {
            if (_document!.Assets.TryGetValue(name, out byte[]? png))
            {
                sources.Add((name, png));
            }
        }
        List<(string Name, byte[] Png)> results;
        try
        {
            // Keying runs off the UI thread. A picture for which KeyOutPng returns null is
            // dropped, so results holds only the pictures that were keyed.
            results = await Task.Run(() => sources
                .Select(source => (source.Name, Keyed: ChromaKey.KeyOutPng(source.Png, key, tolerance)))
                .Where(result => result.Keyed is not null)
                .Select(result => (result.Name, result.Keyed!))
                .ToList());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText.Text = $"The pictures could not be read to key: {ex.Message}";
            return;
        }
        // With nothing keyed, the message depends on whether a colour was named or the corners
        // were asked.
        if (results.Count == 0)
        {
            StatusText.Text = key is null
                ? "No flat backing colour was found in the corners of the pictures. " +
                  "Name the colour to remove instead."
                : "Nothing in the pictures is near that colour, so nothing changed.";
            return;
        }
        // The element is looked up again by Id after the wait, because it may have been deleted or
        // replaced meanwhile; the fresh copy is the one committed.
        if (!TryGetVm(vm.Id, out EditorElement? current) || current is null)
        {
            return;
        }
        var repoint = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string name, byte[] keyed) in results)
        {
            // A fresh name every time, so running this again after adjusting the colour never
            // overwrites a keyed file that something saved earlier is still pointing at.
            repoint[name] = _document!.AddAsset(keyed, KeyedPictures.KeyedFileName(name));
        }
        // Only keyed pictures are in repoint, and the element is committed once with all of them.
        CommitSource(current, KeyedPictures.Repoint(current.Source, repoint));
        UpdatePropertyPanel();
        StatusText.Text = results.Count == 1
            ? "Keyed the colour out of the picture."
            : $"Keyed the colour out of {results.Count} pictures.";
    }

    /// <summary>
    /// Records the lamp the Inspector started dragging, and clears any toolbox drag so this drag is
    /// treated as a lamp drag only.
    /// </summary>
    internal void BeginLampDrag(string reference, int board)
    {
        _draggingToolboxFactory = null;
        _draggingLamp = (reference, board);
    }

    /// <summary>
    /// Cleared when the drag ends, whether or not it was dropped.
    /// </summary>
    internal void EndLampDrag() => _draggingLamp = null;

    /// <summary>
    /// True for a drag this window started from the Inspector's announced lamps,
    /// never for a picture file being dropped on the lamp canvas.
    /// </summary>
    private bool IsLampDrag(DragEventArgs e) => this._draggingLamp.HasValue
        && !e.DataView.Contains(StandardDataFormats.StorageItems);

    /// <summary>
    /// Accepts a lamp dragged over the cabinet while editing, and captions what dropping it
    /// there would do.
    /// </summary>
    private void OnLampCanvasDragOver(DragEventArgs e)
    {
        // Outside edit mode nothing is hit-tested and the drop is refused.
        EditorElement? target = this._editMode ? this.LampDropTarget(e) : null;
        e.AcceptedOperation = this._editMode ? DataPackageOperation.Copy : DataPackageOperation.None;
        // The caption says "Create lamp for" over empty canvas and "Bind lamp to" or "Bind button
        // to" over a target.
        if (this._editMode && this._draggingLamp is (string lamp, _) && e.DragUIOverride is DragUIOverride ui)
        {
            ui.Caption = target == null ? "Create lamp for " + lamp : "Bind " + KindOf(target.Source) + " to " + lamp;
            ui.IsCaptionVisible = true;
        }

        // Marked handled even when refused, so the event stops here.
        e.Handled = true;
    }

    /// <summary>
    /// Binds a dropped lamp to the lamp or button under it, or creates a new lamp where
    /// nothing that takes one is there.
    /// </summary>
    private void OnLampCanvasDrop(DragEventArgs e)
    {
        (string Reference, int Board)? dragged = this._draggingLamp;
        // The drag state is cleared before any early return, so a refused drop leaves no stale
        // lamp for the next drop.
        this._draggingLamp = null;
        e.Handled = true;
        if (!this._editMode || dragged is not (string lamp, int board))
        {
            return;
        }

        EditorElement? target = this.LampDropTarget(e);
        // Nothing that takes a lamp is under the pointer, so a new lamp is made there.
        if (target == null)
        {
            this.CreateLampFromDrop(e, (lamp, board));
            return;
        }
        // Resolved against the target's board; a lamp from another board gives null, and the
        // reason is already in the status line.
        LampBinding? binding = this.DroppedLampFor(target.Source.BoardIndex, (lamp, board));
        if (binding == null)
        {
            return;
        }
        // Only lamps and buttons take a binding; for anything else nothing is committed or
        // selected.
        switch (target.Source)
        {
            case LampElement:
                this.CommitIf<LampElement>(target, source => source with { Lamp = binding });
                break;
            case ButtonElement:
                this.CommitIf<ButtonElement>(target, source => source with { Lamp = binding });
                break;
            default:
                return;
        }
        this.SelectOnly(target);
        this.StatusText.Text = $"Bound the {KindOf(target.Source)} to {LampName(binding)}.";
    }

    /// <summary>
    /// Adds a lamp the running target defines but this profile never declared.
    /// </summary>
    private void CreateLampFromDrop(DragEventArgs e, (string Reference, int Board) lamp)
    {
        // Resolved against the dragged lamp's own board, so the board check passes here and only
        // the name lookup can fail.
        LampBinding? binding = DroppedLampFor(lamp.Board, lamp);
        if (binding == null)
        {
            return;
        }
        // The drop point is read in the edit overlay's coordinates, and the canvas size is passed
        // along with it.
        Point point = e.GetPosition(this.EditOverlay);
        LampElement element = LampDrop.CreateAt(
            binding,
            lamp.Board,
            point.X,
            point.Y,
            this.CabinetCanvas.Width,
            this.CabinetCanvas.Height);
        this.AddElements([element]);
        this.StatusText.Text = "Created a lamp bound to " + LampName(binding) + ".";
    }

    private EditorElement? LampDropTarget(DragEventArgs e)
    {
        // The hit test only considers elements that LampDrop.TakesOneLamp accepts; the reference
        // it returns is then looked up.
        string? reference = this.ElementUnderPoint(
            e.GetPosition(this.EditOverlay),
            LampDrop.TakesOneLamp);
        return reference is not null && this.TryGetVm(reference, out EditorElement? target)
            ? target
            : null;
    }

    /// <summary>
    /// Resolves a dragged lamp against the board it was dropped on, or says in the status
    /// line why it cannot be bound there.
    /// </summary>
    private LampBinding? DroppedLampFor(int board, (string Reference, int Board) lamp)
    {
        // A lamp from another board is refused, and the message names both boards and how to
        // switch.
        if (lamp.Board != board)
        {
            string droppedOn = MachineFocus.LabelFor(this._focusSeats, lamp.Board);
            string thisBoard = MachineFocus.LabelFor(this._focusSeats, board);
            this.StatusText.Text =
                $"'{lamp.Reference}' is a lamp on {droppedOn}, and this element belongs to " +
                $"{thisBoard}. Choose {thisBoard} in the Lamp Matrix's Machine list first.";
            return null;
        }
        // Resolve gets the board's named lamps and a callback for names outside that list.
        LampBinding? binding = LampDrop.Resolve(
            lamp.Reference,
            this._host.BoardNamedLamps(board),
            text => this._host.BoardBindableLamp(board, text));
        if (binding != null)
        {
            return binding;
        }

        this.StatusText.Text = "'" + lamp.Reference + "' is not a lamp the running machine can bind.";
        return null;
    }

    /// <summary>
    /// Lets a lamp dragged from the announced lamps be dropped on an Inspector row, which
    /// then binds it through <paramref name="bind"/>.
    /// </summary>
    internal void AcceptLampDrops(
        Microsoft.UI.Xaml.Controls.Grid row, int board, Action<LampBinding> bind)
    {
        // A Grid with no Background takes no pointer events, so a drag over the gaps between
        // its cells finds nothing. Give the row a fill that draws nothing but is there.
        row.AllowDrop = true;
        // A row that already has a background keeps it.
        if (row.Background == null)
        {
            row.Background = LayoutDesigner.Transparent;
        }
        row.DragOver += (_, e) =>
        {
            // Drags that are not lamp drags, such as files, are left unhandled for other handlers.
            if (!this.IsLampDrag(e))
            {
                return;
            }
            e.AcceptedOperation = DataPackageOperation.Copy;
            if (this._draggingLamp is (string lamp, _) && e.DragUIOverride is DragUIOverride ui)
            {
                ui.Caption = "Bind to " + lamp;
                ui.IsCaptionVisible = true;
            }
            e.Handled = true;
        };
        row.Drop += (_, e) =>
        {
            if (!this.IsLampDrag(e))
            {
                return;
            }
            (string Reference, int Board)? dragged = this._draggingLamp;
            // Cleared before binding, as on the canvas.
            this._draggingLamp = null;
            e.Handled = true;
            // bind runs only when the lamp resolves; on failure DroppedLampFor has already set the
            // status text.
            if (dragged is (string lamp, int draggedBoard)
                && this.DroppedLampFor(board, (lamp, draggedBoard)) is LampBinding binding)
            {
                bind(binding);
                this.StatusText.Text = "Bound to " + LampName(binding) + ".";
            }
        };
    }

    /// <summary>
    /// Anything that is not a button is called a lamp.
    /// </summary>
    private static string KindOf(LayoutElement element) =>
        element is ButtonElement ? "button" : "lamp";

    /// <summary>
    /// An unnamed binding is shown as its port in two hex digits and its bit: port 10, bit 3 gives
    /// "0x0A.3".
    /// </summary>
    private static string LampName(LampBinding binding) =>
        binding.Name ?? $"0x{binding.Port:X2}.{binding.Bit}";

    /// <summary>
    /// Discards the retained lamp line rows.
    /// </summary>
    private void ForgetLampLineRows()
    {
        // The three collections are cleared together so they stay in step.
        this._lampLineFrames.Clear();
        this._lampLineSpotBoxes.Clear();
        this._lampLineWarnings.Clear();
    }
}
