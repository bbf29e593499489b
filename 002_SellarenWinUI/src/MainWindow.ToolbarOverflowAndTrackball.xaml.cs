/*
 * Keeps the left command strip responsive by moving AppBar commands that no longer fit into a
 * drawer flyout. It also turns left-button drags over a visible video screen, and held arrow keys,
 * into trackball rolls on the active host, and rings lamps the open layout never binds in the lamp
 * matrix viewer. It schedules automatic update checks, and forwards skin, toolbox, undo and
 * selection calls to the designer. For the toolbar, size and visibility changes queue a single
 * dispatcher refresh, which measures widths, computes the overflow set, compares a placement
 * signature and only then rebuilds both panels from the canonical order recorded at start-up. The
 * drag handlers share state between press, move and release, keyed by one pointer id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Sellaren.WinUI.Updates;
using Windows.System;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        // LayoutDesigner owns the active skin, the skin menus and spawns, the
        // toolbox drag-and-drop, the undo/redo machinery, the selection ops and
        // the edit writes. MainWindow keeps thin forwarders to those members.
        public void SwitchActiveSkin(string skinId) => _designer.SwitchActiveSkin(skinId);

        private LayoutManifest CommitActiveSkinElements(LayoutManifest manifest)
            => _designer.CommitActiveSkinElements(manifest);

        private LayoutManifest ActiveSkinManifest() => _designer.ActiveSkinManifest();

        private void RebuildCabinetStyleMenu() => _designer.RebuildCabinetStyleMenu();

        private void OnSkinSelectorChanged(object sender, SelectionChangedEventArgs e)
            => _designer.OnSkinSelectorChanged(sender, e);

        private void OnMenuRenameSkin(object sender, RoutedEventArgs e)
            => _designer.OnMenuRenameSkin(sender, e);

        private void OnMenuDeleteSkin(object sender, RoutedEventArgs e)
            => _designer.OnMenuDeleteSkin(sender, e);

        private void OnMenuDuplicateSkin(object sender, RoutedEventArgs e)
            => _designer.OnMenuDuplicateSkin(sender, e);

        private void OnMenuDevAddPhotoSkin(object sender, RoutedEventArgs e)
            => _designer.OnMenuDevAddPhotoSkin(sender, e);

        private void OnMenuDevAddPhotoSkinFromImage(object sender, RoutedEventArgs e)
            => _designer.OnMenuDevAddPhotoSkinFromImage(sender, e);

        private void OnMenuDevAddLampFromSprites(object sender, RoutedEventArgs e)
            => _designer.OnMenuDevAddLampFromSprites(sender, e);

        private void OnMenuDevAddButtonFromSprites(object sender, RoutedEventArgs e)
            => _designer.OnMenuDevAddButtonFromSprites(sender, e);

        // ---------------- command bar responsive overflow ----------------

        private void InitialiseToolbarOverflow()
        {
            // Snapshots the strip's children in their declared order. Every later rebuild clears
            // both panels and re-adds from this list, so this must run once, while the strip still
            // holds every child. Separators keep their place in the order but are not tracked as
            // commands.
            foreach (FrameworkElement child in LeftCommandStrip.Children)
            {
                _toolbarCanonical.Add(child);
                if (child is AppBarSeparator) continue;

                _toolbarCommands.Add(child);
                // The visibility chosen by the current mode is recorded here, apart from the live
                // Visibility, because rebuilds overwrite Visibility themselves.
                _toolbarModeVisible[child] = child.Visibility == Visibility.Visible;
                // Later Visibility writes from other code update the recorded mode visibility
                // through this callback and trigger a re-fit.
                child.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnToolbarCommandVisibilityChanged);
                // ButtonBase covers more than the overflowable AppBar types; the handler itself
                // ignores clicks on commands that are not in the drawer.
                if (child is ButtonBase drawer)
                {
                    // Invoking an item in the overflow closes the drawer behind it.
                    drawer.Click += OnDrawerCommandClick;
                }
            }
            // The ready flag is set before the first queue call, because
            // QueueToolbarOverflowRefresh does nothing until it is true.
            LeftGroup.SizeChanged += OnLeftGroupSizeChanged;
            _toolbarOverflowReady = true;
            QueueToolbarOverflowRefresh();
        }

        // Clip the group to its own bounds, then re-measure the strip.
        private void OnLeftGroupSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip follows the group's current size, so commands that are too wide do not draw
            // past it before the deferred refresh moves them.
            LeftGroup.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
            {
                Rect = new Windows.Foundation.Rect(0, 0, LeftGroup.ActualWidth, LeftGroup.ActualHeight),
            };
            QueueToolbarOverflowRefresh();
        }

        private void OnToolbarCommandVisibilityChanged(DependencyObject sender, DependencyProperty dp)
        {
            // During RebuildStripAndDrawer the code writes Visibility itself. Without this guard,
            // those writes would be recorded as the mode's choice and would queue yet another
            // refresh.
            if (_toolbarOverflowSuppress) return;
            if (sender is FrameworkElement fe)
            {
                _toolbarModeVisible[fe] = fe.Visibility == Visibility.Visible;
            }
            QueueToolbarOverflowRefresh();
        }

        // Invoking a command in the drawer closes the drawer.
        private void OnDrawerCommandClick(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // Clicking the same command while it sits in the strip leaves the flyout alone.
            if (fe.Parent == OverflowPanel)
            {
                OverflowButton.Flyout?.Hide();
            }
        }

        private void QueueToolbarOverflowRefresh()
        {
            // Any number of size and visibility changes before the dispatcher runs collapse into
            // one refresh. The flag is cleared before the refresh runs, so a change made during it
            // queues a fresh one.
            if (!_toolbarOverflowReady || _toolbarRefreshQueued) return;
            _toolbarRefreshQueued = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                _toolbarRefreshQueued = false;
                RefreshToolbarOverflow();
            });
        }

        private void RefreshToolbarOverflow()
        {
            // A zero width means the group has not been laid out yet, so there is nothing to fit
            // against.
            if (!_toolbarOverflowReady || LeftGroup.ActualWidth <= 0) return;
            // Widths are cached first, while the commands now in the strip can still be measured,
            // before any of them move to the drawer.
            CacheStripWidths();

            // The budget is the group's width less a fixed 16.
            double budget = LeftGroup.ActualWidth - 16;
            var overflow = ComputeOverflow(budget);
            // The drawer button occupies space itself once anything overflows, so commit to
            // the drawer only against budget that still holds the strip *and* the button.
            if (overflow.Count > 0)
            {
                // Example with nine 48-wide AppBarButtons, no separators and a group 416 wide: the
                // budget is 400, and the first pass overflows only the ninth command (after eight,
                // used is 384). The second pass gets 400 - 48 = 352; the eighth command would
                // reach 384, so the eighth and ninth both go to the drawer.
                overflow = ComputeOverflow(budget - WidthOf(OverflowButton, 48));
            }
            // When the placement signature is unchanged, the strip is left as it is, so repeated
            // layout passes do not clear and refill it.
            if (!LayoutChanged(overflow)) return;

            RebuildStripAndDrawer(overflow);
        }

        // Remember each command's measured width so commands later moved to the drawer
        // still have one.
        private void CacheStripWidths()
        {
            foreach (FrameworkElement child in LeftCommandStrip.Children)
            {
                // Zero widths (collapsed or not yet measured) are skipped, so an earlier real
                // measurement survives.
                if (child.ActualWidth > 0) _toolbarWidth[child] = child.ActualWidth;
            }
        }

        private double WidthOf(FrameworkElement fe, double fallback)
        {
            // Returns the cached positive width if there is one, otherwise the live width (which
            // is cached as a side effect), otherwise the fallback.
            if (_toolbarWidth.TryGetValue(fe, out double known) && known > 0) return known;
            return fe.ActualWidth > 0 ? _toolbarWidth[fe] = fe.ActualWidth : fallback;
        }

        private double CommandWidth(FrameworkElement c)
            => WidthOf(c, c is DropDownButton ? FallbackZoomWidth : 48);

        /// <summary>
        /// Only these two types can move to the drawer. Any other command stays in the strip even
        /// past the budget, and its width still counts against it.
        /// </summary>
        private static bool CanOverflow(FrameworkElement c) => c is AppBarButton || c is AppBarToggleButton;

        /// <summary>
        /// Elements that were never registered, such as separators or the overflow button, fall
        /// back to their live visibility.
        /// </summary>
        private bool IsModeVisible(FrameworkElement c)
            => _toolbarModeVisible.TryGetValue(c, out bool vis) ? vis : c.Visibility == Visibility.Visible;

        /// <summary>
        /// Walks the canonical order, adding up the widths of the commands kept in the strip. A
        /// separator's width is charged only to the next command that lands in the strip. For
        /// example, with A, a separator of width s, then B, B costs 48 + s. Separators before the
        /// first strip command, or after spilling starts, cost nothing.
        /// </summary>
        private HashSet<FrameworkElement> ComputeOverflow(double budget)
        {
            var overflow = new HashSet<FrameworkElement>();
            double used = 0;
            bool anyInStrip = false, spill = false, pendingSep = false;
            double pendingSepW = 0;
            foreach (var child in _toolbarCanonical)
            {
                if (child is AppBarSeparator separator)
                {
                    // A separator before anything is in the strip is never drawn, so it is not
                    // charged.
                    if (!spill && anyInStrip)
                    {
                        pendingSep = true;
                        pendingSepW = WidthOf(separator, FallbackSeparatorWidth);
                    }
                    continue;
                }
                if (child is not FrameworkElement c) continue;
                if (!IsModeVisible(c)) continue;

                // Once one command has spilled, every later overflowable command goes to the
                // drawer as well. This keeps the strip a prefix of the order and the drawer a
                // suffix.
                if (spill && CanOverflow(c))
                {
                    overflow.Add(c);
                    continue;
                }
                double w = CommandWidth(c) + (pendingSep ? pendingSepW : 0);
                // A command that does not fit but cannot overflow falls through and is counted as
                // a strip command.
                if ((spill || used + w > budget) && CanOverflow(c))
                {
                    spill = true;
                    overflow.Add(c);
                    continue;
                }
                // Placing a command consumes any pending separator, because that separator is
                // drawn just before it.
                used += w;
                anyInStrip = true;
                pendingSep = false;
            }
            return overflow;
        }

        // Only an actual placement change earns the Children.Clear rebuild: repeated layout
        // passes at an unchanged width must not rebuild the strip.
        private bool LayoutChanged(HashSet<FrameworkElement> overflow)
        {
            // Builds one character per command: h for hidden by the mode, o for the drawer, s for
            // the strip, for example "ssoh". Separators are left out because their placement
            // follows from the commands'.
            var sig = new StringBuilder(_toolbarCommands.Count);
            foreach (var c in _toolbarCommands)
            {
                sig.Append(!IsModeVisible(c) ? 'h' : overflow.Contains(c) ? 'o' : 's');
            }
            string signature = sig.ToString();
            if (signature == _toolbarLayoutSignature) return false;
            _toolbarLayoutSignature = signature;
            return true;
        }

        private void RebuildStripAndDrawer(HashSet<FrameworkElement> overflow)
        {
            // The suppress flag is cleared in finally, so a failed rebuild does not leave
            // visibility tracking switched off.
            _toolbarOverflowSuppress = true;
            try
            {
                // Both panels are cleared before anything is re-added. A XAML element can have
                // only one parent, and adding it while it is still in the other panel throws.
                LeftCommandStrip.Children.Clear();
                OverflowPanel.Children.Clear();
                bool anyInStrip = false;
                AppBarSeparator pendingSep = null;
                foreach (var child in _toolbarCanonical)
                {
                    // A run of separators collapses to one visual boundary; the drawer lists
                    // its commands without separators.
                    if (child is AppBarSeparator sep)
                    {
                        // Only the last separator of a run is kept, and only once something is
                        // already in the strip. A separator followed only by drawer commands stays
                        // pending and is never added.
                        pendingSep = anyInStrip ? sep : null;
                        continue;
                    }
                    if (child is not FrameworkElement c) continue;

                    if (!IsModeVisible(c))
                    {
                        // Hidden by the current mode: placed neither in the strip nor the drawer.
                        SetDrawerLabel(c, false);
                        // Because suppression is on, this Collapsed write does not change the
                        // recorded mode visibility.
                        c.Visibility = Visibility.Collapsed;
                        continue;
                    }
                    if (overflow.Contains(c))
                    {
                        // Overflowed: shown in the drawer with its label.
                        SetDrawerLabel(c, true);
                        c.Visibility = Visibility.Visible;
                        OverflowPanel.Children.Add(c);
                        continue;
                    }
                    if (pendingSep != null)
                    {
                        LeftCommandStrip.Children.Add(pendingSep);
                        pendingSep = null;
                    }
                    SetDrawerLabel(c, false);
                    c.Visibility = Visibility.Visible;
                    LeftCommandStrip.Children.Add(c);
                    anyInStrip = true;
                }
                // The drawer button shows only while at least one command sits in the drawer.
                OverflowButton.Visibility = overflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _toolbarOverflowSuppress = false;
            }
        }

        // Commands show their labels in the drawer and only their icons in the strip.
        private static void SetDrawerLabel(FrameworkElement c, bool inDrawer)
        {
            // Default shows the label next to the icon, and Collapsed hides it. Element types
            // other than the two below are left untouched.
            var pos = inDrawer ? CommandBarLabelPosition.Default : CommandBarLabelPosition.Collapsed;
            switch (c)
            {
                case AppBarButton b: b.LabelPosition = pos; break;
                case AppBarToggleButton t: t.LabelPosition = pos; break;
            }
        }

        // ---------------- toolbox panel + drag-and-drop add ----------------
        private void PopulateToolbox() => _designer.PopulateToolbox();

        private void AddNewElement(LayoutElement template) => _designer.AddNewElement(template);

        // The item active drags are being dropped from — set by the toolbox panel.
        private Func<LayoutElement> _draggingToolboxFactory
        {
            get => _designer.DraggingToolboxFactory;
            set => _designer.DraggingToolboxFactory = value;
        }

        private void InitialiseToolboxDrag() => _designer.InitialiseToolboxDrag();

        // ---------------- trackball drag ----------------
        // The left-button drag on the cabinet; the mechanics live in the headless
        // TrackballDrag core.
        private void WireTrackballDrag()
        {
            // HashSet.Add returns false for a view that is already wired, so each view gets its
            // handlers exactly once. Each lambda captures its own view.
            var view = ActiveView;
            if (!_trackballDragViews.Add(view)) return;
            var root = view.ContentRootElement;
            // Handlers also see events already marked handled; the press only counts over a
            // visible video screen and the rolls run captured.
            root.AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler((_, e) => OnTrackballPointerPressed(view, e)),
                handledEventsToo: true);
            root.AddHandler(UIElement.PointerMovedEvent,
                new PointerEventHandler((_, e) => OnTrackballPointerMoved(e)),
                handledEventsToo: true);
            root.AddHandler(UIElement.PointerReleasedEvent,
                new PointerEventHandler((_, e) => EndTrackballDrag(root, e)),
                handledEventsToo: true);
            root.AddHandler(UIElement.PointerCaptureLostEvent,
                new PointerEventHandler((_, e) => EndTrackballDrag(root, e)),
                handledEventsToo: true);
        }

        private void OnTrackballPointerPressed(CabinetView view, PointerRoutedEventArgs e)
        {
            // The press gives way when edit mode is on, when another handler already consumed it,
            // when its view is no longer the active one, or when the machine has no trackball. The
            // move and release handlers do not check Handled.
            if (_editMode || e.Handled || view != ActiveView || !ActiveHost.HasTrackball) return;
            var canvas = view.CabinetCanvasElement;
            // Positions are read relative to the cabinet canvas, and the same canvas is kept for
            // the moves, so every delta is measured in one coordinate space.
            PointerPoint point = e.GetCurrentPoint(canvas);
            if (!point.Properties.IsLeftButtonPressed) return;
            var p = point.Position;
            if (!TrackballDrag.OnScreen(VisibleVideoScreens(), p.X, p.Y)) return; // not this press
            // The host and canvas are stored for the move handler, and the counters reset per drag
            // for the summary logged at the end.
            _trackballDragHost = ActiveHost;
            _trackballDragCanvas = canvas;
            _trackballDragMoves = 0;
            _trackballDragCounts = 0;
            _trackballDrag.Begin(e.Pointer.PointerId, p.X, p.Y);
            // Capture keeps moves and the release arriving at the root after the pointer leaves
            // it. Its result is only logged; the drag goes ahead either way.
            bool captured = view.ContentRootElement.CapturePointer(e.Pointer);
            KeyLog.Write($"trackball drag starts at {p.X:0},{p.Y:0} (pointer captured {captured})");
            e.Handled = true;
        }

        private void OnTrackballPointerMoved(PointerRoutedEventArgs e)
        {
            // Only the pointer that started the drag is followed; any other pointer is ignored.
            if (!_trackballDrag.Active || e.Pointer.PointerId != _trackballDrag.PointerId) return;
            var host = _trackballDragHost;
            var canvas = _trackballDragCanvas;
            // Both fields are null once the drag has ended.
            if (host is null || canvas is null) return;
            var p = e.GetCurrentPoint(canvas).Position;
            // Only non-zero deltas are sent as rolls. The count total adds absolute values, so a
            // delta of (3, -2) adds 5.
            var (dx, dy) = _trackballDrag.Move(p.X, p.Y, 1);
            if (dx != 0 || dy != 0)
            {
                host.RollTrackball(dx, dy);
                _trackballDragMoves++;
                _trackballDragCounts += Math.Abs(dx) + Math.Abs(dy);
            }
            e.Handled = true;
        }

        private void EndTrackballDrag(UIElement root, PointerRoutedEventArgs e)
        {
            // Release and capture loss both end the drag. Whichever arrives second finds the drag
            // inactive and returns.
            if (!_trackballDrag.Active || e.Pointer.PointerId != _trackballDrag.PointerId) return;
            _trackballDrag.End();
            _trackballDragHost = null;
            _trackballDragCanvas = null;
            KeyLog.Write($"trackball drag ends ({_trackballDragMoves} rolls, {_trackballDragCounts} counts)");
            root.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        }

        private IEnumerable<SeatBounds> VisibleVideoScreens()
        {
            // Lazily yields the bounds of video screen elements that are visible and not hidden in
            // view mode. A press outside all of them is not taken as a drag.
            foreach (var element in _editorElements)
            {
                if (element.Source is VideoScreenElement && element.IsVisible && !element.HideInViewMode)
                {
                    yield return new SeatBounds(element.X, element.Y, element.Width, element.Height);
                }
            }
        }

        // ---------------- keyboard trackball roll ----------------
        // Arrow keys roll the trackball: counts flow only while a direction key is held
        // (releasing one of two opposing keys still leaves the roll going the other way).
        // Only arrows without modifiers that no machine button or coin is mapped to.
        private bool TryHandleTrackballKeyDown(KeyRoutedEventArgs args)
        {
            var key = args.Key;
            // Any non-arrow key returns false, leaving it to the other key handlers.
            if (key is not (VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down))
                return false;
            // The chord has the same (key, modifiers) integer shape as the keys of the button and
            // coin maps, so it can be looked up in them directly.
            var chord = ((int)args.Key, (int)KeyChordInput.CurrentModifiers());
            if (!DeliversMachineKey(chord.Item1, chord.Item2) || !ActiveHost.HasTrackball) return false;
            var modifiers = chord.Item2;
            // An arrow pressed with any modifier, or one mapped to a machine button or coin,
            // returns false and goes to that handling instead.
            if (modifiers != 0 || _buttonKeyMap.ContainsKey(chord) || _coinKeyMap.ContainsKey(chord))
                return false;

            // The event is marked handled even for auto-repeats and for keys joining a roll, so
            // they do not reach other handlers.
            args.Handled = true;
            // OS auto-repeat redelivers the down of a held key; only the first held key starts the roll.
            if (!_trackballKeysHeld.Add(key) || _trackballKeysHeld.Count != 1) return true;
            // Rolling once immediately means the first press responds without waiting a full 20
            // ms.
            RollTrackballFromKeys();
            // The timer is created once, on first use, and reused by every later roll.
            if (_trackballKeyTimer is null)
            {
                _trackballKeyTimer = DispatcherQueue.CreateTimer();
                // A steady 50 Hz roll instead of the key auto-repeat rate.
                _trackballKeyTimer.Interval = TimeSpan.FromMilliseconds(20);
                _trackballKeyTimer.Tick += (_, _) => RollTrackballFromKeys();
            }
            _trackballKeyTimer.Start();
            return true;
        }

        private bool TryHandleTrackballKeyUp(KeyRoutedEventArgs args)
        {
            // Keys that are not in the held set return false, so their key-up passes on to other
            // handlers.
            if (!_trackballKeysHeld.Remove(args.Key)) return false;
            // The timer stops only when the last held key is released.
            if (_trackballKeysHeld.Count == 0) _trackballKeyTimer?.Stop();
            return true;
        }

        private void ReleaseTrackballKeys()
        {
            // Drops every held key and stops the timer, so the next arrow down starts a fresh
            // roll.
            _trackballKeysHeld.Clear();
            _trackballKeyTimer?.Stop();
        }

        private void RollTrackballFromKeys()
        {
            // Opposing keys cancel: Left and Right together give dx 0, and Down with Right gives
            // (1, 1), each scaled by TrackballKeyCountsPerTick. A cancelled pair still sends a (0,
            // 0) roll.
            int dx = (_trackballKeysHeld.Contains(VirtualKey.Right) ? 1 : 0) - (_trackballKeysHeld.Contains(VirtualKey.Left) ? 1 : 0);
            int dy = (_trackballKeysHeld.Contains(VirtualKey.Down) ? 1 : 0) - (_trackballKeysHeld.Contains(VirtualKey.Up) ? 1 : 0);
            ActiveHost.RollTrackball(dx * TrackballKeyCountsPerTick, dy * TrackballKeyCountsPerTick);
        }

        // ---------------- undo / redo ----------------
        // LayoutDesigner owns the undo/redo machinery; the call sites still in this
        // window reach it through these thin forwarders.

        private static void ApplyGeom(EditorElement vm, Geom geometry)
            => LayoutDesigner.ApplyGeom(vm, geometry);

        private void RegisterUndoAccelerators() => _designer.RegisterUndoAccelerators();

        private void PushAction(IEditAction action) => _designer.PushAction(action);

        private void Undo() => _designer.Undo();

        private void Redo() => _designer.Redo();

        private void PushGeometryChange(IReadOnlyList<(EditorElement Element, Geom Before)> before)
            => _designer.PushGeometryChange(before);

        private Geom Capture(EditorElement vm) => _designer.Capture(vm);

        // ---------------- selection + clipboard ----------------

        private void SelectAll() => _designer.SelectAll();

        private void DuplicateSelected() => _designer.DuplicateSelected();

        private EditorElement AddElementFromRecord(LayoutElement record)
            => _designer.AddElementFromRecord(record);

        // ----- revert to layout -----
        private void CommitSource(EditorElement vm, LayoutElement source)
            => _designer.CommitSource(vm, source);

        // ---------------- lamp matrix viewer ----------------
        //
        // The "unused in my layout" advisory. Appearance only: the ring marks
        // lamps the open layout never binds; nothing here writes to the layout.
        // The numbers come from the shared core model (LayoutLampUsage), the
        // marks from the grid's own mark mode.

        private bool UnusedLampsOnly => LampMatrixUnusedOnly.IsChecked == true;

        private LayoutLampUsage ReadLampUsage()
        {
            // With no layout open, or when building the manifest throws, the usage is empty, so
            // every lamp reads as unused.
            if (!_layoutOpen) return LayoutLampUsage.Of(Array.Empty<LayoutElement>());
            try { return LayoutLampUsage.Of(BuildCurrentManifest()); }
            catch (Exception) { return LayoutLampUsage.Of(Array.Empty<LayoutElement>()); } // empty designer canvas etc.
        }

        // Cached read, refreshed at most every 400 ms. Returns whether it changed.
        private LayoutLampUsage CurrentLampUsage(out bool changed)
        {
            // Example: after a read at tick 1000, a call at 1399 returns the cached usage and a
            // call at 1400 reads again. A null cache always reads.
            changed = false;
            long now = Environment.TickCount64;
            if (_lampUsage != null && now - _lampUsageReadAt < 400) return _lampUsage;
            _lampUsageReadAt = now;
            var fresh = ReadLampUsage();
            // An equal fresh read keeps the old instance, so reference checks such as the one in
            // ApplyUnusedLampMarks still match and changed stays false.
            if (fresh.SameAs(_lampUsage)) return _lampUsage;
            _lampUsage = fresh;
            changed = true;
            return fresh;
        }

        private void OnLampMatrixUnusedOnlyChanged(object sender, RoutedEventArgs e)
        {
            // Clears the cache, the grid's marked-with reference and the named rows. A count of -1
            // makes the next SetUnusedLampCount rewrite the label even if the count is zero.
            _lampUsage = null; // the toggle forces a fresh read
            _gridMarkedWith = null;
            _namedLampRows.Clear();
            LampMatrixUnusedOnly.Content = "Unused only";
            _unusedLampCountShown = -1;
            // The matrix that is showing is redrawn under the new toggle state.
            if (_namedMatrixShown && _lampMatrixFrame is { } fr)
            {
                UpdateNamedLampMatrix(fr);
            }
            else
            {
                ApplyUnusedLampMarks();
            }
        }

        private IReadOnlyList<KeyValuePair<string, double>> WithoutUsedLamps(
            IReadOnlyList<KeyValuePair<string, double>> rows)
        {
            // With the toggle off, the rows pass through unfiltered and the count label is left
            // alone.
            if (!UnusedLampsOnly) return rows;
            var usage = CurrentLampUsage(out _);
            // Rows are matched by name on the selected board; each row still kept is counted as
            // unused.
            var filtered = rows.Where(row => !usage.UsesName(_lampMatrixBoard, row.Key)).ToList();
            SetUnusedLampCount(filtered.Count);
            return filtered;
        }

        // Generic grid only; a named matrix is filtered by WithoutUsedLamps instead.
        private void ApplyUnusedLampMarks()
        {
            var grid = LampMatrixGrid.ShownGrid;
            if (grid is null) return;
            // Marks are removed when the filter is off or a named matrix is shown, and only if
            // some are actually present.
            if (!UnusedLampsOnly || _namedMatrixShown)
            {
                if (_gridMarked) { LampMatrixGrid.ClearMarks(); _gridMarked = false; _gridMarkedWith = null; }
                return;
            }
            // Bindings are checked against the selected board.
            bool read;
            var usage = CurrentLampUsage(out read);
            // This is a reference check. CurrentLampUsage returns the same instance while usage is
            // unchanged, so an unchanged usage skips re-marking.
            if (_gridMarked && usage == _gridMarkedWith) return;

            int board = _lampMatrixBoard;
            // The number Mark returns is shown as the unused count.
            int marked = LampMatrixGrid.Mark(cell => !UsesGridCell(usage, board, cell));
            _gridMarked = true;
            _gridMarkedWith = usage;
            SetUnusedLampCount(marked);
        }

        // Grid cells match either their binding or, when they have one, their
        // alias name on the selected board.
        private static bool UsesGridCell(LayoutLampUsage usage, int board, LampGridCell cell)
            => usage.Uses(board, cell.Binding)
               || (cell.Alias is { } name && usage.UsesName(board, name));

        private void SetUnusedLampCount(int count)
        {
            // The label is only rewritten when the count actually changes.
            if (count == _unusedLampCountShown) return;
            _unusedLampCountShown = count;
            LampMatrixUnusedOnly.Content = $"Unused only ({count:N0})";
        }

        private void ApplyLampMatrixMenus()
        {
            if (_host == null) return;             // before views are populated
            // The View menu item shows when the platform lists a "lamp-matrix" view, in edit mode,
            // or when the matrix is already shown while the developer menu is hidden. Exactly one
            // of the two menu items is ever visible.
            bool showView = _host.Platform.Views.Contains("lamp-matrix") || _editMode
                            || (_lampMatrixShown && MenuDeveloper.Visibility != Visibility.Visible);
            MenuViewLampMatrix.Visibility = showView ? Visibility.Visible : Visibility.Collapsed;
            MenuLampMatrix.Visibility = showView ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void MarkUnusedLamp(Microsoft.UI.Xaml.Controls.Control control)
        {
            // The same ring brush colours the legend text, so the legend matches the marks.
            control.BorderBrush = _unusedLampRing;
            control.BorderThickness = new Microsoft.UI.Xaml.Thickness(2);
        }

        private static string UnusedLampTip(string tip) => tip + " - not used in the layout yet";

        private static Microsoft.UI.Xaml.Controls.TextBlock UnusedLampLegend(int unused, int total)
            => new()
            {
                Text = $"Ringed: not used in the layout yet ({unused:N0} of {total:N0})",
                FontSize = 11,
                Foreground = _unusedLampRing,
                Margin = new Microsoft.UI.Xaml.Thickness(2, 0, 0, 4),
            };

        // ---------------- update checks ----------------
        internal void RegisterUpdateChecks()
        {
            // Arcade child windows never check for updates. Otherwise one check is attempted now
            // and then hourly, and the policy decides whether each one is due.
            if (_arcadeChild) return;
            MaybeAutoCheckForUpdatesAsync();
            _updateTimer = DispatcherQueue.CreateTimer();
            _updateTimer.Interval = TimeSpan.FromHours(1);
            _updateTimer.Tick += (_, _) => MaybeAutoCheckForUpdatesAsync();
            _updateTimer.Start();
        }

        private async Task MaybeAutoCheckForUpdatesAsync()
        {
            // No new check starts while an update is being applied.
            if (_updateApplyInProgress) return;
            if (!UpdatePolicy.ShouldAutoCheck(
                    _settings.CheckForUpdatesAutomatically, _kioskMode,
                    AppVersionInfo.IsPublicRelease, AppVersionInfo.InstalledVersion,
                    DateTimeOffset.UtcNow, _settings.LastUpdateCheckUtc))
                return;

            // The check time is saved before the network fetch, so a failed or empty fetch still
            // counts as a check when the policy next decides.
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            SaveSettings();

            var manifest = await UpdateChecker.FetchManifestAsync(CancellationToken.None);
            // A null manifest ends the check quietly.
            if (manifest is null) return;

            // Published corrections are refreshed whenever a manifest arrives, even when no newer
            // version is offered.
            if (_settings.UsePublishedCorrections)
            {
                await UpdateChecker.TryRefreshHealsAsync(manifest, LayoutsLocation.Resolve(), App.ProfileHeals, CancellationToken.None);
            }

            // An update is offered only when the manifest's version is an upgrade over the
            // installed one.
            if (!UpdatePolicy.IsUpgrade(AppVersionInfo.InstalledVersion, manifest.Version)) return;
            OfferUpdate(manifest);
        }

        /// <summary>
        /// The handler is async void because event handlers must return void; it awaits the check
        /// so the menu-triggered call completes in order.
        /// </summary>
        private async void OnMenuHelpCheckUpdates(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync();
        }
    }
}
