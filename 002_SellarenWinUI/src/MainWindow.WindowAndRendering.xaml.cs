using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core.Buttons;
using Windows.Graphics;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    private void ConfigureWindow()
    {
        try
        {
            // Stamp the taskbar / Alt+Tab icon from Assets/app.ico.
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // A missing icon file is skipped silently, and any failure setting it is only logged;
            // startup continues either way.
            if (File.Exists(icon))
            {
                AppWindow.SetIcon(icon);
            }
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("MainWindow.SetIcon", ex);
        }

        // An arcade cell window takes its rect from the launch arguments and is made borderless.
        // It skips title-bar setup, sizing and centring.
        if (TryGetArcadeWindowRect(out var arcadeRect))
        {
            _arcadeChild = true;
            SellarenWindowChrome.MakeBorderless(this);
            AppWindow.MoveAndResize(arcadeRect);
            return;
        }

        ExtendsContentIntoTitleBar = true;
        if (TitleBarDragRegion is not null)
        {
            SetTitleBar(TitleBarDragRegion);
        }
        SellarenWindowChrome.ApplyDarkCaptionButtons(this);
        SellarenWindowChrome.TryApplyMica(this);

        // Default and minimum sizes are declared in XAML px and scaled to this
        // monitor's DPI.
        var deviceScale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        // A zero DPI reading falls back to 100% scaling, so the sizes below never become 0.
        if (deviceScale <= 0)
        {
            deviceScale = 1.0;
        }
        // At 150% scaling (144 DPI) this gives 1515 x 1222, because the fractional 1222.5 is
        // truncated.
        var windowWidth = (int)(1010 * deviceScale);
        var windowHeight = (int)(815 * deviceScale);
        AppWindow.Resize(new SizeInt32(windowWidth, windowHeight));

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(560 * deviceScale);
            presenter.PreferredMinimumHeight = (int)(420 * deviceScale);
        }

        // The title bar's right inset (minimize/maximize/close) is a device-pixel
        // rect; convert it to XAML px whenever the layout size changes.
        RootGrid.SizeChanged += (_, _) => UpdateTitleBarRightInset();
        if (IsOffScreenRequested())
        {
            // Size, menus and event wiring behave exactly as on-screen, but the
            // window is parked far off the desktop.
            AppWindow.Move(new PointInt32(32000, 32000));
            return;
        }

        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Centres the window in the work area. Math.Max pins it to the left or top edge when it is
        // larger than the work area, rather than letting it start off-screen.
        var left = display.X + Math.Max(0, (display.Width - windowWidth) / 2);
        var top = display.Y + Math.Max(0, (display.Height - windowHeight) / 2);
        AppWindow.Move(new PointInt32(left, top));
    }

    /// <summary>
    /// A multi-node master window takes the saved width, half the saved height,
    /// and sits directly above the saved window position, clamped to the work area.
    /// </summary>
    private void ApplyMultiNodeMasterWindowPlacement()
    {
        // Placement applies only to a separate master window. Arcade children, the one-window
        // club, off-screen and kiosk runs keep their own placement.
        if (!_isMultiNodeMaster || _arcadeChild || _oneWindowClub || IsOffScreenRequested() || IsKioskRequested())
        {
            return;
        }
        try
        {
            var workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var maxWidth = Math.Max(1, workArea.Width);
            var maxHeight = Math.Max(1, workArea.Height);
            var currentSize = AppWindow.Size;
            // A saved size of zero or less counts as unsaved, so the current window size is used
            // instead.
            var savedWidth = _settings.WindowWidth > 0 ? _settings.WindowWidth : currentSize.Width;
            var savedHeight = _settings.WindowHeight > 0 ? _settings.WindowHeight : currentSize.Height;
            var width = Math.Clamp(savedWidth, 1, maxWidth);
            // Half the saved height, rounded, and at least 1. For example, 815 becomes 408 (407.5
            // rounds to even).
            var height = Math.Clamp(Math.Max(1, (int)Math.Round(savedHeight * 0.5)), 1, maxHeight);
            var x = _settings.WindowX >= 0
                ? _settings.WindowX
                : workArea.X + Math.Max(0, (workArea.Width - width) / 2);
            // When the window is wider than the work area, the upper bound collapses to
            // workArea.X, so the window pins to the left edge.
            x = Math.Clamp(x, workArea.X, workArea.X + Math.Max(0, workArea.Width - width));
            var savedY = _settings.WindowY >= 0
                ? _settings.WindowY
                : workArea.Y + Math.Max(0, (workArea.Height - savedHeight) / 2);
            // Subtracting the new height from the saved top edge puts the master window's bottom
            // edge at the saved window's top. For example, a saved top of 300 with a height of 400
            // gives -100, which the clamp lifts to the work area's top.
            var y = Math.Clamp(savedY - height, workArea.Y, workArea.Y + Math.Max(0, workArea.Height - height));
            AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("MainWindow.ApplyMultiNodeMasterWindowPlacement", ex);
        }
    }

    private static bool IsOffScreenRequested()
    {
        if (CommandLineArgs.HasFlag("--offscreen"))
        {
            return true;
        }
        var value = Environment.GetEnvironmentVariable("SELLAREN_OFFSCREEN");
        // Only "1", "true" and "TRUE" enable off-screen mode; other spellings such as "True" do
        // not.
        return value == "1" || value == "true" || value == "TRUE";
    }

    private static bool TryGetArcadeWindowRect(out RectInt32 rect)
    {
        if (LaunchArguments.Current.Window is { } cell)
        {
            rect = new RectInt32(cell.X, cell.Y, cell.Width, cell.Height);
            return true;
        }
        rect = default;
        return false;
    }

    private static bool IsArcadeGeorgeRequested()
    {
        return LaunchArguments.Current.Autoplay;
    }

    private static bool IsArcadeTransparentRequested()
    {
        return LaunchArguments.Current.Transparent;
    }

    private void RenderSnapshot()
    {
        // One engineer-text line per frame: the last board node to produce
        // one claims the single lower strip.
        _engineerTextThisFrame = null;
        if (!_oneWindowClub)
        {
            // Outside one-window club mode only the active node is advanced and painted.
            RenderNode(_active, updateChrome: true);
            ApplyEngineerFrame();
            return;
        }

        // Every node advances each frame; only the active node updates the chrome.
        RenderNode(_masterContext, updateChrome: ReferenceEquals(_masterContext, _active));
        foreach (var context in _stationContexts)
        {
            RenderNode(context, updateChrome: ReferenceEquals(context, _active));
        }

        ApplyEngineerFrame();
    }

    /// <summary>
    /// Advances one node one presentation frame and paints that node's cabinet.
    /// The chrome (stats, status text) is only updated when
    /// <paramref name="updateChrome"/> is set.
    /// </summary>
    private void RenderNode(NodeContext ctx, bool updateChrome)
    {
        // RenderNodeCore reads and writes the active node's fields, so the
        // node being rendered is made active for the duration.
        var previous = _active;
        // The finally block restores the previous active node even if rendering throws, so one
        // failing node cannot leave another node active.
        _active = ctx;
        try
        {
            RenderNodeCore(updateChrome);
        }
        finally
        {
            _active = previous;
        }
    }

    private void RenderNodeCore(bool updateChrome)
    {
        // Drain the boot's frame mailbox. When no new frame arrived since the
        // last render, the latest one is repainted.
        CabinetFrame? latest = null;
        var reelSamplePublished = false;
        if (_host.TryCaptureSnapshot(out var captured))
        {
            latest = captured;
            // The mailbox can hand back the same frame object again. Feeding it to the smoother
            // twice would count a duplicate sample, so only a new object is added and flagged as
            // published.
            if (!ReferenceEquals(captured, _lastSmootherSample))
            {
                _reelSmoother.AddSample(captured.EmulatedUs, captured.ReelPositions);
                _lastSmootherSample = captured;
                reelSamplePublished = true;
            }
        }
        // With no new frame the previous snapshot is repainted. Before the first frame ever
        // arrives there is nothing to paint.
        var snapshot = latest ?? _currSnapshot;
        if (snapshot is null)
        {
            return;
        }

        _currSnapshot = snapshot;
        // A machine whose reel count differs from the last cabinet rebuilds the
        // reel layout first, so the paint below never indexes past it.
        _active.EnsureReelCount(snapshot.ReelPositions.Length);

        var boardText = BoardEngineerText(snapshot);
        // A node with no engineer text leaves the strip to whichever earlier node set it this
        // frame.
        if (boardText is not null)
        {
            _engineerTextThisFrame = boardText;
        }

        // Only the master node drives the club turntable, and only in one-window club mode.
        if (_oneWindowClub && ReferenceEquals(_active, _masterContext))
        {
            UpdateClubTurntable(snapshot);
        }

        // Wall clock in microseconds; the render step is clamped to 100 ms.
        var stepTimestamp = (long)(System.Diagnostics.Stopwatch.GetTimestamp()
            * (1_000_000d / System.Diagnostics.Stopwatch.Frequency));
        // The first frame after start has no previous timestamp and steps by 0. After that the gap
        // is clamped to 0..0.1 s, so a 250 ms stall advances the animation by only 100 ms, and a
        // backwards reading steps by 0.
        var dtSeconds = _hasLastRenderWallUs
            ? Math.Clamp((stepTimestamp - _lastRenderWallUs) / 1_000_000d, 0d, 0.1)
            : 0d;
        _lastRenderWallUs = stepTimestamp;
        _hasLastRenderWallUs = true;

        // Turbo skips smoothing and inertia, and so does a smoother that cannot yet produce
        // positions. Both fall through to the raw reel positions below.
        if (!_host.EffectiveTurbo && _reelSmoother.TryGetPositions(stepTimestamp, _renderPositions))
        {
            _reelRestDetent.Apply(snapshot.EmulatedUs, snapshot.ReelPositions, _renderPositions);
            _reelInertia.SetLandingFirmness(_settings.ReelStopFirmness);
            _reelInertia.Apply(stepTimestamp, _renderPositions);
            for (var i = 0; i < _renderVelocities.Length; i++)
            {
                _renderVelocities[i] = _reelInertia.GetVelocity(i);
            }
            if (updateChrome)
            {
                ProbeFrame(stepTimestamp, reelSamplePublished,
                    _reelSmoother.LastQueryParked, _reelSmoother.LastClockErrorUs);
            }
        }
        else
        {
            // The loop bounds on both arrays, so a snapshot with more or fewer reels than the
            // render buffers is never over-indexed. Velocities are zeroed, so nothing is drawn as
            // spinning.
            for (var i = 0; i < _renderPositions.Length && i < snapshot.ReelPositions.Length; i++)
            {
                _renderPositions[i] = snapshot.ReelPositions[i];
                _renderVelocities[i] = 0d;
            }
            // The rest detent runs on both paths, after the positions are final for this frame.
            _reelRestDetent.Apply(snapshot.EmulatedUs, snapshot.ReelPositions, _renderPositions);
        }

        UpdateCabinet(snapshot, _renderPositions, _renderVelocities, dtSeconds, updateChrome);
        if (updateChrome)
        {
            UpdateChrome(snapshot);
        }
    }

    private void UpdateChrome(CabinetFrame snapshot)
    {
        UpdateRunReadouts();
        var fault = _host?.Fault;
        var stableState = snapshot.DisplaysSettled;
        // The status light is repainted only when the stable flag or the fault text changes, or on
        // the first call. A fault outranks Stable and Scanning.
        if (!_stablePainted || stableState != _lastIsStable || !string.Equals(fault, _lastFault, StringComparison.Ordinal))
        {
            StableText.Text = fault is not null ? "Fault" : (stableState ? "Stable" : "Scanning");
            StableLight.Fill = fault is not null
                ? _stableFault
                : (stableState ? _stableOn : _stableOff);
            // A null fault clears the tooltip.
            ToolTipService.SetToolTip(StableText, fault);
            _lastIsStable = stableState;
            _lastFault = fault;
            _stablePainted = true;
        }
        if (_lampMatrixShown)
        {
            UpdateLampMatrix(snapshot);
            ApplyUnusedLampMarks();
        }
    }

    private static bool ByteArrayEquals(byte[]? a, byte[]? b)
    {
        if (a is null || b is null || a.Length != b.Length)
        {
            return false;
        }
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }

    private void OnPlayerButtonPressed(object sender, EmulatorHost host)
    {
        if (!TryGetButton(sender, out var cabinetButton))
        {
            return;
        }
        var pressAt = DateTime.UtcNow;
        var control = CabinetRenderHelpers.ControlKey(sender, cabinetButton);
        // Keys are per host and control, so the same button on different nodes is timed
        // separately.
        _pressStart[(host, control)] = pressAt;
        // Pointer-down counts as the recent activity for THIS control.
        _pointerRecentAt[(host, control)] = pressAt;
        if (CabinetRenderHelpers.TryGetElement(sender, out var element))
        {
            host.PressControl(element);
        }
        else
        {
            host.PressButton(cabinetButton);
        }
    }

    private async void OnPlayerButtonReleased(object sender, EmulatorHost host)
    {
        if (!TryGetButton(sender, out var cabinetButton))
        {
            return;
        }

        var control = CabinetRenderHelpers.ControlKey(sender, cabinetButton);
        // A release with no recorded press is ignored. This includes a second release for the same
        // press, because the first one removes the entry.
        if (!_pressStart.TryGetValue((host, control), out var start))
        {
            return;
        }

        try
        {
            var elapsed = (int)(DateTime.UtcNow - start).TotalMilliseconds;
            // A tap shorter than MinPressHoldMs waits out the remainder before releasing, so the
            // machine always sees the press held for at least that long.
            if (elapsed < MinPressHoldMs)
            {
                await Task.Delay(MinPressHoldMs - elapsed);
            }

            _pressStart.Remove((host, control));
            // Refreshing the recent-activity time at release makes the Click that follows the
            // pointer release fall inside the 500 ms drop window.
            _pointerRecentAt[(host, control)] = DateTime.UtcNow;
            // Release the same source the press asserted.
            if (CabinetRenderHelpers.TryGetElement(sender, out var element))
            {
                host.ReleaseControl(element);
            }
            else
            {
                host.ReleaseButton(cabinetButton);
            }
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnPlayerButtonReleased", ex);
        }
    }

    private async void OnPlayerButtonClicked(object sender, EmulatorHost host)
    {
        if (!TryGetButton(sender, out var cabinetButton))
        {
            KeyLog.Write($"click ignored: the control carries no cabinet button ({(sender as FrameworkElement)?.Tag ?? "no tag"})");
            return;
        }

        // Drop a click that arrives within 500 ms of the pointer press/release
        // on the same control, so one physical click does not register twice.
        if (_pointerRecentAt.TryGetValue((host, CabinetRenderHelpers.ControlKey(sender, cabinetButton)), out var wentDown))
        {
            if ((DateTime.UtcNow - wentDown).TotalMilliseconds < 500)
            {
                return;
            }
        }

        // A keyboard / accessibility click performs a full press: press, hold, release.
        try
        {
            if (CabinetRenderHelpers.TryGetElement(sender, out var element))
            {
                KeyLog.Write($"click on {element.Id} ({cabinetButton}): press, hold {MinPressHoldMs} ms, release");
                host.PressControl(element);
                await Task.Delay(MinPressHoldMs);
                host.ReleaseControl(element);
            }
            else
            {
                host.PressButton(cabinetButton);
                await Task.Delay(MinPressHoldMs);
                host.ReleaseButton(cabinetButton);
            }
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnPlayerButtonClicked", ex);
        }
    }

    private static bool TryGetButton(object sender, out CabinetButton button)
    {
        // The Tag must name a CabinetButton, case-insensitively. Enum.TryParse also accepts a
        // numeric string here.
        if (sender is Button control
            && control.Tag is string tag
            && Enum.TryParse<CabinetButton>(tag, ignoreCase: true, out var parsed))
        {
            button = parsed;
            return true;
        }
        button = default;
        return false;
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        FocusLog.Write($"window {args.WindowActivationState}");
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            // A window switch can swallow the key-up; release everything we
            // still think is held so nothing stays asserted.
            ReleaseHeldButtonKeys();
            return;
        }

        UpdateTitleBarRightInset();
        FocusKeySink();
    }

    /// <summary>
    /// Converts the caption-button inset (device px) to XAML px for the right
    /// spacer, and hides the title glyph / caps the menu bar width when the
    /// title bar is too narrow for both.
    /// </summary>
    private void UpdateTitleBarRightInset()
    {
        if (TitleBarRightSpacer is null)
        {
            return;
        }
        // RightInset is in device px. For example, a 138 px inset at scale 1.5 becomes a 92 px
        // spacer.
        var scale = RootGrid.XamlRoot?.RasterizationScale ?? 1.0;
        var rightInsetDip = AppWindow.TitleBar.RightInset / scale;
        TitleBarRightSpacer.Width = new GridLength(Math.Max(0, rightInsetDip));

        if (TitleBarGlyph.Visibility == Visibility.Visible && TitleBarGlyph.ActualWidth > 0)
        {
            _titleGlyphNaturalWidth = Math.Max(_titleGlyphNaturalWidth,
                TitleBarGlyph.ActualWidth + TitleBarGlyph.Margin.Left + TitleBarGlyph.Margin.Right);
        }
        // Track the menu bar's natural width while nothing caps it;
        // the MaxWidth set below would otherwise freeze the measurement.
        if (double.IsPositiveInfinity(MainMenuBar.MaxWidth))
        {
            _menuBarNaturalWidth = Math.Max(_menuBarNaturalWidth, MainMenuBar.ActualWidth);
        }

        // Until the layout and the menu bar have been measured, nothing is collapsed or capped.
        if (RootGrid.ActualWidth <= 0 || _menuBarNaturalWidth <= 0)
        {
            return;
        }

        // Room left of the caption buttons, with an 8 px margin.
        var rightInsetXaml = RootGrid.ActualWidth - rightInsetDip - 8;
        var glyphWouldBeNeeded = _titleGlyphNaturalWidth + _menuBarNaturalWidth > rightInsetXaml;

        // The glyph gives way before the menu bar is capped.
        TitleBarGlyph.Visibility = glyphWouldBeNeeded ? Visibility.Collapsed : Visibility.Visible;

        var menuBarBudget = rightInsetXaml - (glyphWouldBeNeeded ? 0 : _titleGlyphNaturalWidth);
        // No cap when the menu fits. A budget of zero or less also leaves it uncapped, rather than
        // setting a MaxWidth that would hide the menu.
        MainMenuBar.MaxWidth = _menuBarNaturalWidth <= menuBarBudget || menuBarBudget <= 0
            ? double.PositiveInfinity
            : menuBarBudget;
    }

    /// <summary>
    /// Ctrl+D duplicates the selected widget in edit mode, or dumps the cabinet
    /// RAM otherwise.
    /// </summary>
    private void RegisterDumpAccelerator()
    {
        var accelerator = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.D,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        };
        accelerator.Invoked += OnDumpAccelerator;
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    private void OnDumpAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marked handled before the early returns, so the chord never falls through to other
        // handlers even when it does nothing.
        args.Handled = true;
        // While the machines overlay is open, Ctrl+D does nothing.
        if (MachinesOverlayOpen)
        {
            return;
        }
        if (_editMode)
        {
            DuplicateSelected();
            return;
        }

        // The kiosk hides the Dump RAM item; keep the chord inert.
        if (_kioskMode)
        {
            return;
        }

        DumpRam();
    }

    /// <summary>
    /// App-bar "Full speed" toggle.
    /// </summary>
    private void OnTurboToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetTurbo(toggle.IsChecked == true);
        }
    }

    private void OnPlayPauseToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetPaused(toggle.IsChecked == true);
        }
    }

    private void OnGeorgeToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetGeorge(toggle.IsChecked == true);
        }
    }

    /// <remarks>
    /// Fires off the UI thread and is dispatched to it. The George toggles are
    /// cleared only for the active node; the status line reports the stop.
    /// </remarks>
    private void OnGeorgeStoppedOnDrift(EmulatorHost host)
    {
        // The active-node check runs on the UI thread at dispatch time, because the active node
        // may change before the queued work runs.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ReferenceEquals(host, ActiveHost))
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            StatusText.Text = $"George stopped ({host.RomName}): the machine fell £{_settings.GeorgeDriftStopPounds} behind its RTP target.";
        });
    }

    /// <summary>
    /// George's stop-on-drift bar changed: push the board settings to the host.
    /// </summary>
    private void ApplyGeorgeDriftStop()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    /// <remarks>
    /// Spin-limit companion of OnGeorgeStoppedOnDrift; dispatched to the UI
    /// thread before it touches anything.
    /// </remarks>
    private void OnGeorgeStoppedOnSpinLimit(EmulatorHost host, string unit = "spins")
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ReferenceEquals(host, ActiveHost))
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            // "games" reports the autoplay game limit; any other unit reports the spin limit.
            var limit = unit == "games" ? _settings.AutoplayGameLimit : _settings.GeorgeStopSpins;
            StatusText.Text = $"Autoplay stopped ({host.RomName}): completed {limit:N0} {unit}.";
        });
    }

    private void OnGeorgeStoppedOnMachineStuck(EmulatorHost host)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ReferenceEquals(host, ActiveHost))
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            // "not crediting coins" states what the operator can observe,
            // without asserting a cause.
            StatusText.Text = "George stopped (" + host.RomName + "): the machine is not crediting coins - it needs attention.";
        });
    }

    /// <remarks>
    /// Spin-limit companion of <see cref="ApplyGeorgeDriftStop"/>.
    /// </remarks>
    private void ApplyGeorgeSpinStop()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    /// <summary>
    /// Play-style change, same shape as <see cref="ApplyGeorgeSpinStop"/>.
    /// </summary>
    private void ApplyGeorgePlayStyle()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    /// <summary>
    /// Collect-policy change, same shape as <see cref="ApplyGeorgeSpinStop"/>.
    /// </summary>
    private void ApplyGeorgeCollectPolicy()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    /// <summary>
    /// Yield-to-peer-feature change, same shape as <see cref="ApplyGeorgeSpinStop"/>.
    /// </summary>
    private void ApplyGeorgeYieldToPeerFeature()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    /// <summary>
    /// Keep-hopper-filled change, same shape as <see cref="ApplyGeorgeSpinStop"/>.
    /// </summary>
    private void ApplyGeorgeKeepsHopperFilled()
    {
        if (_host is null)
        {
            return;
        }
        ApplyBoardSettings();
    }

    private void OnSoundToggleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetSound(toggle.IsChecked == true);
        }
    }

    /// <summary>
    /// Resets the running machine. Also drops turbo and any simulated
    /// low-cash reading.
    /// </summary>
    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Turbo and simulated low cash are cleared before the reset, so the reset machine starts
        // with neither.
        DropTurbo();
        SetSimulateLowCash(false);
        ActiveHost.Reset();
    }

    /// <summary>
    /// Clears the running machine's RAM after confirmation.
    /// </summary>
    private async void OnClearRamClick(object sender, RoutedEventArgs e)
    {
        await ConfirmAndClearRamAsync(false);
    }

    /// <summary>
    /// Un-turbos, so turbo never carries onto a reset or replaced machine.
    /// </summary>
    private void DropTurbo()
    {
        SetTurbo(false);
    }

    /// <summary>
    /// App-window Closed: persist the final window placement and tear down
    /// native resources, child windows and hosts.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (_windowProc is not null)
        {
            RemoveWindowSubclass(_hwnd, _windowProc, RenderGateSubclassId);
            _windowProc = null;
        }
        // The Rendering handler is detached here only while rendering is running; a paused state
        // is treated as already detached.
        if (!_renderingPaused)
        {
            CompositionTarget.Rendering -= OnCompositionRendering;
        }
        ExitRenderLatencyMode();

        CloseProbeLog();
        StopPacDrive();
        CloseLibrary();
        _dipWindow?.Close();
        _dipWindow = null;
        _operatorWindow?.Close();
        _operatorWindow = null;
        _helpWindow?.Close();
        _helpWindow = null;
        _spoilersWindow?.Close();
        _spoilersWindow = null;
        _settingsWindow?.Close();
        _settingsWindow = null;
        // Close windows before disposing the host they borrow, so their
        // unsubscribe paths still read valid host state.
        _machineInfoWindow?.Close();
        _machineInfoWindow = null;
        _snapshotsWindow?.Close();
        _snapshotsWindow = null;
        _puntersWindow?.Close();
        _puntersWindow = null;
        _keyMappingWindow?.Close();
        _keyMappingWindow = null;
        _romProfileEditorWindow?.Close();
        _romProfileEditorWindow = null;

        _autosaveTimer?.Stop();
        CaptureAndSaveWindowPlacement();
        // The autosave sidecar is deleted only when there are no unsaved changes, and a failed
        // delete is ignored.
        if (!_dirty)
        {
            try { DeleteAutosaveSidecar(); } catch { }
        }
        // A failure saving drift watermarks is swallowed, so the remaining teardown and the
        // clean-exit mark still run.
        try
        {
            if (!_host.BatterySaveOnDisposeSuppressed
                && _diagnosticsPanel is not null)
            {
                DriftWatermarkStore.Save(_host.BatteryPath,
                    _diagnosticsPanel.CaptureLifetimeDriftWatermarks());
            }
            foreach (var context in _stationContexts)
            {
                if (!context.Host.BatterySaveOnDisposeSuppressed && context.StatsPanel is not null)
                {
                    DriftWatermarkStore.Save(context.Host.BatteryPath,
                        context.StatsPanel.CaptureLifetimeDriftWatermarks());
                }
            }
        }
        catch { }

        // Stop machine sounds before the hosts they borrow are disposed.
        foreach (var stopHost in AllNodeHosts())
        {
            stopHost.StopMachineSounds();
        }
        // The master host is disposed after every node's sounds have stopped, and the club is torn
        // down after that.
        _host.Dispose();
        if (_oneWindowClub)
        {
            TeardownClub();
        }
        // Reached only when nothing above threw, so an exception during teardown leaves the exit
        // unmarked.
        CrashBreadcrumb.MarkCleanExit();
    }

    /// <summary>
    /// Consumes the stashed open note - at most once.
    /// </summary>
    private string? TakeOpenNote()
    {
        // Cleared as it is read, so a second call returns null.
        var note = _openNote;
        _openNote = null;
        return note;
    }

    /// <summary>
    /// The first launch argument that is an existing file recognized as a
    /// zipped layout, or null.
    /// </summary>
    internal static string? StartupZippedLayoutPath()
    {
        var args = Environment.GetCommandLineArgs();
        // Index 0 holds the program itself, so scanning starts at the first real argument.
        for (var i = 1; i < args.Length; i++)
        {
            if (File.Exists(args[i]) && Sellaren.Layout.Import.ZippedLayouts.Classify(args[i])
                != Sellaren.Layout.Import.ZippedLayoutKind.Unrecognized)
            {
                return args[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Unpacks a zipped layout into the layouts folder. A single layout is
    /// opened directly; with several, one is chosen; with none, an error is
    /// shown. Each placed entry is logged, and a note describing the unpack is
    /// stashed in <c>_openNote</c>.
    /// </summary>
    private async Task<string?> UnpackZippedLayoutAsync(string zipPath)
    {
        var zipName = Path.GetFileName(zipPath);
        var kind = Sellaren.Layout.Import.ZippedLayouts.Classify(zipPath);
        // Without a layouts folder, the fallback folder under the data directory receives the
        // unpack.
        var folder = LayoutsFolder() ?? LegacyLayoutPaths.FallbackFolder(SellarenStorage.DataDirectory);
        IReadOnlyList<Sellaren.Layout.Import.UnpackedLayout> placed;
        try
        {
            // Unpacking runs on the thread pool, keeping the UI thread free while the zip is
            // copied.
            placed = await Task.Run(() => Sellaren.Layout.Import.ZippedLayouts.Unpack(zipPath, folder));
        }
        catch (Exception ex)
        {
            // A bundled layout is copied beside the zip rather than into the layouts folder.
            var bundled = kind == Sellaren.Layout.Import.ZippedLayoutKind.BundledDll;
            var printout = bundled
                ? Path.GetDirectoryName(Path.GetFullPath(zipPath))
                : folder;
            OpenLog.Write($"open: zipped layout \"{zipPath}\" ({kind}) could not be copied to \"{printout}\": {ex.Message}");
            await ShowErrorDialogAsync(
                "Could not open layout",
                bundled
                    ? $"{zipName} is a layout from another emulator under another name, and SELLAREN could not save a copy beside it ({printout}): {ex.Message} Rename it so its name ends in its own extension (.pfme for a PFME layout), then open it."
                    : $"{zipName} holds a SELLAREN layout, but it could not be copied to the layouts folder ({folder}): {ex.Message}");
            return null;
        }
        // Every placed entry is logged before the empty and choice checks, so the log also records
        // unpacks that open nothing.
        foreach (var item in placed)
        {
            OpenLog.Write($"open: zipped layout \"{zipPath}\" ({kind}): {item.SourceName} -> \"{item.Path}\" ({item.Outcome})");
        }
        if (placed.Count == 0)
        {
            await ShowErrorDialogAsync("Could not open layout", $"{zipName} holds no layout SELLAREN can open.");
            return null;
        }
        // One layout opens directly. With several, the chooser may return null, which leaves them
        // all unpacked in the folder but none opened.
        var chosen = placed.Count == 1 ? placed[0] : await ChooseZippedLayoutAsync(zipName, placed);
        if (chosen is null)
        {
            StatusText.Text = $"{placed.Count} layouts from {zipName} are in the layouts folder; none was opened.";
            return null;
        }
        // The note is stashed only when a layout is actually chosen.
        _openNote = Sellaren.Layout.Import.ZippedLayouts.Describe(zipName, kind, placed, chosen);
        return chosen.Path;
    }
}
