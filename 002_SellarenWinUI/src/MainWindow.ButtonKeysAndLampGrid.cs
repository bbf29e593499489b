using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Cabinet;
using Sellaren.Layout.Editing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Layout;
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
            /// <summary>
            /// Builds one key-map entry per ButtonElement, in editor order, and skips every other
            /// element. Coin and note slots are named after the money they take; any other button
            /// is named after what it does.
            /// </summary>
            private IReadOnlyList<KeyMapEntry> BuildKeyMapEntries()
            {
                var entries = new List<KeyMapEntry>();
                foreach (var vm in _editorElements)
                {
                    if (vm.Source is not ButtonElement button) continue;

                    string name;
                    string action;
                    if (CabinetRenderHelpers.IsCoinSlot(button))
                    {
                        // The value, verbatim: shillings, five-dollar trays,
                        // whatever this game pays in — one source of truth.
                        var value = CabinetRenderHelpers.MoneyLegend(button, CoinLabel) ?? "coin";
                        // A blank caption falls back to the money legend, which is itself "coin"
                        // when the slot has none, so the entry is never left nameless.
                        name = string.IsNullOrWhiteSpace(button.Caption) ? value : Combine(button.Caption, button.SubCaption);
                        action = "Insert " + value;
                    }
                    else if (CabinetRenderHelpers.IsNoteSlot(button))
                    {
                        // The slot's value — banknotes or tickets — verbatim,
                        // like the coins beside it.
                        var value = CabinetRenderHelpers.MoneyLegend(button, CoinLabel) ?? "note";
                        // Same fallback as for coins, with "note" when the slot carries no legend.
                        name = string.IsNullOrWhiteSpace(button.Caption) ? value : Combine(button.Caption, button.SubCaption);
                        action = "Insert " + value;
                    }
                    else
                    {
                        // Name it after what it does, not what it reads: a
                        // button wired to an input goes by its element name,
                        // anything else by its cabinet button.
                        var actionName = button.Input is not null && !string.IsNullOrWhiteSpace(button.Name)
                            ? button.Name : FriendlyButtonName(button.Button);
                        // The drawn caption already reads the slot correctly and
                        // says more than the action name; only fall back to the
                        // action name when nothing is drawn there — or when the
                        // caption is just the verbatim input name.
                        bool captionIsInputName = button.Input is not null &&
                            string.Equals(button.Caption?.Trim(), button.Input, StringComparison.Ordinal);
                        // The input-name test trims the caption and compares ordinally, so a
                        // caption of " P1_START " on input "P1_START" still counts as the bare
                        // input name and gives way to the action name.
                        name = string.IsNullOrWhiteSpace(button.Caption) || captionIsInputName
                            ? actionName : Combine(button.Caption, button.SubCaption);
                        action = "Press " + actionName;
                    }

                    // BoardKeys is null, not empty, when the button answers to no extra keys.
                    entries.Add(new KeyMapEntry(vm.Id, name, action, button.Key) { BoardKeys = BoardKeysFor(button) });
                }
                return entries;
            }

            // Every keyboard binding a button answers to, for the key map —
            // the coin aliases for a money slot, and (for a panel-wired
            // button) any keys the panel layout maps onto its input.
            private string BoardKeysFor(ButtonElement button)
            {
                var bindings = new List<KeyChord>();
                if (CabinetRenderHelpers.IsMoneySlot(button))
                {
                    // An alias counts only when its target matches the slot's own chord on both
                    // key and modifiers. A slot with no key of its own lists no aliases.
                    if (button.Key is { } chord)
                        foreach (var ((key, keyModifiers), (cabinetKey, modifiers)) in _coinKeyAliases)
                            if (cabinetKey == chord.Key && modifiers == chord.Modifiers)
                                bindings.Add(new KeyChord(key, keyModifiers));
                }
                else if (button.Input is { } inputName)
                {
                    // With no host, or with no panel key inputs, a panel-wired button lists no
                    // board keys.
                    var panelBindings = _host?.Platform.PanelKeyInputs;
                    if (panelBindings is { Count: > 0 })
                        bindings.AddRange(KeyMapEntry.PanelBoardKeys(
                            inputName,
                            button.Key,
                            panelBindings.Select(p => (p.Key.Key, p.Key.Modifiers, p.Value)),
                            (key, modifiers) =>
                                _buttonKeyMap.TryGetValue((key, modifiers), out var answering) &&
                                _panelKeyElements.Contains(answering)));
                }
                // Sorted by modifiers, then by key, so the text stays the same whatever order the
                // alias and panel maps give. Returns null rather than "" when nothing is bound.
                return bindings.Count > 0
                    ? string.Join(", ", bindings
                        .OrderBy(c => c.Modifiers)
                        .ThenBy(c => c.Key)
                        .Select(c => KeyChordInput.DescribeChord(c)))
                    : null;
            }

            /// <summary>
            /// Caption and subcaption as one string — a panel row often reads
            /// "BUTTON A" over "$2 BONUS", and the key map should say so whole.
            /// </summary>
            private static string Combine(string caption, string subCaption) =>
                string.IsNullOrWhiteSpace(subCaption) ? caption : caption + " " + subCaption;

            /// <summary>
            /// Buttons not listed here show their enum name unchanged.
            /// </summary>
            private static string FriendlyButtonName(CabinetButton button) => button switch
            {
                CabinetButton.Start => "Start",
                CabinetButton.Collect => "Collect",
                CabinetButton.Cancel => "Cancel",
                CabinetButton.Autoplay => "Autoplay",
                CabinetButton.Hold1 => "Hold 1",
                CabinetButton.Hold2 => "Hold 2",
                CabinetButton.Hold3 => "Hold 3",
                _ => button.ToString()
            };

            /// <summary>
            /// The new chord goes into the editor element, the working manifest and the baseline,
            /// in that order. The editor element has to be updated before RefreshLayoutKeyBindings,
            /// because the bindings are rebuilt from _editorElements.
            /// </summary>
            private void ApplyButtonKeyChange(string id, KeyChord chord)
            {
                // If no button element has this id, the editor is left as it is, but both
                // manifests are still rewritten.
                var element = _editorElements.FirstOrDefault(e => e.Id == id && e.Source is ButtonElement);
                if (element?.Source is ButtonElement b)
                    element.Source = b with { Key = chord };

                _workingManifest = WithButtonKey(_workingManifest, _activeSkinId, id, chord);
                // Committed to the design — keep it out of the Save As / Save
                // Changes dirty check, which compares against this baseline.
                if (_baselineManifest is not null)
                    _baselineManifest = WithButtonKey(_baselineManifest, _activeSkinId, id, chord);

                RefreshLayoutKeyBindings();
                // The status text depends on whether the open bundle could be written: saved,
                // session-only for a read-only bundle, or just changed.
                StatusText.Text =
                    WriteIntoOpenBundle(
                        path => BundleButtonKeyWriter.Write(path, _activeSkinId, DrawnSkinId, id, chord),
                        "Shortcut saved.",
                        "Shortcut changed (session only - bundle is read-only).",
                        "Shortcut changed.");
            }

            private static LayoutManifest WithButtonKey(
                LayoutManifest manifest, string skinId, string id, KeyChord chord)
            {
                // The drawn skin keeps its elements on the manifest itself; every other skin keeps
                // them on its own skin entry.
                if (skinId == DrawnSkinId)
                    return manifest with { Elements = ReplaceButtonKey(manifest.Elements, id, chord) };

                // If no skin has this id, the manifest comes back with the same skins and no key
                // changed.
                var skins = manifest.Skins
                    .Select(skin => skin.Id != skinId
                        ? skin
                        : skin with { Elements = ReplaceButtonKey(skin.Elements, id, chord) })
                    .ToList();
                return manifest with { Skins = skins };
            }

            /// <summary>
            /// Every button with a matching id is rekeyed, duplicates included. A non-button
            /// element that shares the id is left alone.
            /// </summary>
            private static IReadOnlyList<LayoutElement> ReplaceButtonKey(
                IReadOnlyList<LayoutElement> elements, string id, KeyChord chord) =>
                elements.Select(element =>
                        element.Id != id || element is not ButtonElement button
                            ? element
                            : button with { Key = chord })
                    .ToList();

            /// <summary>
            /// Rebuilds what pressing a key does from the editor's elements —
            /// the authority over which ButtonElement a chord fires.
            /// </summary>
            private void RefreshLayoutKeyBindings()
            {
                // Held keys are released while the old bindings are still in place, before the
                // maps that resolved them are cleared.
                ReleaseHeldButtonKeys();
                _buttonKeyMap.Clear();
                _coinKeyMap.Clear();
                // The old accelerators have to come off RootGrid before the list is cleared, or
                // they would stay live with nothing tracking them.
                foreach (var accelerator in _layoutAccelerators)
                    RootGrid.KeyboardAccelerators.Remove(accelerator);
                _layoutAccelerators.Clear();
                _fallbackKeyChords.Clear();

                foreach (var vm in _editorElements)
                {
                    if (vm.Source is not ButtonElement button || button.Key is null) continue;

                    // Money slots and buttons go into separate maps, so one chord can sit in both.
                    // Within a map, the later element with the same chord wins.
                    if (CabinetRenderHelpers.IsMoneySlot(button))
                        _coinKeyMap[(button.Key.Key, button.Key.Modifiers)] = button;
                    else
                        _buttonKeyMap[(button.Key.Key, button.Key.Modifiers)] = button;
                }

                // Club-station bindings and the accelerators are added only after both maps are
                // complete.
                AddClubStationKeyBindings();
                RegisterLayoutAccelerators();
            }

            // ---- kiosk mode: one fullscreen window for the whole screen -------

            private static bool IsKioskRequested()
            {
                return LaunchArguments.Current.Kiosk;
            }

            /// <summary>
            /// Puts the simulator into arcade fullscreen: the toolbar and status
            /// bar go and edit mode — a design-time tool — switches off.
            /// Ctrl+Shift+Q gets out (kiosk accelerator).
            /// </summary>
            private void EnterKiosk()
            {
                _kioskMode = true;
                _kioskStatsOverride = false;

                // Edit mode goes off first, so kiosk never starts with design tools active.
                SetEditMode(false);
                // When an arcade window rectangle is available, only the chrome is stripped.
                // Otherwise the window goes true fullscreen.
                if (TryGetArcadeWindowRect(out var rect)) ApplyKioskChrome();
                else SetFullscreen(true);
                RegisterKioskAccelerators();
            }

            /// <summary>
            /// Hides the toolbar and status bar for kiosk. The toolbar's own row
            /// must come off too: just collapsing it would leave an empty band.
            /// </summary>
            private void ApplyKioskChrome()
            {
                RootGrid.RowDefinitions[0].Height = new GridLength(0);
                ApplyToolbarVisibility();
                ApplyStatusBarVisibility();
            }

            private void RegisterKioskAccelerators()
            {
                AddAppKey(VirtualKey.Q, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ExitKiosk);
                // Toggles George from the checkbox state. An unset checkbox reads as unchecked, so
                // the first press turns it on.
                AddAppKey(VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
                    () => SetGeorge(!GeorgeToggle.IsChecked.GetValueOrDefault()));
            }

            private void ExitKiosk()
            {
                // Leaving kiosk quits the whole application instead of returning to windowed mode.
                Application.Current.Exit();
            }
            
            /// <summary>
            /// An unset choice counts as the grid.
            /// </summary>
            private bool LampListChosen => LampMatrixListChoice.IsChecked.GetValueOrDefault();

            /// <summary>
            /// Called once after <c>InitializeComponent</c> to select the grid
            /// choice and wire the lamp grid's drag and context events.
            /// </summary>
            private void WireLampMatrixGrid()
            {
                // The grid is the default view until the list is picked.
                LampMatrixGridChoice.IsChecked = true;
                LampMatrixGrid.CellDragStarting += OnLampGridCellDragStarting;
                // Ends the designer drag that OnLampGridCellDragStarting began.
                LampMatrixGrid.CellDropCompleted += _ => _designer.EndLampDrag();
                LampMatrixGrid.CellContextRequested += OnLampGridCellContextRequested;
            }

            private void OnLampMatrixViewChanged(object sender, RoutedEventArgs e)
            {
                // Switching views drops the cached named rows. The matrix repaints right away only
                // when it is on screen and a frame has already arrived.
                _namedLampRows.Clear();
                if (_lampMatrixShown && _lampMatrixFrame is { } frame) { UpdateLampMatrix(frame); ApplyUnusedLampMarks(); }
            }

            /// <summary>
            /// Drops the cached grid shape, so the next matrix repaint rebuilds
            /// it against the current catalogue.
            /// </summary>
            private void ForgetLampGrid()
            {
                _lampGrid = null;
                // Clearing the painted markers makes the next ShowLampMatrixView see a change and
                // repaint.
                _lampListPainted = null;
                _lampChoicePainted = null;
                _gridMarked = false;
                _gridMarkedWith = null;
            }

            private void UpdateLampMatrix(CabinetFrame frame)
            {
                // The frame is stored before the host check, so a later view switch can repaint
                // from it.
                _lampMatrixFrame = frame;
                var host = _host;
                if (host is null) return;
                RefreshLampGridShape(host, frame);

                // A board with named lamps gets its list when the list view is
                // chosen and the listing is there; otherwise the grid stays up.
                if (_boardListsLamps && LampListChosen && UpdateNamedLampMatrix(frame))
                {
                    ShowLampMatrixView(true);
                    return;
                }
                ShowLampMatrixView(false);

                if (_lampGrid is { } grid)
                {
                    // When the platform cannot light the grid, the buffer is zeroed so every lamp
                    // shows dark rather than the previous frame.
                    if (!host.Platform.LightLampGrid(frame, _lampMatrixBoard, grid, _lampGridLit))
                        Array.Clear(_lampGridLit);
                    LampMatrixGrid.Light(_lampGridLit);
                }
            }

            private void RefreshLampGridShape(EmulatorHost host, CabinetFrame frame)
            {
                var board = _lampMatrixBoard;
                var catalogue = _document.Catalogue;
                // The shape is stale when there is no grid yet, or when the host, the catalogue
                // instance (compared by reference) or the board has changed.
                var staleShape = _lampGrid is null ||
                    !ReferenceEquals(host, _lampGridHost) ||
                    !ReferenceEquals(catalogue, _lampGridCatalogue) ||
                    board != _lampGridBoard;
                var now = Environment.TickCount64;
                // A shape that is not stale is asked for again at most once a second. For example,
                // if it was asked at tick 5000, a frame at 5600 returns early and the next query
                // happens at 6000 or later.
                if (!staleShape && now - _lampGridAskedAt < 1000) return;
                _lampGridAskedAt = now;

                var platform = host.Platform;
                // Whether the board lists lamps is refreshed at that same once-a-second rate.
                _boardListsLamps = platform.NamedLampsFor(frame, board).Count > 0 ||
                    (platform.LampMatrixRowsFor(frame, board) is { Count: > 0 });
                var shape = platform.LampGridFor(frame, board);
                // An unchanged shape keeps the current cells and the lit buffer.
                if (!staleShape && shape.SameShape(_lampGrid)) return;

                _lampGrid = shape;
                _lampGridHost = host;
                _lampGridCatalogue = catalogue;
                _lampGridBoard = board;
                // A new shape gets a fresh, all-dark buffer sized to it.
                _lampGridLit = new byte[shape.LitByteCount];
                // Cell names are resolved against the catalogue captured here, the same one
                // recorded in _lampGridCatalogue.
                LampMatrixGrid.Show(shape, cell => LampGridCellName(cell, catalogue));
                _gridMarked = false;
                _gridMarkedWith = null;
                _lampListPainted = null;
            }

            /// <summary>
            /// The name for the lamp a grid cell drives: the cell's own, else
            /// the catalogue's — null when the binding carries a name of its
            /// own or the catalogue holds no lamp there.
            /// </summary>
            private static string LampGridCellName(LampGridCell cell, HardwareCatalogue catalogue) =>
                cell.Name ?? (cell.Binding.Name is null
                    ? catalogue.FindLamp(cell.Binding.Port, cell.Binding.Bit)?.Name
                    : null);

            /// <summary>
            /// Which of the matrix's two bodies is on screen: the named-lamp
            /// list or the grid diagram. Paints only on a change.
            /// </summary>
            private void ShowLampMatrixView(bool list)
            {
                // Repaints when either the list-or-grid choice or the board's ability to list
                // lamps has changed.
                if (_lampListPainted == list && _lampChoicePainted == _boardListsLamps) return;

                _lampListPainted = list;
                _lampChoicePainted = _boardListsLamps;
                _namedMatrixShown = list;
                LampMatrixViewChoice.Visibility = _boardListsLamps ? Visibility.Visible : Visibility.Collapsed;
                LampMatrixCaption.Text = list ? "Named lamps, lit now" : _lampGrid?.Caption ?? "";
                // The board picker appears only when there are seats to choose between.
                LampMatrixBoard.Visibility = _lampMatrixSeats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                LampMatrixSearch.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
                LampMatrixShowUnnamed.Visibility = list && _unnamedLampCount > 0
                    ? Visibility.Visible : Visibility.Collapsed;
                NamedLampScroll.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
                LampMatrixGrid.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
            }

            // ---- lamp drag & drop ---------------------------------------

            private void OnLampGridCellDragStarting(LampGridCell cell, DragStartingEventArgs args)
            {
                // The cell's reference as plain text: the binding inspector's
                // Lamp row takes the drop from any window, the grid included.
                args.Data.SetText(cell.Reference);
                // Copy only, so a drop never takes the lamp away from the grid.
                args.Data.RequestedOperation = DataPackageOperation.Copy;
                args.AllowedOperations = DataPackageOperation.Copy;
                _designer.BeginLampDrag(cell.Reference, _lampMatrixBoard);
            }

            /// <summary>
            /// Right-clicking a lamp copies its reference to the clipboard —
            /// "MAIN/1/2", exactly what the binding inspector's picker accepts
            /// as its search text. The catalogue's name and the lamp's address
            /// are offered too where they exist and differ.
            /// </summary>
            private void OnLampGridCellContextRequested(
                LampGridCell cell, FrameworkElement anchor, ContextRequestedEventArgs args)
            {
                // Marked handled before the menu is built, so no other context menu opens for this
                // cell.
                args.Handled = true;

                // Names come from the catalogue the grid was built with, falling back to the
                // document's catalogue.
                var name = LampGridCellName(cell, _lampGridCatalogue ?? _document.Catalogue);
                var flyout = new MenuFlyout();
                var copyReference = new MenuFlyoutItem
                {
                    // A named binding without a name from the grid is not a
                    // named lamp, though its reference still finds it.
                    Text = name is null && cell.Binding.Name is not null
                        ? $"Copy reference '{cell.Reference}' (not a named lamp)"
                        : $"Copy reference '{cell.Reference}'",
                };
                copyReference.Click += (_, _) => CopyLampMatrixText(cell.Reference,
                    $"Copied lamp reference '{cell.Reference}'. Paste it into the lamp picker's search box.");
                flyout.Items.Add(copyReference);
                if (name is not null)
                {
                    var copyName = new MenuFlyoutItem { Text = $"Copy name '{name}'" };
                    copyName.Click += (_, _) => CopyLampMatrixText(name, $"Copied lamp name '{name}'.");
                    flyout.Items.Add(copyName);
                }
                // Ordinal comparison: the address item appears only when its text differs from the
                // reference.
                if (!string.Equals(cell.Address, cell.Reference, StringComparison.Ordinal))
                {
                    var copyAddress = new MenuFlyoutItem { Text = $"Copy address '{cell.Address}'" };
                    copyAddress.Click += (_, _) => CopyLampMatrixText(cell.Address, $"Copied lamp address {cell.Address}.");
                    flyout.Items.Add(copyAddress);
                }

                // Opens at the pointer when a position is known, and otherwise at the cell itself,
                // as with a keyboard request.
                if (args.TryGetPosition(anchor, out var point))
                    flyout.ShowAt(anchor, new FlyoutShowOptions { Position = point });
                else
                    flyout.ShowAt(anchor);
            }

            // ---- lamp identify ------------------------------------------
            
            /// <summary>
            /// Lets a player find the element a lamp is bound to: a toggle in a
            /// lamp property flyout blinks the element's editor outline until
            /// toggled off or the flyout closes, on a timer owned here rather
            /// than on the element.
            /// </summary>
            private void AddLampIdentifySwitch(
                StackPanel root, Flyout flyout, string elementId, bool bound)
            {
                // Without an element id, no switch is added.
                if (elementId is null) return;
                
                var identify = new ToggleSwitch
                {
                    Header = "Identify",
                    OffContent = "Off",
                    OnContent = "Blinking",
                    IsEnabled = bound,
                };
                ToolTipService.SetToolTip(identify,
                    bound
                        ? "Blink this element's editor outline without changing the lamp or the machine."
                        : "Bind a lamp before identifying this element.");
                identify.Toggled += (_, _) =>
                {
                    if (identify.IsOn) StartLampIdentify(elementId);
                    else StopLampIdentify();
                };
                // Closing the flyout stops the blinker, whichever element it is blinking.
                flyout.Closed += (_, _) => StopLampIdentify();
                root.Children.Add(identify);
            }

            private void StartLampIdentify(string elementId)
            {
                StopLampIdentify(); // one blinker at a time
                _lampIdentifyElementId = elementId;
                // Blinking starts bright and then alternates between 1 and 0.2 on each tick.
                _lampIdentifyBright = true;
                SetLampIdentifyOpacity(1);
                // The timer comes from the window's dispatcher queue, so ticks run on the UI
                // thread.
                _lampIdentifyTimer = DispatcherQueue.CreateTimer();
                _lampIdentifyTimer.Interval = LampIdentifyBlink;
                _lampIdentifyTimer.IsRepeating = true;
                _lampIdentifyTimer.Tick += OnLampIdentifyTick;
                _lampIdentifyTimer.Start();
            }

            private void OnLampIdentifyTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
            {
                _lampIdentifyBright = !_lampIdentifyBright;
                SetLampIdentifyOpacity(_lampIdentifyBright ? 1 : 0.2);
            }

            private void StopLampIdentify()
            {
                // Safe to call with no blinker running; the opacity reset and the cleared id still
                // happen.
                if (_lampIdentifyTimer is { } timer)
                {
                    timer.Stop();
                    timer.Tick -= OnLampIdentifyTick;
                    _lampIdentifyTimer = null;
                }
                // Put the adorner back to its steady colour before dropping the name.
                SetLampIdentifyOpacity(1);
                _lampIdentifyElementId = null;
                _lampIdentifyBright = false;
            }

            private void SetLampIdentifyOpacity(double opacity)
            {
                var id = _lampIdentifyElementId;
                // Does nothing when no element is being identified or it has no adorner.
                if (id is not null && _adornerById.TryGetValue(id, out var outline)) outline.Opacity = opacity;
            }
            
            /// <summary>
            /// A lamp binding row — the value's own button opens the picker
            /// (<see cref="ShowLampPicker"/>), a drop on the field binds a grid
            /// lamp.
            /// </summary>
            internal void AddLampPickerRow(EditorElement vm, LampElement current)
            {
                var button = new Button
                {
                    Content = LampLabel(current.Lamp),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                button.Click += (_, _) => ShowLampPicker(
                    LampPickerRequest.Element($"{vm.Source.BoardIndex}/{vm.Name}"), lamp =>
                    {
                        // The label and editors are refreshed only if this element is still
                        // selected when the picker returns. The manifest change is applied either
                        // way.
                        if (ReferenceEquals(vm.Source, _selected))
                        {
                            button.Content = LampLabel(lamp);
                            UpdatePropertyPanel();
                        }
                        CommitLampBinding(vm, current.Lamp, lamp);
                    });
                // A dropped grid lamp is committed for this element's board index, with the
                // current lamp passed as the value being replaced.
                AcceptLampDrops(
                    AddRow("Lamp", button), vm.Source.BoardIndex,
                    binding => CommitLampBinding(vm, current.Lamp, binding));
            }

            /// <summary>
            /// A button element's glow-lamp row, the counterpart of
            /// <see cref="AddLampPickerRow"/> for <see cref="ButtonElement.Lamp"/>.
            /// </summary>
            internal void AddButtonLampPickerRow(EditorElement vm, ButtonElement current)
            {
                var button = new Button
                {
                    Content = current.Lamp is { } bound ? LampLabel(bound) : "(none)",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                button.Click += (_, _) => ShowLampPicker(
                    LampPickerRequest.Element($"{vm.Source.BoardIndex}/{vm.Name}"), lamp =>
                    {
                        if (ReferenceEquals(vm.Source, _selected))
                        {
                            button.Content = LampLabel(lamp);
                            UpdatePropertyPanel();
                        }
                        CommitLampBinding(vm, current.Lamp, lamp);
                    });
                AcceptLampDrops(
                    AddRow("Lamp (glow)", button), vm.Source.BoardIndex,
                    binding => CommitLampBinding(vm, current.Lamp, binding));
            }

            /// <summary>
            /// The pick callback decides how the chosen lamp is stored. This row applies no
            /// manifest change of its own on a pick.
            /// </summary>
            internal void AddLampBindingRow(
                EditorElement vm, string label, LampBinding current, Action<LampBinding> pick)
            {
                var button = new Button
                {
                    Content = HasLamp(current) ? LampLabel(current) : "(none)",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                button.Click += (_, _) => ShowLampPicker(
                    LampPickerRequest.Element($"{vm.Source.BoardIndex}/{vm.Name}"), lamp =>
                    {
                        if (ReferenceEquals(vm.Source, _selected))
                        {
                            button.Content = LampLabel(lamp);
                            UpdatePropertyPanel();
                        }
                        pick(lamp);
                    });
                AcceptLampDrops(
                    AddRow(label, button), vm.Source.BoardIndex,
                    binding => CommitLampBinding(vm, current, binding));
            }
}
