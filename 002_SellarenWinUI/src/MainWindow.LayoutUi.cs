/*
 * Runs the main window's layout-related UI: a draggable engineer overlay, building a club node
 * bundle from a ROM file, the scratch-session badge, the Punters floor and its handover of a
 * chosen machine, the ROM Variant menu and picker, and helpers for the soak test dialog. The
 * engineer overlay is driven by _engineerTextThisFrame through ApplyEngineerFrame, which makes the
 * overlay available or unavailable and then shows or hides it from the user's setting. A Punters
 * handover either rebuilds the host under this window around the live machine or relaunches the
 * window with another bundle. The ROM Variant menu and the bottom picker are rebuilt from the same
 * manifest list and both lead to SwitchRomVariant, which rewrites the bundle and relaunches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;
using Sellaren.Core.Punters;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electrocoin;
using Point = Windows.Foundation.Point;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    // Engineer display: a floating overlay the user can drag. Its position is
    // kept in the settings as a fraction of the free space around it.

    private void InitEngineerDisplay()
    {
        this.MenuEngineerDisplay.IsChecked = _settings.ShowEngineerDisplay;
        // The menu item stays disabled until a frame brings engineer text and
        // SetEngineerDisplayAvailable(true) enables it.
        this.MenuEngineerDisplay.IsEnabled = false;
        this.EngineerDisplayPanel.SizeChanged += this.OnEngineerDisplayPanelSizeChanged;
        // Starting from the reset state means a blank first frame is shown at once rather than
        // being held back.
        this.ResetEngineerDisplayText();
    }

    /// <summary>
    /// Uses _engineerTextThisFrame: any text, even blank, counts as a live frame and clears the
    /// missing-frame count, while a null frame adds to that count. Only after
    /// EngineerMissingFramesToHide null frames in a row is the display made unavailable, so a short
    /// gap does not make the overlay flicker.
    /// </summary>
    private void ApplyEngineerFrame()
    {
        if (this._engineerTextThisFrame != null)
        {
            this._engineerMissingFrames = 0;
            if (!this._engineerDisplayAvailable)
            {
                this.SetEngineerDisplayAvailable(true);
            }

            // Text is pushed only while the layer is visible; a hidden overlay still tracks
            // availability but leaves its text block alone.
            if (this.EngineerDisplayLayer.Visibility == Visibility.Visible)
            {
                this.UpdateEngineerDisplayText(this._engineerTextThisFrame);
            }
        }
        else if (this._engineerDisplayAvailable && ++this._engineerMissingFrames >= EngineerMissingFramesToHide)
        {
            this.SetEngineerDisplayAvailable(false);
        }
    }

    private void OnMenuDevEngineerDisplay(object sender, RoutedEventArgs e)
    {
        // The user's choice is saved even while the display is unavailable;
        // ApplyEngineerDisplayVisibility decides whether it takes effect now.
        this._settings.ShowEngineerDisplay = this.MenuEngineerDisplay.IsChecked;
        this.SaveSettings();
        this.ApplyEngineerDisplayVisibility();
    }

    private void SetEngineerDisplayAvailable(bool available)
    {
        this._engineerDisplayAvailable = available;
        this.MenuEngineerDisplay.IsEnabled = available;
        if (!available)
        {
            // Clearing the text on loss means stale readings are not shown when the display comes
            // back.
            this.ResetEngineerDisplayText();
        }

        this.ApplyEngineerDisplayVisibility();
    }

    private void ApplyEngineerDisplayVisibility()
    {
        // Both the user setting and live availability must hold before the overlay is shown.
        bool show = this._settings.ShowEngineerDisplay && this._engineerDisplayAvailable;
        this.EngineerDisplayLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            // Positioning only when shown matters because a collapsed layer has no useful
            // ActualWidth or ActualHeight to scale the stored fractions against.
            this.PositionEngineerDisplayFromSettings();
        }
    }

    private void PositionEngineerDisplayFromSettings()
    {
        // The stored fractions scale the free space, not the whole layer. Example: layer 800 wide,
        // panel 200 wide gives maxX 600, and a stored X of 0.25 puts the panel at left 150. A
        // panel wider than the layer gives maxX 0 and pins it to the left edge.
        double maxX = Math.Max(0, this.EngineerDisplayLayer.ActualWidth - this.EngineerDisplayPanel.ActualWidth);
        double maxY = Math.Max(0, this.EngineerDisplayLayer.ActualHeight - this.EngineerDisplayPanel.ActualHeight);
        double x = Math.Clamp(this._settings.EngineerDisplayX, 0, 1) * maxX;
        double y = Math.Clamp(this._settings.EngineerDisplayY, 0, 1) * maxY;
        Canvas.SetLeft(this.EngineerDisplayPanel, x);
        Canvas.SetTop(this.EngineerDisplayPanel, y);
    }

    /// <summary>
    /// Re-applies the saved fractions whenever the layer resizes, so the panel keeps its relative
    /// place and stays inside the layer.
    /// </summary>
    private void OnEngineerDisplayLayerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (this.EngineerDisplayLayer.Visibility == Visibility.Visible)
        {
            this.PositionEngineerDisplayFromSettings();
        }
    }

    /// <summary>
    /// A panel whose text changes size shifts the free space, so the same fraction is applied again
    /// to keep it in bounds.
    /// </summary>
    private void OnEngineerDisplayPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (this.EngineerDisplayLayer.Visibility == Visibility.Visible)
        {
            this.PositionEngineerDisplayFromSettings();
        }
    }

    /// <summary>
    /// Each drag step adds the pointer's translation to the current canvas offset and clamps to
    /// 0..max. Example: maxX 600, left 590, delta +30 gives 620, which is clamped to 600 so the
    /// panel cannot leave the layer.
    /// </summary>
    private void OnEngineerDisplayManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        double maxX = Math.Max(0, this.EngineerDisplayLayer.ActualWidth - this.EngineerDisplayPanel.ActualWidth);
        double maxY = Math.Max(0, this.EngineerDisplayLayer.ActualHeight - this.EngineerDisplayPanel.ActualHeight);
        double left = this.EngineerDisplayLeft() + e.Delta.Translation.X;
        double top = this.EngineerDisplayTop() + e.Delta.Translation.Y;
        Canvas.SetLeft(this.EngineerDisplayPanel, Math.Clamp(left, 0, maxX));
        Canvas.SetTop(this.EngineerDisplayPanel, Math.Clamp(top, 0, maxY));
    }

    private void OnEngineerDisplayManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        double maxX = Math.Max(0, this.EngineerDisplayLayer.ActualWidth - this.EngineerDisplayPanel.ActualWidth);
        double maxY = Math.Max(0, this.EngineerDisplayLayer.ActualHeight - this.EngineerDisplayPanel.ActualHeight);
        // Converts the final pixel offset back into a fraction. Example: left 150 with maxX 600
        // stores 0.25. When there is no free space (maxX 0) a dividing step is skipped and the
        // fixed fractions 0.5 and 0.06 are stored instead.
        this._settings.EngineerDisplayX = maxX <= 0 ? 0.5 : Math.Clamp(this.EngineerDisplayLeft() / maxX, 0, 1);
        this._settings.EngineerDisplayY = maxY <= 0 ? 0.06 : Math.Clamp(this.EngineerDisplayTop() / maxY, 0, 1);
        this.SaveSettings();
    }

    private double EngineerDisplayLeft()
    {
        // Canvas.GetLeft returns NaN when no left offset has been set yet, so it is treated as 0
        // to keep the drag arithmetic finite.
        double value = Canvas.GetLeft(this.EngineerDisplayPanel);
        return double.IsNaN(value) ? 0 : value;
    }

    private double EngineerDisplayTop()
    {
        double value = Canvas.GetTop(this.EngineerDisplayPanel);
        return double.IsNaN(value) ? 0 : value;
    }

    private void UpdateEngineerDisplayText(string text)
    {
        // Blank frames are held back for up to 24 frames before the
        // display actually goes blank.
        if (string.IsNullOrWhiteSpace(text))
        {
            // The counter counts blank frames in a row; once it reaches 24, later blank frames
            // fall through and are shown.
            if (this._engineerBlankFrames < 24)
            {
                this._engineerBlankFrames += 1;
                return;
            }
        }
        else
        {
            // Any non-blank frame restarts the hold-back, so a new run of blank frames has to
            // reach 24 again before it shows.
            this._engineerBlankFrames = 0;
        }

        // Skips re-assigning identical text so the text block is not touched on frames where
        // nothing changed.
        if (text == this._lastEngineerText)
        {
            return;
        }

        this._lastEngineerText = text;
        this.EngineerDisplayText.Text = text;
    }

    private void ResetEngineerDisplayText()
    {
        // Fills the display with EngineerDisplayWidth spaces, which presumably keeps the panel at
        // its full width rather than shrinking to nothing.
        string text = new string(' ', EngineerDisplayWidth);
        this._lastEngineerText = text;
        // Setting the counter to 24 means the next blank frame is applied straight away, with no
        // hold-back after a reset.
        this._engineerBlankFrames = 24;
        this.EngineerDisplayText.Text = text;
    }

    /// <summary>
    /// Returns null after reporting a read error, or when no profile is resolved; otherwise a
    /// starter bundle carrying the resolved profile JSON.
    /// </summary>
    private async Task<LayoutBundle?> BuildClubNodeFromRomAsync(string romPath)
    {
        byte[] romBytes;
        try
        {
            romBytes = await File.ReadAllBytesAsync(romPath);
        }
        catch (Exception ex)
        {
            await this.ShowErrorDialogAsync("Could not read ROM", ex.Message);
            return null;
        }

        // Loading profiler references reads the layouts and ROMs folders, so it runs on the thread
        // pool to keep the UI thread free.
        var references = await Task.Run(() => ProfilerReferences.Load(LayoutsFolder(), RomsFolder()));
        var resolved = await this.ResolveProfileForRomAsync(Path.GetFileName(romPath), romBytes, references);
        if (resolved == null)
        {
            return null; // no profile was resolved
        }

        (RomProfile gameProfile, string profileJson, _) = resolved.Value;

        // TryReadSoundRom gives a sound ROM and its hash, and its result is handed to the builder
        // as it stands.
        var (soundRom, soundSha) = TryReadSoundRom(romPath);

        string gameSha = AssetHash.Sha256Hex(romBytes);
        var (themeAssets, themeSlots) = ReelThemeDonor.FromFolder(
            LayoutsFolder(), gameProfile, gameSha);
        // Generated placeholder reel art is used only when no donor art was found and the profile
        // has both symbols and reel bands to draw from; otherwise the bundle goes on with the
        // empty theme.
        if (themeSlots.Count == 0 && gameProfile.Symbols != null && gameProfile.ReelBands != null)
        {
            (themeAssets, themeSlots) = PlaceholderReelArt.Generate(gameProfile.Symbols, gameProfile.ReelBands);
        }

        // gameSha is a 64-character SHA-256 hex string, so [..32] passes its first 32 characters.
        var built = CabinetLayoutBuilder.BuildStarter(
            gameProfile, romBytes, Path.GetFileName(romPath),
            soundRom, soundSha, gameSha[..32],
            gameProfile.Name, themeAssets, themeSlots);
        built.ProfileJson = profileJson;
        return built;
    }

    /// Seat number of the active station in a club; null when the window is
    /// not a club or has no active station.
    private int? ClubActiveSeat()
    {
        // Seats start at 2: the first station view (index 0) is seat 2, the second is seat 3. A
        // station not in _stationViews gives null.
        if (!this.IsClub || this._activeStation == null)
        {
            return null;
        }

        int index = this._stationViews.IndexOf(this._activeStation);
        return index < 0 ? null : index + 2;
    }

    private void ApplyScratchSessionMarker()
    {
        // The badge is only ever shown here, never collapsed; an arcade child hides the marker
        // even for a scratch session.
        if (this._host.IsScratchSession && !this._arcadeChild)
        {
            this.ScratchBadge.Visibility = Visibility.Visible;
        }
        // Runs after the badge is set because UpdateScratchDependentMenus reads the badge's
        // visibility as its scratch flag.
        this.UpdateScratchDependentMenus();
    }

    /// A scratch copy owns no snapshots of its own: whatever it captures would be lost
    /// when the window closes, so the Snapshots menu says so instead of offering a save
    /// that goes nowhere.
    private void UpdateScratchDependentMenus()
    {
        // The badge's visibility is the single source of the scratch state here, so anything that
        // changes the badge must call this method afterwards.
        bool scratch = this.ScratchBadge.Visibility == Visibility.Visible;
        this.MenuSnapshots.IsEnabled = !scratch;
        ToolTipService.SetToolTip(this.MenuSnapshots, scratch
            ? "Snapshots belong to the cabinet that owns this machine. This window is playing a copy, so it has nothing worth keeping."
            : null);
    }

    // Punters: View > Punters opens the floor of machines; a machine chosen
    // there is handed over to this window.

    private async void OnMenuViewPunters(object sender, RoutedEventArgs e)
    {
        // An open Punters window is brought forward instead of opening a second one. If raising it
        // throws, the field is cleared and a fresh window is built below.
        if (this._puntersWindow != null)
        {
            try { SellarenWindowChrome.ActivateAndRaise(this._puntersWindow); return; }
            catch { this._puntersWindow = null; }
        }

        // Guards the await below: a second menu click while the floor is still being built returns
        // at once.
        if (this._puntersOpening)
        {
            return;
        }

        this._puntersOpening = true;
        List<PuntersWindow.BundleInfo> bundles;
        PuntersFloor floor;
        try
        {
            this.StatusText.Text = "Punters: seating the layouts...";
            (bundles, floor) = await Task.Run(PuntersWindow.BuildFloor);
        }
        catch (Exception ex)
        {
            // The error dialog is not awaited, and the finally block still clears the opening flag
            // and restores the status bar.
            _ = this.ShowErrorDialogAsync("Could not open Punters", ex.Message);
            return;
        }
        finally
        {
            this._puntersOpening = false;
            this.UpdateStatusBar();
        }

        this._puntersWindow = new PuntersWindow(bundles, floor, this.OnPuntersPlayThis);
        SellarenWindowChrome.ActivateAndRaise(this._puntersWindow);
        // Clearing the field on close lets the next menu click build a new floor instead of trying
        // to raise a closed window.
        this._puntersWindow.Closed += (_, _) => this._puntersWindow = null;
    }

    /// A live electrocoin machine is swapped into this window in place; when
    /// that swap is refused the handover reports failure. Any other machine
    /// relaunches the window with the chosen bundle.
    private PuntersWindow.HandoverResult OnPuntersPlayThis(PuntersWindow.Handover handover)
    {
        // For an in-place swap, a success result carries the outgoing battery path back to the
        // Punters window (null for a scratch session).
        if (handover.LiveBoard is Sellaren.Core.Boards.Electrocoin.Machine electrocoin)
        {
            return this.TrySwapCabinetTo(handover, electrocoin, out string? released)
                ? new PuntersWindow.HandoverResult(true, released)
                : new PuntersWindow.HandoverResult(false, null);
        }

        // The relaunched machine uses the same battery file, so skip this
        // machine's shutdown save: it would overwrite the successor's.
        if (SamePath(this._host.BatteryPath, handover.BatteryPath))
        {
            // SamePath compares full paths without regard to case, so two spellings of one battery
            // file still count as the same.
            this._host.SuppressBatterySaveOnDispose();
        }

        // After a relaunch the result reports false with no released path.
        this.RelaunchWith(handover.BundlePath);
        return new PuntersWindow.HandoverResult(false, null);
    }

    /// Rebuilds the host under this window from the handed-over bundle, adopting
    /// the live machine. Returns false when this window cannot swap (a one-window
    /// club, a multi-node master, an active station, or a bundle that will not
    /// load). releasedBatteryPath is the outgoing battery path, or null for a
    /// scratch session.
    private bool TrySwapCabinetTo(PuntersWindow.Handover handover, Sellaren.Core.Boards.Electrocoin.Machine liveMachine, out string? releasedBatteryPath)
    {
        releasedBatteryPath = null;
        // These checks, and every other false return below, happen before the outgoing host is
        // touched, so a refused swap leaves the current machine running.
        if (this._oneWindowClub || this._isMultiNodeMaster || this._activeStation != null)
        {
            return false;
        }

        LayoutBundle target;
        try
        {
            target = LayoutBundleReader.ReadFile(handover.BundlePath);
        }
        catch
        {
            return false;
        }

        if (target.IsMultiNode)
        {
            return false;
        }

        byte[]? gameRom = target.GameRom();
        if (gameRom == null)
        {
            return false;
        }

        RomProfile profile;
        int heals = 0;
        try
        {
            // heals is passed on later to LoadLayoutFromBundle; a profile that fails validation
            // ends the swap with false.
            profile = BundleProfileLoader.LoadValidated(gameRom, target.ProfileJsonFor(), App.ProfileHeals, out heals);
        }
        catch
        {
            return false;
        }

        byte[]? gamePageBRom = target.GamePageBRom();
        // A profile that needs a paged ROM cannot run without the second program page.
        if (profile.RtsPagedRom && gamePageBRom == null)
        {
            return false;
        }

        EmulatorHost outgoing = this._host;
        // Taken before disposal, while the outgoing host can still be read; a scratch session has
        // no battery to release.
        string? releasedPath = outgoing.IsScratchSession ? null : outgoing.BatteryPath;

        // Bound windows are closed and the pacing drive stopped before the host is disposed, so
        // nothing drives or reads a disposed host.
        this.CloseHostBoundWindows(); // windows bound to the old host
        this.StopPacDrive();
        try
        {
            // The outgoing lifetime drift watermarks are saved unless the battery save was
            // suppressed; any failure is swallowed so the swap still goes ahead.
            if (!outgoing.BatterySaveOnDisposeSuppressed && this._diagnosticsPanel != null)
            {
                DriftWatermarkStore.Save(outgoing.BatteryPath, this._diagnosticsPanel.CaptureLifetimeDriftWatermarks());
            }
        }
        catch
        {
        }

        outgoing.StopMachineSounds();
        outgoing.Dispose();

        byte[]? soundRom = target.SoundRom();
        string batteryPath = VariantBattery.PathFor(target);
        // LoadBattery false with AdoptMachine set builds the new host around the machine already
        // running instead of restoring state from the battery file.
        EmulatorHost host = CabinetHosts.Create(target.Manifest.Board, new CabinetHostRequest
        {
            GameRom = gameRom,
            SoundRom = soundRom,
            BatteryPath = batteryPath,
            Profile = profile,
            Bundle = target,
            BundlePath = handover.BundlePath,
            DipSwitches = target.Manifest.DipSwitches,
            GamePageBRom = gamePageBRom,
            PercentLinkIndex = target.Manifest.PercentLinkIndex,
            ReportSelectedPercentage = target.Manifest.ReportSelectedPercentage,
            LoadBattery = false,
            AdoptMachine = liveMachine,
        });

        // Every startup field is replaced so later relaunches and variant switches work from the
        // new bundle, not the old one.
        this._host = host;
        this._startupGameRom = gameRom;
        this._startupBundle = target;
        this._startupBundlePath = handover.BundlePath;
        this._startupProfile = profile;
        this._startupSoundRom = soundRom;
        this._startupGamePageBRom = gamePageBRom;
        this._startupBatteryPath = batteryPath;
        this._startupDipSwitches = target.Manifest.DipSwitches;
        this._startupPercentLinkIndex = target.Manifest.PercentLinkIndex;
        this._startupReportSelectedPercentage = target.Manifest.ReportSelectedPercentage;
        this._startupRomVariantId = target.ResolveRomVariant()?.Id;
        // The handlers capture the local host, so each one reports against the host it was
        // attached to.
        AsElectrocoin(host).GeorgeStoppedOnDrift += () => this.OnGeorgeStoppedOnDrift(host);
        AsElectrocoin(host).GeorgeStoppedOnSpinLimit += () => this.OnGeorgeStoppedOnSpinLimit(host, "spins");
        AsElectrocoin(host).GeorgeStoppedOnMachineStuck += () => this.OnGeorgeStoppedOnMachineStuck(host);
        AsElectrocoin(host).RefreshDipPlan(this._dipStore.Get(host.RomSha));
        CrashBreadcrumb.SetRom(host.RomName);

        this.LoadLayoutFromBundle(target, handover.BundlePath, heals, HealFingerprint(gameRom));
        // Render timing, snapshot and reel inertia state are cleared so interpolation does not
        // blend frames from the old machine into the new one.
        this._lastSmootherSample = null;       // the successor's render clock starts fresh
        this._currSnapshot = null;
        this._hasLastRenderWallUs = false;
        this._reelInertia.Reset();
        // Each Apply call pushes the window's current settings onto the new host, which starts
        // with none of them.
        this.ApplyGeorgeDriftStop();
        this.ApplyGeorgeSpinStop();
        this.ApplyGeorgePlayStyle();
        this.ApplyGeorgeCollectPolicy();
        this.ApplyGeorgeYieldToPeerFeature();
        this.ApplyGeorgeKeepsHopperFilled();
        this.ApplyEmulateHopperLevels();
        this.ApplySaveGameStateOnFinish();
        this.ApplyTurboAvailability();
        this.ApplyMachineSoundState();

        this.SetSound(this.SoundToggleButton.IsChecked == true);
        // Turbo is switched off on every swap, while sound keeps the state of the toggle button.
        this.SetTurbo(false);
        this.SyncGeorgeToggle();
        this._diagnosticsPanel?.ResetTracking();

        try
        {
            // Watermarks stored next to the new host's battery file seed the diagnostics panel; a
            // missing or unreadable record leaves the freshly reset tracking as it is.
            DriftWatermarkValues? outgoingOwn = DriftWatermarkStore.Load(host.BatteryPath);
            if (outgoingOwn != null)
            {
                this._diagnosticsPanel?.SeedLifetimeDriftWatermarks(outgoingOwn);
            }
        }
        catch
        {
        }

        // Unlike ApplyScratchSessionMarker, this sets the badge both ways, because the new host
        // may or may not be a scratch session.
        this.ScratchBadge.Visibility = host.IsScratchSession ? Visibility.Visible : Visibility.Collapsed;
        this.UpdateScratchDependentMenus();
        // The pacing drive is started again before host.Start, mirroring the stop that came before
        // disposal.
        this.StartPacDrive();
        host.Start();
        this.UpdateStatusBar();

        // The out value is set only on success; every false return leaves it null.
        releasedBatteryPath = releasedPath;
        return true;
    }

    /// Close every window bound to the outgoing host and forget each, so nothing
    /// can reach a disposed host through a dangling field.
    private void CloseHostBoundWindows()
    {
        // The null-conditional Close allows for windows that were never opened.
        this._dipWindow?.Close();
        this._dipWindow = null;
        this._operatorWindow?.Close();
        this._operatorWindow = null;
        this._spoilersWindow?.Close();
        this._spoilersWindow = null;
        this._snapshotsWindow?.Close();
        this._snapshotsWindow = null;
        this._machineInfoWindow?.Close();
        this._machineInfoWindow = null;
        this._romProfileEditorWindow?.Close();
        this._romProfileEditorWindow = null;
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Full paths collapse relative parts, so "x\\..\\game.bat" and "GAME.BAT" in the same
            // folder match.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // When GetFullPath throws on a malformed path, the raw strings are compared instead,
            // still without regard to case.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// Rebuild the ROM Variant menu from the working manifest. Shown only for layouts
    /// carrying more than one bundled option. The checkmark follows the loaded
    /// variant; switching relaunches the bundle with the other program image.
    private void RebuildRomVariantMenu()
    {
        var variants = this._workingManifest.RomVariants;
        // With zero or one variant, or no layout open, the submenu is hidden but still cleared so
        // no stale items remain.
        bool show = this._layoutOpen && variants.Count > 1;
        this.MenuRomVariant.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        this.MenuRomVariant.Items.Clear();
        if (show)
        {
            foreach (LayoutRomVariant variant in variants)
            {
                // A blank name falls back to the variant id. The checkmark follows
                // _startupRomVariantId, compared without regard to case.
                var item = new ToggleMenuFlyoutItem
                {
                    Text = string.IsNullOrWhiteSpace(variant.Name) ? variant.Id : variant.Name,
                    Tag = variant.Id,
                    IsChecked = string.Equals(variant.Id, this._startupRomVariantId, StringComparison.OrdinalIgnoreCase),
                    IsEnabled = this._currentFilePath != null, // scratch copies have no bundle to rewrite
                };
                item.Click += this.OnMenuRomVariantClicked;
                this.MenuRomVariant.Items.Add(item);
            }
        }

        // The picker is refreshed on every menu rebuild so the two controls never disagree about
        // the loaded variant.
        this.RebuildRomVariantSelector(show, variants);
        this.ApplyPlatformViews();
    }

    /// Keep the bottom program picker synchronized with the same ROM Variant
    /// model as the menu. The picker is shown only when a multi-option layout
    /// is open, and shares the menu's enablement policy.
    private void RebuildRomVariantSelector(bool show, IReadOnlyList<LayoutRomVariant> variants)
    {
        // Changing Items or SelectedIndex from code raises SelectionChanged; the flag makes
        // OnRomVariantSelectorChanged ignore those events so a rebuild cannot trigger a relaunch.
        // The finally block resets it even if the rebuild throws.
        this._suppressRomVariantSelector = true;
        try
        {
            // The items are replaced only when they differ, so a rebuild with the same variants
            // leaves the existing items in place.
            if (!this.RomVariantSelectorItemsMatch(variants))
            {
                this.RomVariantSelector.Items.Clear();
                foreach (LayoutRomVariant variant in variants)
                {
                    this.RomVariantSelector.Items.Add(new ComboBoxItem
                    {
                        Content = string.IsNullOrWhiteSpace(variant.Name) ? variant.Id : variant.Name,
                        Tag = variant.Id,
                    });
                }
            }

            // With no id match the first entry is selected, and an empty list gives -1 (no
            // selection).
            int selected = 0;
            for (int i = 0; i < variants.Count; i++)
            {
                if (string.Equals(variants[i].Id, this._startupRomVariantId, StringComparison.OrdinalIgnoreCase))
                {
                    selected = i;
                    break;
                }
            }
            this.RomVariantSelector.SelectedIndex = variants.Count > 0 ? selected : -1;
            this.RomVariantSelector.IsEnabled = this._currentFilePath != null;
            this.RomVariantSelector.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            this._suppressRomVariantSelector = false;
        }
    }

    private bool RomVariantSelectorItemsMatch(IReadOnlyList<LayoutRomVariant> variants)
    {
        // Uses the same label rule as the menu, but compares ids and labels with exact,
        // case-sensitive string equality.
        if (this.RomVariantSelector.Items.Count != variants.Count)
        {
            return false;
        }

        for (int i = 0; i < variants.Count; i++)
        {
            LayoutRomVariant variant = variants[i];
            string label = string.IsNullOrWhiteSpace(variant.Name) ? variant.Id : variant.Name;
            if (this.RomVariantSelector.Items[i] is not ComboBoxItem item
                || item.Tag as string != variant.Id
                || item.Content as string != label)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only user changes get past the suppression flag. A selection without a string tag switches
    /// nothing but still calls FocusKeySink.
    /// </summary>
    private void OnRomVariantSelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this._suppressRomVariantSelector)
        {
            return;
        }

        if (this.RomVariantSelector.SelectedItem is ComboBoxItem item
            && item.Tag is string variantId)
        {
            this.SwitchRomVariant(variantId);
        }

        this.FocusKeySink();
    }

    private void OnMenuRomVariantClicked(object sender, RoutedEventArgs e)
    {
        // Clicking a toggle item flips its own checkmark; SwitchRomVariant rebuilds the menu on a
        // no-op or failure, which puts the checkmarks back.
        if (sender is not ToggleMenuFlyoutItem { Tag: string variantId })
        {
            return;
        }

        this.SwitchRomVariant(variantId);
    }

    /// The manifest's ROM Variant option switch: rewrite the bundle's
    /// program selection and relaunch into it.
    /// A scratch copy has no bundle file to switch.
    private void SwitchRomVariant(string variantId)
    {
        // Choosing the variant already loaded, or working without a bundle file, switches nothing
        // and only resets both controls to the current state.
        if (string.Equals(variantId, this._startupRomVariantId, StringComparison.OrdinalIgnoreCase)
            || this._currentFilePath == null)
        {
            this.RebuildRomVariantMenu();
            return;
        }

        // PrepareBundleWrite gives the path to write, or null together with an optional reason
        // that is appended to the status message.
        string? targetPath = this.PrepareBundleWrite(out string? reason);
        if (targetPath == null || !BundleRomVariantWriter.Write(targetPath, variantId))
        {
            this.StatusText.Text = "The program selection could not be saved to this bundle."
                + (reason == null ? string.Empty : " " + reason);
            this.RebuildRomVariantMenu();
            return;
        }

        // Relaunches with the path that was written, which is the one PrepareBundleWrite returned.
        this.RelaunchWith(targetPath);
    }

    private async void OnMenuDevSoak(object sender, RoutedEventArgs e)
    {
        // A board that shows its own soak-test window handles the request; otherwise the generic
        // dialog opens.
        if (this._host != null && this._host.TryShowBoardWindow("soak-test", this))
        {
            return;
        }

        await this.ShowSoakTestDialogAsync();
    }

    private static Sellaren.Core.Boards.Electrocoin.Machine BuildSoakMachine(
        byte[] rom,
        byte[]? romPageB,
        RomProfile profile,
        uint? seed,
        byte dipByte)
    {
        // A null seed uses the default board options; a given seed makes the run repeatable
        // through Seeded.
        Sellaren.Core.Boards.Electrocoin.Machine machine = ElectrocoinBoardSet.FromRom("Soak", rom, romPageB, profile, null).CreateMachine(
            seed is null ? ElectrocoinBoardOptions.Default : ElectrocoinBoardOptions.Seeded(seed.Value));
        // The DIP byte is loaded after the machine is created, so the soak runs with the chosen
        // switch settings.
        machine.DipSwitches.LoadByte(dipByte);
        return machine;
    }

    private string DipSettingsLine()
    {
        // No host means there are no DIP settings to summarise, and the empty line is returned.
        if (this._host == null)
        {
            return string.Empty;
        }

        return DipSettingsText.SummaryLine(this.Electrocoin.SnapshotDipSettings());
    }

    private static void UpdateSoakProgress(ProgressBar progress, TextBlock status, Sellaren.Core.Soak.SoakProgress p)
    {
        // The percentage is capped at 100, and a zero target gives 0 instead of dividing by zero.
        // Example: 250 of 1000 spins gives 25.
        progress.Value = p.TargetSpins > 0
            ? Math.Min(100, p.Spins * 100.0 / p.TargetSpins)
            : 0;
        // TenP values go through Pounds and stake pence through PoundsPence, so each amount is
        // shown in pounds.
        status.Text =
              $"{p.Spins}/{p.TargetSpins}   price {p.PriceLabel}   staked {PoundsPence(p.StakePence)}\n"
            + $"wagered {Pounds(p.WageredTenP)} (coins in)   won {Pounds(p.WinningsTenP)}\n"
            + $"RTP {p.RtpPercent:0.0}% (target {p.TargetPercent}%)   ETA {Eta(p.EtaSeconds)}\n"
            + $"drift {Pounds(p.DriftTenP)}   (min {Pounds(p.DriftMinTenP)}, max {Pounds(p.DriftMaxTenP)})";
    }

    private static void UpdateAccurateRtpProgress(ProgressBar progress, TextBlock status,
        Sellaren.Core.Soak.AccurateRtpProgress p)
    {
        // The same capped percentage as the plain soak, taken over the aggregate spins of all
        // runs.
        progress.Value = p.AggregateTargetSpins > 0
            ? Math.Min(100, p.AggregateSpins * 100.0 / p.AggregateTargetSpins)
            : 0;
        status.Text = $"Accurate RTP: {p.Detail}";
    }
}
