/*
 * Runs the one-window club: for each station bundle it loads the ROMs, profile and layout
 * document, creates an Electrocoin host, and builds that station's canvas, node context and stats
 * panel alongside the master's. InitialiseClubHosts drives the setup through BuildClubNode,
 * BuildStationNode, LayoutClub and BuildClubStatsDock, appending to the parallel lists
 * _stationHosts, _stationViews and _stationContexts so that one index names the same station in
 * all three. The current node lives in _active and _activeStation, which other code reads.
 * SetActiveView, WithNode and BuildStationNode change them, and the last two put back the previous
 * values. StartClubStations and WireClubStationStatsPanels depend on the stations and panels
 * already existing, and TeardownClub detaches effects before disposing hosts. The rest handles the
 * OXO turntable offset, Tab-key station cycling and the DIP, machine-name and jackpot-medium
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI;
using Sellaren.Core.WinPlan;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : ILayoutDesignerHost
{
    /// <summary>
    /// True only with a layout open and outside edit mode; a non-null kiosk override then wins over
    /// the saved ShowStatsPanel setting.
    /// </summary>
    private bool StatsPanelShown => _layoutOpen && !_editMode && (_kioskStatsOverride ?? _settings.ShowStatsPanel);

    /// <summary>
    /// Every stats panel that has a window to fill - the master's own, and in club mode one per station.
    /// </summary>
    private IEnumerable<DiagnosticsPanel> AllStatsPanels()
    {
        // The master's panel always comes first, even outside club mode.
        yield return StatsPanel;
        foreach (var panel in _stationStatsPanels)
        {
            yield return panel;
        }
    }

    /// <summary>
    /// Needs both the one-window flag and loaded station bundles, while AllNodes checks only the
    /// flag.
    /// </summary>
    private bool IsClub => _oneWindowClub && _clubStationBundles != null;

    /// <summary>
    /// The master node plus, in club mode, every station (in chain order) as (node, its own canvas).
    /// </summary>
    private IEnumerable<(NodeContext Context, CabinetView View)> AllNodes()
    {
        // The master is paired with BodyView and is always yielded first.
        yield return (_masterContext, BodyView);
        if (_oneWindowClub)
        {
            // Relies on _stationContexts and _stationViews being parallel: InitialiseClubHosts
            // appends to both in the same loop pass.
            for (int i = 0; i < _stationContexts.Count; i++)
            {
                yield return (_stationContexts[i], _stationViews[i]);
            }
        }
    }

    /// <summary>
    /// Makes <paramref name="context"/> the current node while <paramref name="body"/> runs, then puts
    /// back whatever was current.
    /// </summary>
    private void WithNode(NodeContext context, CabinetView view, Action body)
    {
        var previous = _active;
        // A null _activeStation stands for the master node.
        var previousStation = _activeStation;
        _active = context;
        _activeStation = ReferenceEquals(view, BodyView) ? null : view;
        // The finally block restores the previous node even if body throws, so nested calls unwind
        // in order.
        try
        {
            body();
        }
        finally
        {
            _active = previous;
            _activeStation = previousStation;
        }
    }

    private void InitialiseClubHosts()
    {
        if (_clubStationBundles == null) return;
        // An OSR community master with at least two stations runs the club as a community.
        bool masterCommunity = Electrocoin.IsOsrCommunityMaster && _clubStationBundles.Count >= 2;
        Electrocoin.BeginClubGroup(masterCommunity);
        if (Electrocoin.IsOsrCommunityMaster && _clubStationBundles.Count >= 1)
        {
            Electrocoin.EnableOsrMasterRing();
        }
        var indices = new List<int>(_clubStationBundles.Count);
        for (int i = 0; i < _clubStationBundles.Count; i++)
        {
            // Station numbers are 1-based, so index 0 is station 1.
            int number = i + 1;
            var (host, document) = BuildClubNode(_clubStationBundles[i]);
            var electrocoin = AsElectrocoin(host);
            Electrocoin.AdoptClubStation(electrocoin, number);
            // Each handler captures its own host, so the handler learns which station stopped.
            electrocoin.GeorgeStoppedOnDrift += () => OnGeorgeStoppedOnDrift(host);
            electrocoin.GeorgeStoppedOnSpinLimit += () => OnGeorgeStoppedOnSpinLimit(host, "spins");
            electrocoin.GeorgeStoppedOnMachineStuck += () => OnGeorgeStoppedOnMachineStuck(host);
            // The view is made before BuildStationNode because the cabinet build draws into it.
            var view = new CabinetView { SuppressCanvasBackground = _desktopMachine, HostCanGrow = _desktopMachine ? DesktopMachineCanGrow : null };
            var context = BuildStationNode(host, document, view);

            // All three lists grow together, which keeps station i at index i in each of them.
            _stationHosts.Add(host);
            _stationViews.Add(view);
            _stationContexts.Add(context);
            indices.Add(number);
            SubscribeViewZoom(view);
            // A station created while editing starts in the same edit mode as the master.
            view.EditModeActive = _editMode;
        }
        _clubStationNumbers = indices.ToArray();

        // If any node is a scratch session, no node saves its battery this session.
        bool scratch = _host.IsScratchSession;
        foreach (var nodeHost in _stationHosts)
        {
            scratch |= nodeHost.IsScratchSession;
        }

        if (scratch)
        {
            _host.SuppressBatterySaveOnDispose();
            foreach (var nodeHost in _stationHosts)
            {
                nodeHost.SuppressBatterySaveOnDispose();
            }

            Electrocoin.TryWriteOsrLinkDiagnosticLine(
                $"EVENT club-nvram all-or-nothing: a node is scratch (master={(_host.IsScratchSession ? 1 : 0)}); no node saves this session");
        }

        // A non-null reason also makes BuildClubNode pass LoadBattery = false, so every station
        // boots cold.
        string batteryColdBootReason = _clubBatteryColdBootReason;
        if (batteryColdBootReason != null)
        {
            Electrocoin.TryWriteOsrLinkDiagnosticLine("EVENT club-nvram cold-boot: " + batteryColdBootReason);
        }

        // Runs only after the loop, because the layout needs every station view.
        LayoutClub();
    }

    /// <summary>
    /// Fills a station's context, gives it its own cabinet effects and builds its cabinet image into
    /// its own canvas.
    /// </summary>
    private NodeContext BuildStationNode(
        EmulatorHost host,
        LayoutDocument document,
        CabinetView view)
    {
        AsElectrocoin(host);
        var context = new NodeContext
        {
            Host = host,
            Document = document,
            BaselineManifest = document.Manifest,
            WorkingManifest = document.Manifest,
        };
        // The lambdas read _settings and GlowOverlay when they are called, so later changes to
        // either are seen.
        context.CabinetEffects = new CabinetEffects(
            () => _settings,
            () => GlowOverlay);

        // Borrow the station as current for the build: BuildCabinetFrom reads the current bundle /
        // host / manifest / effects.
        var previous = _active;
        var previousStation = _activeStation;
        // Unlike WithNode, this always treats the view as a station and sets it as _activeStation
        // directly.
        _active = context;
        _activeStation = view;
        try
        {
            BuildCabinetFrom(document.Manifest, false);
        }
        finally
        {
            _active = previous;
            _activeStation = previousStation;
        }

        return context;
    }

    private (EmulatorHost Host, LayoutDocument Document) BuildClubNode(LayoutBundle nodeBundle)
    {
        // With no game ROM the profile stays null and heals stays 0, and that zero is still passed
        // to AddCurrentBundleHeals.
        byte[] gameRom = nodeBundle.GameRom();
        int heals = 0;
        var profile = gameRom != null
            ? BundleProfileLoader.LoadValidated(gameRom, nodeBundle.ProfileJson, App.ProfileHeals, out heals)
            : null;
        AddCurrentBundleHeals(heals, HealFingerprint(gameRom));
        byte[] soundRom = nodeBundle.SoundRom();
        // Each node is its own machine with its own chip, so its own battery file - two
        // stations sharing one file end up restoring each other's RAM.
        var batteryPath = nodeBundle.Manifest.UsesDefaultBatteryFile
            ? SellarenStorage.BatteryPath($"battery-{nodeBundle.Manifest.Id}.nvram")
            : SellarenStorage.BatteryPath($"battery-{nodeBundle.Manifest.Id}.nvram");

        byte? dipSwitches = nodeBundle.Manifest.DipSwitches;
        HardwareCatalogue? catalogue = ResolveCatalogue(profile);
        // Each station gets its own layout cache folder named after its manifest Id, under the
        // data directory.
        string layoutCachePath = System.IO.Path.Combine(SellarenStorage.DataDirectory, "layout-cache", nodeBundle.Manifest.Id);
        var document = LayoutDocument.Load(nodeBundle, catalogue, layoutCachePath);
        var host = CabinetHosts.Create("electrocoin", new CabinetHostRequest
        {
            GameRom = gameRom,
            SoundRom = soundRom,
            BatteryPath = batteryPath,
            Profile = profile,
            DipSwitches = dipSwitches,
            LoadBattery = _clubBatteryColdBootReason == null,
        });
        return (host, document);
    }

    /// <summary>
    /// The master's frame on top, with the stations in a grid below it: one row for up to four
    /// stations, two rows beyond that. Each node keeps its own frame.
    /// </summary>
    private void LayoutClub()
    {
        // A XAML element can have only one parent, so BodyView leaves the root grid before
        // MakeNodeFrame adds it to its new frame.
        BodyRootGrid.Children.Remove(BodyView);

        var club = new Grid { Margin = new Thickness(12) };
        // The club takes column 2 of the root grid; the stats dock goes in column 6.
        Grid.SetColumn(club, 2);
        // The rows are 0.5 and 1 star, so the master row gets a third of the height, the same
        // 0.5/1.5 ratio that SizeClubTurntable uses.
        club.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.5, GridUnitType.Star) });
        club.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        BodyView.Margin = new Thickness(0, 0, 0, 6);
        var masterFrame = MakeNodeFrame(BodyView);
        Grid.SetColumn(masterFrame, 0);
        Grid.SetRow(masterFrame, 0);
        club.Children.Add(masterFrame);

        int count = _stationViews.Count;
        // Example: 6 stations give 2 rows of ceil(6/2) = 3 columns, and 5 stations also give 2
        // rows of 3 with the last cell empty. 3 stations give 1 row of 3.
        int rowsNeeded = count > 4 ? 2 : 1;
        int colsPerRow = (int)Math.Ceiling((double)count / rowsNeeded);
        var grid = new Grid();
        for (int c = 0; c < colsPerRow; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (int r = 0; r < rowsNeeded; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        for (int i = 0; i < count; i++)
        {
            var frame = MakeNodeFrame(_stationViews[i]);
            // Fills the grid row by row: with 3 columns, station index 4 lands in column 1 of row
            // 1.
            Grid.SetColumn(frame, i % colsPerRow);
            Grid.SetRow(frame, i / colsPerRow);
            grid.Children.Add(frame);
        }

        Grid.SetRow(grid, 1);
        club.Children.Add(grid);
        // The turntable is only set up with a single row and at least two stations, since its
        // offset maths walks along one line of columns.
        if (Electrocoin.HasOxoTurntable && count >= 2 && rowsNeeded == 1)
        {
            InstallClubTurntable(masterFrame, club, colsPerRow);
        }

        BodyRootGrid.Children.Add(club);

        BuildClubStatsDock();

        // The club starts with the master node active.
        SetActiveView(BodyView);
    }

    // The OXO turntable moves the master's frame along the station line-up: the frame is
    // left-aligned and shifted by a translate transform to sit over the station it points at.
    private void InstallClubTurntable(Microsoft.UI.Xaml.FrameworkElement masterFrame, Grid clubGrid, int stationColumns)
    {
        _turntableMasterFrame = masterFrame;
        _turntableClubGrid = clubGrid;
        _turntableStationCols = stationColumns;
        _turntableTransform = new TranslateTransform();
        masterFrame.HorizontalAlignment = HorizontalAlignment.Left;
        masterFrame.RenderTransform = _turntableTransform;
        // Sizing waits until the grid has an actual size and is redone whenever that size changes.
        clubGrid.SizeChanged += (_, _) => SizeClubTurntable();
    }

    // The master's row is a third of the club's height; at the master canvas's aspect that gives
    // the frame's width, kept between 15% of the row and two station widths.
    private void SizeClubTurntable()
    {
        // Does nothing until InstallClubTurntable has stored the frame and grid.
        if (_turntableMasterFrame is not { } frame || _turntableClubGrid is not { } grid)
        {
            return;
        }

        double rowWidth = grid.ActualWidth;
        if (rowWidth <= 0 || _turntableStationCols <= 0)
        {
            return;
        }

        _turntableRowWidth = rowWidth;
        // Example: a 900-high grid gives a 300 master row, and at a 4:3 canvas that means 400
        // wide. With a 1200 row and 4 stations, maxWidth is 600 and the floor is 180, so the width
        // stays 400.
        double masterRowHeight = grid.ActualHeight * 0.5 / 1.5;
        double aspect = MasterCanvasAspect();
        double maxWidth = rowWidth * Math.Min(1.0, 2.0 / _turntableStationCols);
        // Falls back to the widest allowed frame when the row height or canvas aspect is unknown.
        double naturalWidth = masterRowHeight > 0 && aspect > 0 ? masterRowHeight * aspect : maxWidth;
        _turntableFrameWidth = Math.Clamp(naturalWidth, Math.Min(maxWidth, rowWidth * 0.15), maxWidth);
        frame.Width = _turntableFrameWidth;
        ApplyClubTurntable();
    }

    private double MasterCanvasAspect()
    {
        var manifest = _masterContext.WorkingManifest;
        // A missing manifest or a height that is not positive gives 0, which SizeClubTurntable
        // treats as an unknown aspect.
        if (manifest == null || !(manifest.CanvasHeight > 0))
        {
            return 0;
        }

        return manifest.CanvasWidth / manifest.CanvasHeight;
    }

    private void UpdateClubTurntable(CabinetFrame snapshot)
    {
        // Snapshots with no Electrocoin frame or a position of 0 are ignored, so the frame stays
        // where it last was.
        if (_turntableTransform == null || ElectrocoinFrameAccess.Electrocoin(snapshot) is not { TurntablePosition: > 0 } ec)
        {
            return;
        }

        // Stores the move so that ApplyClubTurntable can also redraw it after a resize.
        _turntableFrom = ec.TurntablePosition;
        _turntableTo = ec.TurntableTarget;
        _turntableProgress = ec.TurntableMoveProgress;
        ApplyClubTurntable();
    }

    private void ApplyClubTurntable()
    {
        if (_turntableTransform == null || _turntableMasterFrame is not { } frame || _turntableRowWidth <= 0 || _turntableFrameWidth <= 0)
        {
            return;
        }

        // While a move is under way, the frame slides linearly from the source slot toward the
        // target slot. Example: progress 0.5 puts it halfway, and a target of 0 means no move.
        double left = ClubTurntableFrameLeft(_turntableFrom);
        if (_turntableTo > 0)
        {
            left += (ClubTurntableFrameLeft(_turntableTo) - left) * Math.Clamp(_turntableProgress, 0.0, 1.0);
        }

        // ClubTurntableFrameLeft measures from the row's left edge, but layout already places the
        // frame Margin.Left in from that edge, so the margin is subtracted.
        _turntableTransform.X = left - frame.Margin.Left;
    }

    private double ClubTurntableFrameLeft(int position)
    {
        // Positions are 1-based and clamped to the columns. Example: with a 1200 row, 4 columns
        // and a 400 frame, position 1 gives -50, clamped to 0. Position 3 gives 550, and position
        // 4 gives 850, clamped to 800 so the frame stays inside the row.
        int safe = Math.Clamp(position - 1, 0, _turntableStationCols - 1);
        return Math.Clamp(
            (safe + 0.5) * _turntableRowWidth / _turntableStationCols - _turntableFrameWidth / 2,
            0,
            Math.Max(0, _turntableRowWidth - _turntableFrameWidth));
    }

    // The stats dock: the master's panel on top, and below it one panel per station, only the
    // selected station's shown.
    private void BuildClubStatsDock()
    {
        // StatsPanel is taken out of the root grid so that it can join the dock, because it can
        // have only one parent.
        BodyRootGrid.Children.Remove(StatsPanel);

        var dock = new Grid { Margin = new Thickness(0, 12, 12, 12) };
        Grid.SetColumn(dock, 6);
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StatsPanel.Margin = new Thickness(0);
        Grid.SetColumn(StatsPanel, 0);
        Grid.SetRow(StatsPanel, 0);
        dock.Children.Add(StatsPanel);
        // All station panels share this star row and overlap there; visibility decides which one
        // is seen.
        dock.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (int index = 0; index < _stationContexts.Count; index++)
        {
            var panel = CreateStationStatsPanel(AsElectrocoin(_stationHosts[index]));
            _stationContexts[index].StatsPanel = panel;
            _stationStatsPanels.Add(panel);
            Grid.SetRow(panel, 1);
            // The panel at the stored index starts visible, and this ignores StatsPanelShown until
            // ShowDockedStationStats runs.
            panel.Visibility = index == _visibleStationStatsIndex ? Visibility.Visible : Visibility.Collapsed;
            dock.Children.Add(panel);
        }

        BodyRootGrid.Children.Add(dock);
        _clubStatsDock = dock;
    }

    private void ShowDockedStationStats(int stationIndex)
    {
        // An out-of-range index changes nothing, including the stored index.
        if (stationIndex < 0 || stationIndex >= _stationStatsPanels.Count)
        {
            return;
        }

        _visibleStationStatsIndex = stationIndex;
        for (int index = 0; index < _stationStatsPanels.Count; index++)
        {
            // When StatsPanelShown is false, every station panel is collapsed, but the chosen
            // index is still remembered for later.
            _stationStatsPanels[index].Visibility =
                StatsPanelShown && index == stationIndex ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private DiagnosticsPanel CreateStationStatsPanel(ElectrocoinCabinet host)
    {
        var panel = new DiagnosticsPanel
        {
            Symbols = host.Symbols,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // Each station panel gets the standard content and reads symbols from its own host.
        panel.ShowStandardContent();
        return panel;
    }

    // Each station's panel drives its own machine, and is seeded with the drift watermarks
    // saved beside that station's battery file.
    private void WireClubStationStatsPanels()
    {
        // Needs BuildClubStatsDock to have run first, since it reads the panels stored on each
        // context.
        if (!_oneWindowClub)
        {
            return;
        }

        for (int index = 0; index < _stationContexts.Count; index++)
        {
            var stationPanel = _stationContexts[index].StatsPanel;
            // Skips a station with no stats panel in its context.
            if (stationPanel == null)
            {
                continue;
            }

            EmulatorHost stationHost = _stationHosts[index];
            var stationElectrocoin = AsElectrocoin(stationHost);
            // Each handler captures this iteration's machine, so a button press acts on its own
            // station only.
            stationPanel.EmptyCashboxRequested += () => stationElectrocoin.EmptyCashbox();
            stationPanel.ClearLosingStreakRequested += () => stationElectrocoin.ResetLosingStreak();
            stationPanel.RestoreLosingStreakRequested += (current, longest) => stationElectrocoin.RestoreLosingStreak(current, longest);
            try
            {
                // The watermarks are looked up by the station's battery path.
                var saved = DriftWatermarkStore.Load(stationHost.BatteryPath);
                if (saved != null)
                {
                    stationPanel.SeedLifetimeDriftWatermarks(saved);
                }
            }
            catch
            {
                // No sidecar yet / corrupt file: the marks grow from this run.
            }
        }
    }

    private FrameworkElement MakeNodeFrame(CabinetView view)
    {
        // Clicking a node makes it the active one; its underbar shows only while it is active
        // (SetActiveView flips visibility).
        var underbar = BuildNodeUnderbar();
        // A transparent background, unlike a null one, is hit-testable, so a press on empty space
        // still reaches the handler.
        var node = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        node.Children.Add(view);
        node.Children.Add(underbar);
        // The final true makes the handler run even after the canvas has handled the press, so
        // clicking anywhere on the node selects it.
        node.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => SetActiveView(view)), true);
        // Keyed by view, which lets SetActiveView show the underbar that belongs to the active
        // node.
        _nodeUnderbars[view] = underbar;

        return new Border
        {
            Child = node,
            BorderBrush = NodeBorderBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(4),
        };
    }

    // A thin accent strip along the bottom of the node, hidden until the node is active.
    private static FrameworkElement BuildNodeUnderbar()
    {
        // The bar is not hit-testable, so it never takes clicks meant for the canvas beneath it.
        var bar = new Grid { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        bar.HorizontalAlignment = HorizontalAlignment.Stretch;
        bar.VerticalAlignment = VerticalAlignment.Bottom;
        // Star widths of 16, 68 and 16 make the accent span the middle 68% of the node's width.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Star) });
        var accent = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = NodeAccentBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetColumn(accent, 1);
        bar.Children.Add(accent);
        return bar;
    }

    private void SetActiveView(CabinetView view)
    {
        var previous = ActiveView;
        bool changed = !ReferenceEquals(view, previous);
        if (changed)
        {
            // Clears the selection only when the node really changes, before the editor is moved
            // to the new canvas.
            ClearSelection();
        }

        _activeStation = ReferenceEquals(view, BodyView) ? null : view;
        // The view must be BodyView or one of _stationViews, because the context is found by its
        // index in that list.
        _active = ReferenceEquals(view, BodyView) ? _masterContext : _stationContexts[_stationViews.IndexOf(view)];
        if (_activeStation != null)
        {
            // Choosing the master leaves the last station's docked panel as it was.
            ShowDockedStationStats(_stationViews.IndexOf(_activeStation));
        }

        // The diagnostics target follows the active node; for the master this is whatever
        // StatsPanel its context holds.
        _diagnosticsPanel = _active.StatsPanel;
        if (changed)
        {
            // The editor is moved only on a real change, and it is passed the old view so its
            // overlay can be unhooked.
            RetargetEditorTo(previous, view);
            // The diagnostics windows hang off a host, so a floating window for the old one
            // would keep reading it.
            _dipWindow?.Close();
            _dipWindow = null;
            _operatorWindow?.Close();
            _operatorWindow = null;
            UpdateStatusBar();
            UpdateTitle();
            // The toolbar zoom control belongs to the node you're standing on - re-point it
            // rather than leaving it showing whatever node was last active.
            SyncZoomControl();
            SyncGeorgeToggle();
        }

        // Only the active node's underbar is shown.
        foreach (var pair in _nodeUnderbars)
        {
            pair.Value.Visibility = ReferenceEquals(pair.Key, view) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // Club-mode station cycling: Tab steps forward through the stations, Shift+Tab backward.
    // A Tab chord mapped to a game button or coin is left to the game. Only the first press
    // moves the selection; key repeats are swallowed. Returns true when the key was consumed.
    private bool TryHandleStationCycleKeyDown(KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Tab)
        {
            return false;
        }

        if (!IsClub || _stationViews.Count == 0)
        {
            return false;
        }

        if (_editMode || IsTextEntryFocused())
        {
            return false;
        }

        int storedModifiers = (int)KeyChordInput.CurrentModifiers();
        // Only bare Tab or Shift+Tab cycle; any other modifier mix, such as Ctrl+Tab, is passed
        // on.
        bool shifted = storedModifiers == (int)Windows.System.VirtualKeyModifiers.Shift;
        if (!shifted && storedModifiers != 0)
        {
            return false;
        }

        // Both maps are keyed by (key, modifiers), so a chord bound to a button or coin keeps its
        // game meaning.
        if (_buttonKeyMap.ContainsKey(((int)args.Key, storedModifiers)) || _coinKeyMap.ContainsKey(((int)args.Key, storedModifiers)))
        {
            return false;
        }

        // The event is marked handled on repeats too, which is how held-key repeats get swallowed
        // without moving.
        args.Handled = true;
        if (!args.KeyStatus.WasKeyDown)
        {
            CycleActiveStation(!shifted);
        }

        return true;
    }

    private void CycleActiveStation(bool forward)
    {
        int count = _stationViews.Count;
        if (count == 0)
        {
            return;
        }

        // From the master (index -1), forward goes to the first station and backward to the last.
        // Otherwise, adding count - 1 instead of subtracting 1 keeps the sum positive. Example:
        // with 3 stations, backward from 0 gives (0 + 2) % 3 = 2.
        int current = _activeStation == null ? -1 : _stationViews.IndexOf(_activeStation);
        int next = current < 0
            ? (forward ? 0 : count - 1)
            : (current + (forward ? 1 : count - 1)) % count;
        SetActiveView(_stationViews[next]);
        // Focus goes back to the key sink so the next Tab or game key is seen.
        FocusKeySink();
    }

    // The editor's overlay is a child of the canvas it belongs to, so switching
    // nodes means moving it across rather than expecting a shared one.
    private void RetargetEditorTo(CabinetView previousView, CabinetView newView)
    {
        var previousOverlay = previousView.EditOverlayElement;
        var newOverlay = newView.EditOverlayElement;
        // The designer outline is reset before the overlay moves.
        _designer.ResetOutline();
        // Handlers come off the old overlay before they go on the new one, so pointer events are
        // never handled twice. A lost capture ends a drag the same way a release does.
        previousOverlay.PointerPressed -= OnOverlayPressed;
        previousOverlay.PointerMoved -= OnOverlayMoved;
        previousOverlay.PointerReleased -= OnOverlayReleased;
        previousOverlay.PointerCaptureLost -= OnOverlayReleased;
        newOverlay.PointerPressed += OnOverlayPressed;
        newOverlay.PointerMoved += OnOverlayMoved;
        newOverlay.PointerReleased += OnOverlayReleased;
        newOverlay.PointerCaptureLost += OnOverlayReleased;
        foreach (var handle in _handles.Values)
        {
            // Each handle is removed before being added, since a XAML element can sit in only one
            // panel.
            previousOverlay.Children.Remove(handle);
            newOverlay.Children.Add(handle);
        }

        // Outside edit mode the overlays' visibility is left as it is.
        if (_editMode)
        {
            previousOverlay.Visibility = Visibility.Collapsed;
            newOverlay.Visibility = Visibility.Visible;
        }

        // The handler is detached while ItemsSource is reassigned, so any selection change from
        // the reset is not handled.
        LayersList.SelectionChanged -= OnLayersSelectionChanged;
        LayersList.ItemsSource = _editorElements;
        LayersList.SelectionChanged += OnLayersSelectionChanged;

        // The property panel and handles are refreshed after the move so they match the new node.
        UpdatePropertyPanel();
        UpdateHandles();
    }

    private void StartClubStations()
    {
        foreach (var context in _stationContexts)
        {
            // Starts each station host in chain order.
            context.Host.Start();
        }
    }

    private void TeardownClub()
    {
        foreach (var context in _stationContexts)
        {
            // Each cleanup step swallows its own exception, so one failing station does not stop
            // the rest from being cleaned up.
            try { context.CabinetEffects?.DetachAll(); } catch { }
        }

        foreach (var nodeHost in _stationHosts)
        {
            // Hosts are disposed only after every context's effects have been detached.
            try { nodeHost.Dispose(); } catch { }
        }
    }

    // Per-ROM DIP overrides live in the data directory.
    private static string DipOverridesPath => System.IO.Path.Combine(SellarenStorage.DataDirectory, "dip-overrides.json");

    private void RegisterDipOverrides()
    {
        // Creates the store for the DIP overrides file in the data directory.
        _dipStore = new DipOverrideStore(DipOverridesPath);
    }

    private void OnMenuCabinetDipSwitches(object sender, RoutedEventArgs e)
    {
        // Focuses the DIP window if one is open and otherwise creates it. SetActiveView closes it
        // on a node switch.
        SellarenWindowChrome.OpenOrFocus(
            () => _dipWindow,
            window => _dipWindow = window,
            () => new DipSwitchesWindow(
                Electrocoin,
                _dipStore,
                NotifyDipChanged,
                _baselineManifest?.Name,
                OnMachineNameChanged,
                OnJackpotInTokensChanged,
                OnReportSelectedPercentageChanged));
    }

    private void OnMachineNameChanged(string name)
    {
        // A null name becomes an empty string, and surrounding whitespace is trimmed off.
        string trimmed = name?.Trim() ?? string.Empty;
        // Record with-expressions build new manifests, so the name is swapped into new values
        // rather than changed in place.
        _workingManifest = _workingManifest with { Name = trimmed };

        if (_baselineManifest != null)
        {
            // The baseline is updated too, so the rename is not seen as an unsaved change against
            // it.
            _baselineManifest = _baselineManifest with { Name = trimmed };
        }

        UpdateTitle();
        // WriteIntoOpenBundle picks the status text to show: saved, read-only bundle, or no bundle
        // to write.
        StatusText.Text = WriteIntoOpenBundle(
            path => BundleManifestNameWriter.Write(path, trimmed),
            saved: "Machine name saved.",
            readOnly: "Machine name changed (session only - bundle is read-only).",
            unsaved: "Machine name changed.");
    }

    private void OnJackpotInTokensChanged(bool[] flags)
    {
        // Applies the flags together with this ROM's stored DIP overrides, found by its SHA.
        Electrocoin.SetJackpotInTokens(flags, _dipStore.Get(_host.RomSha));
        // The win plan panel is rebuilt from a fresh DIP snapshot if it exists.
        _winPlanPanel?.Update(BuildWinPlanRows(Electrocoin.SnapshotDipSwitches()));

        StatusText.Text = WriteIntoOpenBundle(
            path => BundleProfileTokenWriter.Write(path, flags),
            saved: "Jackpot medium saved.",
            readOnly: "Jackpot medium changed (session only - bundle is read-only).",
            unsaved: "Jackpot medium changed.");
    }
}
