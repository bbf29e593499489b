/*
 * Builds the per-symbol reel image editor, records frame-timing and GC pauses in a capped stutter
 * log, and draws and routes input for the station outlines on a multi-board cabinet. Theme rows
 * write through CommitReelTheme, which updates the document and both manifests and then rebuilds
 * only the reel controls. ProbeFrame is driven once per rendered frame and keeps its timing state
 * in the _probe fields, which ProbeLog reads when it writes a line. RebuildSeatOverlay recreates
 * the station frames after a layout is built, UpdateSeatOverlay restyles them and the marker, and
 * the press, Tab and ResolveForSeat paths change or use the keyboard and service stations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Sellaren.Core;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using WinCanvas = Microsoft.UI.Xaml.Controls.Canvas;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow
    {
        private void AddReelThemeEditor()
        {
            PropertyHost.Children.Add(new TextBlock
            {
                Text = "Reel theme (per-symbol images)",
                Style = (Style)Application.Current.Resources["PanelHeaderStyle"],
                Margin = new Thickness(0, 8, 0, 0),
            });
            // With no identified symbols the panel shows only the header and a notice, and no
            // theme rows are built.
            IEnumerable<ReelSymbol>? symbols = BoardReelSymbols;
            if (symbols is null)
            {
                PropertyHost.Children.Add(new TextBlock
                {
                    Text = "This board's reel symbols are not identified yet.",
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            foreach (ReelSymbol symbol in symbols)
            {
                AddReelThemeRow(symbol);
            }
        }

        private void AddReelThemeRow(ReelSymbol symbol)
        {
            // The enum's integer value is the key used both by the document's image lookups and by
            // the manifests' ReelTheme dictionary.
            int payCode = (int)symbol;
            Image thumb = new Image
            {
                Width = 28,
                Height = 28,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                Source = _document.ReelImage(payCode),
            };
            Border thumbFrame = new Border
            {
                Width = 30,
                Height = 30,
                BorderThickness = new Thickness(1),
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                Child = thumb,
                VerticalAlignment = VerticalAlignment.Center,
            };
            TextBlock nameLabel = new TextBlock
            {
                Text = AssignedFileName(payCode),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 11,
                Opacity = 0.7,
            };
            Button setButton = new Button
            {
                Content = "Set...",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
            };
            // The picker's callback gets null when nothing was chosen, and then the row is left as
            // it was. Otherwise the thumbnail and file name are read back from the document rather
            // than from the picked path.
            setButton.Click += (_, _) => BrowseForImageAsync(new TextBlock(), path =>
            {
                if (path is null)
                {
                    return;
                }
                CommitReelTheme(payCode, path);
                thumb.Source = _document.ReelImage(payCode);
                nameLabel.Text = AssignedFileName(payCode);
            });
            Button clearButton = new Button
            {
                Content = "Clear",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
            };
            clearButton.Click += (_, _) =>
            {
                // While the property panel is being repopulated, the clear press is ignored, so it
                // neither commits nor blanks the row.
                if (_suppressPropertyPanel)
                {
                    return;
                }
                CommitReelTheme(payCode, null);
                thumb.Source = null;
                nameLabel.Text = "(none)";
            };
            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            actions.Children.Add(thumbFrame);
            actions.Children.Add(setButton);
            actions.Children.Add(nameLabel);
            actions.Children.Add(clearButton);
            // The row is laid out as thumbnail, Set, file name, Clear, labelled with the board's
            // glyph for the symbol.
            AddRow(SymbolLabel(symbol), actions);
        }

        private string SymbolLabel(ReelSymbol symbol)
        {
            return BoardSymbolGlyph(symbol);
        }

        private string AssignedFileName(int payCode)
        {
            string? path = _document.ReelThemePath(payCode);
            // Only the file name is shown, so two images with the same name in different folders
            // look alike in the row.
            return path is null ? "(none)" : Path.GetFileName(path);
        }

        private void CommitReelTheme(int payCode, string? assetPath)
        {
            // Commits that arrive while the panel is being rebuilt are dropped, so filling the
            // rows can't mark the layout dirty.
            if (_suppressPropertyPanel)
            {
                return;
            }
            _document.SetReelTheme(payCode, assetPath);
            // A copy is taken so the existing dictionary is not changed in place; the new
            // dictionary then goes into both the baseline and the working manifest, which from
            // here share that one instance.
            Dictionary<int, string> bindings = new Dictionary<int, string>(_baselineManifest.ReelTheme);
            if (assetPath is null)
            {
                // A null path removes the symbol's binding entirely instead of storing an empty
                // entry.
                bindings.Remove(payCode);
            }
            else
            {
                bindings[payCode] = assetPath;
            }
            _baselineManifest = _baselineManifest with { ReelTheme = bindings };
            _workingManifest = _workingManifest with { ReelTheme = bindings };
            MarkDirty();
            // Only reel elements are rebuilt, so other controls keep their state when a face
            // changes.
            RefreshReels();
        }

        // Rebuilds the controls of every reel element so the new faces show
        private void RefreshReels()
        {
            foreach (EditorElement element in _editorElements)
            {
                if (element.Source is ReelElement)
                {
                    RebuildElementControl(element);
                }
            }
        }

        private void ProbeFrame(long wallUs, bool newPublish, bool parked, double clockErrorUs)
        {
            if (newPublish)
            {
                // The publish time is kept so that every later log line can report how long it has
                // been since the last published frame.
                _probeLastPublishUs = wallUs;
            }
            bool moved = false;
            // Motion is any render position differing from the last frame's value by more than the
            // threshold; the positions are then copied so the next frame compares against this
            // one.
            for (int i = 0; i < _renderPositions.Length && i < _probeLastPositions.Length; i++)
            {
                if (Math.Abs(_renderPositions[i] - _probeLastPositions[i]) > ProbeFrameEmaAlpha)
                {
                    moved = true;
                }
                _probeLastPositions[i] = _renderPositions[i];
            }
            if (moved)
            {
                _probeLastMotionUs = wallUs;
            }
            // The first frame only seeds the timestamp, since there is no previous frame to
            // measure an interval against.
            if (_probeLastFrameUs == 0)
            {
                _probeLastFrameUs = wallUs;
                return;
            }
            long frameUs = wallUs - _probeLastFrameUs;
            _probeLastFrameUs = wallUs;
            // A gap at least as long as the resume gap resets the average, so the next interval
            // seeds it again instead of a pause being reported as a stutter.
            if (frameUs >= ProbeResumeGapUs)
            {
                _probeFrameEmaUs = 0;
            }
            else if (_probeFrameEmaUs <= 0)
            {
                _probeFrameEmaUs = frameUs;
            }
            else
            {
                // The overrun limit is the larger of a ratio and a fixed margin over the average.
                // If the ratio were 2 and the margin 4,000 µs, an average of 16,000 µs would give
                // max(32,000, 20,000) = 32,000 µs.
                double overrunUs = Math.Max(_probeFrameEmaUs * ProbeFrameOverrunRatio,
                                            _probeFrameEmaUs + ProbeFrameOverrunFloorUs);
                if (frameUs > overrunUs)
                {
                    // Overrun frames are logged and kept out of the average, so one long frame
                    // does not raise the baseline used for later frames.
                    ProbeLog("frame", wallUs, frameUs, clockErrorUs);
                }
                else
                {
                    // Exponential moving average: with an alpha of 0.1, an average of 16,000 µs
                    // and an 18,000 µs frame, it becomes 16,000 + 0.1 × 2,000 = 16,200 µs.
                    _probeFrameEmaUs += ProbeFrameEmaAlpha * (frameUs - _probeFrameEmaUs);
                }
            }
            // A park starts only if motion happened within the motion window, and its length is
            // logged when parking ends.
            if (parked && wallUs - _probeLastMotionUs < ProbeMotionWindowUs && _probeParkStartUs == 0)
            {
                _probeParkStartUs = wallUs;
            }
            else if (!parked && _probeParkStartUs != 0)
            {
                ProbeLog("park", wallUs, wallUs - _probeParkStartUs, clockErrorUs);
                _probeParkStartUs = 0;
            }
            // All pending GC observations are drained every frame, and their pause is converted
            // from milliseconds to microseconds to match the value column.
            while (_gcProbe.TryDequeue(out GcEventProbe.GcObservation observation))
            {
                ProbeLog($"gc-gen{observation.Generation}-{observation.Reason}-{observation.Type}",
                         wallUs, (long)(observation.PauseMs * 1000.0), clockErrorUs);
            }
            _probeHeartbeatFrames++;
            if (moved)
            {
                _probeHeartbeatMovingFrames++;
            }
            // The first call only schedules the first heartbeat; after that, each due heartbeat
            // logs the frame and moving-frame counts for the period and starts a new one.
            if (_probeHeartbeatDueUs == 0)
            {
                _probeHeartbeatDueUs = wallUs + ProbeHeartbeatUs;
                return;
            }
            if (wallUs >= _probeHeartbeatDueUs)
            {
                ProbeLog($"beat-{_probeHeartbeatFrames}f-{_probeHeartbeatMovingFrames}moving", wallUs, 0, clockErrorUs);
                _probeHeartbeatDueUs = wallUs + ProbeHeartbeatUs;
                _probeHeartbeatFrames = 0;
                _probeHeartbeatMovingFrames = 0;
            }
        }

        private void ProbeLog(string kind, long wallUs, long valueUs, double clockErrorUs)
        {
            // The log is capped at ProbeMaxLines per run, and after any write or open failure
            // logging stays off for the rest of the process.
            if (_probeLogFailed || _probeLinesWritten >= ProbeMaxLines)
            {
                return;
            }
            try
            {
                // The file is opened lazily on the first logged line, so a run that never stutters
                // creates no file.
                _probeLog ??= CreateProbeLog();
                // Times are converted from microseconds to milliseconds with two decimals, in
                // invariant culture so the comma-separated columns stay parseable in any locale.
                _probeLog.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{DateTime.Now:HH:mm:ss.fff},{kind},{valueUs / 1000.0:F2},{_probeFrameEmaUs / 1000.0:F2},{(wallUs - _probeLastPublishUs) / 1000.0:F2},{clockErrorUs / 1000.0:F2},{GC.CollectionCount(0)},{GC.CollectionCount(1)},{GC.CollectionCount(2)}"));
                _probeLinesWritten++;
            }
            catch
            {
                _probeLogFailed = true;
            }
        }

        private StreamWriter CreateProbeLog()
        {
            // The file is opened for appending with AutoFlush, so every session adds to the same
            // file and each line reaches disk as soon as it is written.
            StreamWriter writer = new StreamWriter(Path.Combine(SellarenStorage.DataDirectory, "render-stutter.log"), true)
            {
                AutoFlush = true,
            };
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"# session {DateTime.Now:yyyy-MM-dd HH:mm:ss} columns: time,kind,ms,frame_ema_ms,since_publish_ms,clock_err_ms,gc0,gc1,gc2"));
            return writer;
        }

        private void CloseProbeLog()
        {
            try
            {
                // Errors during shutdown are swallowed. Because the writer is nulled, a later
                // ProbeLog would open the file again and write a new session header.
                _probeLog?.Dispose();
            }
            catch
            {
            }
            _probeLog = null;
            try
            {
                _gcProbe.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handle state and its creation and update live in the designer; these members forward to
        /// it.
        /// </summary>
        private Dictionary<Handle, CursorHandle> _handles => _designer.Handles;

        private void CreateHandles()
        {
            _designer.CreateHandles();
        }

        private void UpdateHandles()
        {
            _designer.UpdateHandles();
        }

        private async void OnMenuMachineRewind(object sender, RoutedEventArgs e)
        {
            if (_host is null)
            {
                return;
            }
            // Keyboard focus goes back to the key sink after the rewind, so the cabinet keeps
            // receiving keys.
            await RewindAsync();
            FocusKeySink();
        }

        private void UpdateRunReadouts()
        {
            long nowMilliseconds = _readoutClock.ElapsedMilliseconds;
            // Throttles to ReadoutIntervalMs. The timestamp advances even when there is no host or
            // the editor is active, so those checks are also throttled.
            if (nowMilliseconds - _lastReadoutMs < ReadoutIntervalMs)
            {
                return;
            }
            _lastReadoutMs = nowMilliseconds;
            if (_host is null || _editMode)
            {
                return;
            }
            RefreshHostStatus();
            string? readout = _host.RunReadout;
            if (string.IsNullOrEmpty(readout))
            {
                StatusRunText.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusRunText.Visibility = Visibility.Visible;
                // The text is only reassigned when it differs by ordinal comparison, so an
                // unchanged readout is not written again.
                if (!string.Equals(StatusRunText.Text, readout, StringComparison.Ordinal))
                {
                    StatusRunText.Text = readout;
                }
                ToolTipService.SetToolTip(StatusRunText, _host.RunReadoutDetail);
            }
            UpdateBringupNarration();
        }

        private void RefreshHostStatus()
        {
            // Next returns null when the shown status should stay as it is.
            if (_host is not null &&
                _hostStatusLine.Next(StatusText.Text, _host.Status) is { } shown)
            {
                StatusText.Text = shown;
            }
        }

        private void ShowHostStatus()
        {
            // Expects _host to be set, since its Status is read without a null check.
            StatusText.Text = _hostStatusLine.Show(_host.Status);
        }

        private void UpdateBringupNarration()
        {
            string? narration = _host?.BringupNarration;
            // In kiosk or arcade-child mode, narration neither opens the bar nor updates its
            // message; the bar is closed only once narration becomes null.
            if (narration is null || _kioskMode || _arcadeChild)
            {
                if (BringupBar.IsOpen && narration is null)
                {
                    BringupBar.IsOpen = false;
                }
                return;
            }
            // Once the user has closed the bar it stays closed for as long as this flag is set.
            if (_bringupDismissed)
            {
                return;
            }
            if (!BringupBar.IsOpen)
            {
                BringupBar.IsOpen = true;
                // Unsubscribing first keeps one Closed handler attached however many times the bar
                // is reopened.
                BringupBar.Closed -= OnBringupBarClosed;
                BringupBar.Closed += OnBringupBarClosed;
            }
            if (!string.Equals(BringupBar.Message, narration, StringComparison.Ordinal))
            {
                BringupBar.Message = narration;
            }
        }

        private void OnBringupBarClosed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            _bringupDismissed = true;
        }

        private void RebuildSeatOverlay(LayoutManifest manifest)
        {
            _designer.OnCabinetBuilt(manifest);
            WireSeatPress();
            WireTrackballDrag();
            // Old frames and the marker are removed and the boxes cleared before rebuilding, so a
            // failed or single-board rebuild leaves no stale outlines.
            foreach (var (_, frame) in _seatFrames)
            {
                GlowOverlay.Children.Remove(frame);
            }
            _seatFrames.Clear();
            if (_seatMarker is not null)
            {
                GlowOverlay.Children.Remove(_seatMarker);
            }
            _seatMarker = null;
            _seatBoxes = new Dictionary<int, SeatBounds>();
            IReadOnlyList<Sellaren.Layout.Linked.LinkedSeat> seats;
            try
            {
                seats = RunningLinked?.Seats(
                    new LayoutBundle(manifest, null, null, null)) ?? Array.Empty<Sellaren.Layout.Linked.LinkedSeat>();
            }
            catch (Exception)
            {
                // If the linked seats can't be computed, the overlay stays empty.
                return;
            }
            int[] boards = seats.Where(seat => seat.IsLinked)
                                .Select(seat => seat.BoardIndex!.Value)
                                .ToArray();
            // Outlines are only drawn when at least two boards are linked; a single board has no
            // station to choose.
            if (boards.Length <= 1)
            {
                return;
            }
            IReadOnlyDictionary<int, SeatBounds> placed = SeatFocus.Boxes(manifest.Elements);
            _seatRenderedBottom = SeatFocus.RenderedBottom(manifest.CanvasHeight, manifest.Elements);
            _seatFrameThickness = SeatMarker.FrameThickness(_seatRenderedBottom);
            _seatBoxes = placed;
            // Drop a service seat that the new layout no longer places
            if (_serviceSeat is { } serviced && !placed.ContainsKey(serviced))
            {
                _serviceSeat = null;
            }
            foreach (int boardIndex in boards.OrderBy(index => index))
            {
                // Boards without a placed box or with a zero-sized box get no frame.
                if (!placed.TryGetValue(boardIndex, out SeatBounds box) ||
                    box.Width <= 0 || box.Height <= 0)
                {
                    continue;
                }
                var frame = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = box.Width,
                    Height = box.Height,
                    Stroke = SeatFrameBrush,
                    StrokeThickness = _seatFrameThickness,
                    IsHitTestVisible = false,
                };
                WinCanvas.SetLeft(frame, box.X);
                WinCanvas.SetTop(frame, box.Y);
                // Frames go to the front of the overlay's child list, so they are drawn beneath
                // the marker and any other overlay children.
                GlowOverlay.Children.Insert(0, frame);
                _seatFrames.Add((boardIndex, frame));
            }
            UpdateSeatOverlay();
        }

        private void UpdateSeatOverlay()
        {
            if (_seatFrames.Count == 0)
            {
                return;
            }
            int? keyboardHost = ActiveHost?.KeyboardSeat;
            foreach (var (boardIndex, frame) in _seatFrames)
            {
                // A frame is highlighted if its board is the keyboard station or the service
                // station, and a highlighted frame is drawn at twice the base thickness.
                bool active = boardIndex == keyboardHost ||
                              boardIndex == _serviceSeat;
                frame.Visibility = _settings.StationOutlines
                    ? Visibility.Visible : Visibility.Collapsed;
                frame.Stroke = active ? SeatFrameActiveBrush : SeatFrameBrush;
                frame.StrokeThickness = active
                    ? _seatFrameThickness * 2.0
                    : _seatFrameThickness;
            }
            // The marker is hidden when the setting is off, no board has the keyboard, or that
            // board has no usable box.
            if (!_settings.StationMarker ||
                keyboardHost is not { } activeSeat ||
                !_seatBoxes.TryGetValue(activeSeat, out SeatBounds box) ||
                box.Width <= 0)
            {
                if (_seatMarker is not null)
                {
                    _seatMarker.Visibility = Visibility.Collapsed;
                }
                return;
            }
            SeatBounds bar = SeatMarker.Bar(box, _seatRenderedBottom);
            if (_seatMarker is null)
            {
                // The marker is created once and reused, and later calls only move and resize it.
                _seatMarker = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = SeatMarkerBrush, IsHitTestVisible = false };
                AutomationProperties.SetName(_seatMarker, "Station being played");
                GlowOverlay.Children.Add(_seatMarker);
            }
            _seatMarker.Width = bar.Width;
            _seatMarker.Height = bar.Height;
            // A corner radius of half the height gives the bar fully rounded ends.
            _seatMarker.RadiusX = bar.Height / 2.0;
            _seatMarker.RadiusY = bar.Height / 2.0;
            WinCanvas.SetLeft(_seatMarker, bar.X);
            WinCanvas.SetTop(_seatMarker, bar.Y);
            _seatMarker.Visibility = Visibility.Visible;
        }

        private void WireSeatPress()
        {
            WinCanvas canvas = CabinetCanvas;
            // The handler is attached once per canvas instance, and again only if the canvas has
            // been replaced.
            if (ReferenceEquals(_seatPressCanvas, canvas))
            {
                return;
            }
            _seatPressCanvas = canvas;
            // Passing true also delivers presses that child elements have already handled.
            canvas.AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler(OnCabinetSeatPressed), true);
        }

        /// <summary>
        /// A press on a player station's box gives that station the keyboard; a press on a board
        /// that is no player station makes it the service station.
        /// </summary>
        private void OnCabinetSeatPressed(object sender, PointerRoutedEventArgs e)
        {
            if (_editMode || _host is null || _seatFrames.Count == 0) return;
            var point = e.GetCurrentPoint(CabinetCanvas).Position;
            if (SeatFocus.BoardAt(_seatBoxes, _host.PlayerStations, point.X, point.Y) is int board)
            {
                // Pressing the current keyboard station while no service station is set changes
                // nothing, so the redraw is skipped.
                if (board == _host.KeyboardSeat && _serviceSeat is null) return;
                // Choosing a player station clears any service station, so only one extra board is
                // ever highlighted.
                _serviceSeat = null;
                _host.KeyboardSeat = board;
            }
            else if (SeatFocus.ServiceBoardAt(_seatBoxes, _host.PlayerStations, point.X, point.Y) is int service)
            {
                _serviceSeat = service;
            }
            else
            {
                return;
            }
            UpdateSeatOverlay();
        }

        // Tab and Shift+Tab step the keyboard's focus between the player
        // stations; with fewer than two stations, in edit mode, in a text
        // field, or with any other modifier, the key falls through
        private bool TryHandleSeatCycleKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
        {
            if (args.Key != VirtualKey.Tab || IsClub || _host is null)
            {
                return false;
            }
            if (_editMode || IsTextEntryFocused())
            {
                return false;
            }
            IReadOnlyList<int> players = _host.PlayerStations;
            if (players.Count < 2)
            {
                return false;
            }
            int chordBits = (int)KeyChordInput.CurrentModifiers();
            bool shiftOnly = chordBits == 4;
            // Shift alone steps backwards; any other modifier combination leaves Tab to the rest
            // of the handling.
            if (!shiftOnly && chordBits != 0)
            {
                return false;
            }
            // Tab mapped to a cabinet button or coin key keeps that binding instead of cycling
            // stations.
            if (_buttonKeyMap.ContainsKey(((int)args.Key, chordBits)))
            {
                return false;
            }
            if (_coinKeyMap.ContainsKey(((int)args.Key, chordBits)))
            {
                return false;
            }
            args.Handled = true;
            // Auto-repeat events are still marked handled but do not step, so holding Tab moves by
            // one station.
            if (!args.KeyStatus.WasKeyDown)
            {
                // With no keyboard station yet, stepping starts from the first player station.
                int current = _host.KeyboardSeat is { } seated
                    ? seated : players[0];
                int step = SeatFocus.Step(players, current, !shiftOnly);
                _serviceSeat = null;
                _host.KeyboardSeat = step;
                UpdateSeatOverlay();
                // The position shown is 1-based within the station list: with stations 3, 5 and 7
                // and a step to 5, it reads station 2 of 3.
                StatusText.Text =
                    $"The keyboard now plays station {players.ToList().IndexOf(step) + 1} of {players.Count}. " +
                    "Tab and Shift+Tab move between them.";
                FocusKeySink();
            }
            return true;
        }

        private ButtonElement ResolveForSeat(ButtonElement found, (int, int) chord)
        {
            // Service keys take their board from ServiceTarget, which is given the service
            // station, the keyboard station and the key's own board.
            if (_serviceKeyElements.Contains(found))
            {
                int target = SeatFocus.ServiceTarget(_serviceSeat, ActiveHost?.KeyboardSeat, found.BoardIndex);
                if (target != found.BoardIndex)
                {
                    // A with-expression yields a retargeted copy, so the mapped element itself
                    // keeps its original board.
                    ButtonElement retargeted = found with { BoardIndex = target };
                    return retargeted;
                }
                return found;
            }
            // Without a keyboard station, or when the key already belongs to it, the key is used
            // as found.
            if (ActiveHost?.KeyboardSeat is not { } seat || found.BoardIndex == seat)
            {
                return found;
            }
            if (_takenCoinKeyElements.Contains(found))
            {
                ButtonElement moved = found with { BoardIndex = seat };
                return moved;
            }
            // An aliased coin chord is swapped in before the panel and element lookups below.
            if (_coinKeyAliases.TryGetValue(chord, out (int, int) alias))
            {
                chord = alias;
            }
            if (_panelKeyElements.Contains(found) && found.Input is { } input)
            {
                ButtonElement? panelButton = PanelButtonFor(input, seat);
                // When the station has no matching panel button, or the one found is on another
                // board, the found button is copied onto the station's board.
                if (panelButton is null || panelButton.BoardIndex != seat)
                {
                    ButtonElement moved = found with { BoardIndex = seat };
                    return moved;
                }
                return panelButton;
            }
            // Otherwise the station's own button with the same key chord and the same money-slot
            // kind is used, and if none matches the key falls back to the button as found.
            foreach (EditorElement element in _editorElements)
            {
                if (element.Source is ButtonElement button &&
                    button.BoardIndex == seat &&
                    button.Key is { } key &&
                    key.Key == chord.Item1 &&
                    key.Modifiers == chord.Item2 &&
                    CabinetRenderHelpers.IsMoneySlot(button) == CabinetRenderHelpers.IsMoneySlot(found))
                {
                    return button;
                }
            }
            return found;
        }
    }
}
