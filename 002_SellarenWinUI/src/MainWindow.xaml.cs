/*
 * Sets up the main window's startup sequence and builds the cabinet canvas from a layout. Once the
 * root grid loads, startup work runs one step at a time: error and update dialogs, legacy
 * conversion, a pending program open, and a new layout. Bundles come from command-line arguments
 * or the layouts folder, and an inert seed document is built when no bundle is chosen.
 * BuildCabinetFrom makes one control per manifest element, places it, and registers it for
 * editing, then adds the glass overlay and fits the view; ResetCabinet clears all of that state
 * again. Before each control is built, _pendingUpdaters and _pendingReelView are reset so its
 * builder can add to them, and afterwards they are stored per element id or discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using Sellaren.Cabinet;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI;
using Sellaren.WinUI.Rendering;
using MediaColor = Windows.UI.Color;
using PhysicalKey = Windows.System.VirtualKey;
namespace Sellaren.WinUI;
public sealed partial class MainWindow : ILayoutDesignerHost
{
    private async void OnRootGridLoadedForStartupError(
        object sender,
        RoutedEventArgs e)
    {
        // Unsubscribe first so the startup sequence runs only once, even if Loaded fires again
        // later.
        RootGrid.Loaded -= OnRootGridLoadedForStartupError;
        // The ??= keeps a new layout that is already queued and only computes the startup one when
        // nothing is pending.
        _pendingNewLayout ??= StartupNewLayout();
        var error = _startupLoadError;
        if (error is not null)
        {
            // Each step is awaited in turn, so at most one dialog or open runs at a time and they
            // appear in this order.
            await ShowErrorDialogAsync("Could not open layout", error);
        }
        if (_startupNewerLayout is { } newer)
        {
            // Cleared before the await so the same newer layout can't be offered a second time
            // while the dialog is open.
            _startupNewerLayout = null;
            await OfferUpdateForNewerLayoutAsync("Could not open layout", newer.Name, newer.Problem);
        }
        await RunPendingLegacyConversionAsync();
        var pendingPath = _pendingProgramOpen;
        if (pendingPath is not null)
        {
            // Cleared before opening so a re-entrant pass through this path sees nothing pending.
            _pendingProgramOpen = null;
            await ValidateAndOpenBundleAsync(pendingPath);
        }
        await RunStartupNewLayoutAsync();
        RefreshSharedLayoutId();
        ShowLaunchOpenNote();
    }

    /// <summary>
    /// Builds a document whose bundle holds only a manifest. The ROM is generated from a profile
    /// chosen from the first shipped profile JSON, or from null when there is none. Every other
    /// startup field is nulled so nothing from an earlier layout carries into this one.
    /// </summary>
    private LayoutDocument LoadInertSeedDocument()
    {
        var profile = InertSeed.ChooseProfile(FindAnyShippedProfileJson());
        var rom = InertSeed.BuildRom(profile);
        _startupGameRom = rom;
        _startupProfile = profile;
        _startupProfileJson = null;
        _startupBundle = null;
        _startupBundlePath = null;
        _startupSoundRom = null;
        _startupGamePageBRom = null;
        _startupDipSwitches = null;
        _startupPercentLinkIndex = null;
        _startupReportSelectedPercentage = null;
        _startupBatteryPath = SellarenStorage.BatteryPath("battery-inert.nvram");
        _currentFilePath = null;
        _openedProgramPath = null;
        var manifest = new LayoutManifest { Id = "inert", Name = "SELLAREN" };
        var catalogue = ResolveCatalogue(profile);
        // The cache directory is keyed by the manifest id, which keeps the inert document's cache
        // apart from real layouts.
        var cacheDir = Path.Combine(SellarenStorage.DataDirectory, "layout-cache", "inert");
        return LayoutDocument.Load(new LayoutBundle(manifest, null, null), catalogue, cacheDir);
    }

    private static string? FindAnyShippedProfileJson()
    {
        var folder = LayoutsFolder();
        if (folder is null)
        {
            return null;
        }
        var profilesDir = Path.Combine(folder, "profiles");
        if (!Directory.Exists(profilesDir))
        {
            return null;
        }
        // Uses whichever match the directory enumeration yields first; the file system decides
        // that order.
        var first = Directory.EnumerateFiles(profilesDir, "*.profile.json")
            .FirstOrDefault();
        return first is null ? null : File.ReadAllText(first);
    }

    internal static string? StartupBundlePath()
    {
        // The loop starts at 1 because args[0] is the executable path. The first openable argument
        // wins, either as an existing path or as a name resolved inside the layouts folder.
        var args = Environment.GetCommandLineArgs();
        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i];
            if (!ImportPlatforms.IsOpenable(arg))
            {
                continue;
            }
            if (File.Exists(arg))
            {
                return arg;
            }
            if (ResolveLayoutFilename(arg) is { } resolved)
            {
                return resolved;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the file-name part of the argument is used, so a path from another machine can still
    /// match a layout stored locally.
    /// </summary>
    private static string? ResolveLayoutFilename(string arg)
    {
        var folder = LayoutsFolder();
        if (folder is null)
        {
            return null;
        }
        var filename = Path.GetFileName(arg);
        var direct = Path.Combine(folder, filename);
        if (File.Exists(direct))
        {
            return direct;
        }
        // Falls back to a loose match that ignores case and punctuation. For example, "My
        // Layout.json" and "my_layout.JSON" both normalise to "mylayoutjson".
        var wanted = NormaliseLayoutName(filename);
        // A name with no letters or digits normalises to an empty string, which would match every
        // other such name, so it is rejected.
        if (wanted.Length == 0)
        {
            return null;
        }
        foreach (var path in ImportPlatforms.EnumerateOpenableFiles(folder))
        {
            if (NormaliseLayoutName(Path.GetFileName(path)) == wanted)
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, lower-cased; accented and other non-ASCII letters are
    /// dropped rather than folded.
    /// </summary>
    private static string NormaliseLayoutName(string s)
    {
        var letters = new System.Text.StringBuilder();
        foreach (var ch in s)
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                letters.Append(char.ToLowerInvariant(ch));
            }
        }
        return letters.ToString();
    }

    /// <summary>
    /// Returns 0 when either dimension is zero or negative; otherwise width over height, so 1600 by
    /// 1200 gives about 1.333.
    /// </summary>
    private static double CanvasAspect(LayoutManifest manifest) =>
        manifest.CanvasWidth > 0 && manifest.CanvasHeight > 0
            ? manifest.CanvasWidth / manifest.CanvasHeight
            : 0;

    private static string? FindStartupEngineBundle()
    {
        var folder = LayoutsFolder();
        if (folder is null)
        {
            return null;
        }
        // Returns the first bundle whose board seeds an empty start; bundles that fail to read are
        // skipped silently.
        foreach (var path in folder.GetBundleFiles())
        {
            try
            {
                var manifest = LayoutBundleReader.ReadFile(path).Manifest;
                if (BoardSets.SeedsEmptyStart(manifest.Board))
                {
                    return path;
                }
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    private static string? LayoutsFolder() => LayoutsLocation.Resolve();

    private void BuildCabinetFrom(
        LayoutManifest manifest,
        bool wireWindowChrome = true)
    {
        // Bindings are resolved and photo-anchored boxes derived before anything reads element
        // geometry, because every later placement uses this rewritten manifest.
        manifest = DeviceBindings.Resolve(manifest);
        manifest = manifest with
        {
            Elements = PhotoAnchorGeometry.DeriveBoxes(manifest.Elements, path => _document.PixelSize(path)),
        };
        var resources = Microsoft.UI.Xaml.Application.Current.Resources;
        // These casts require both lamp border keys to exist in the application resources.
        _borderLitBrush = (Brush)resources["LampBorderLit"];
        _borderDimBrush = (Brush)resources["LampBorderDim"];

        // The canvas and both overlays share the manifest size, so element coordinates line up
        // across all three layers.
        CabinetCanvas.Width = manifest.CanvasWidth;
        CabinetCanvas.Height = manifest.CanvasHeight;
        EditOverlay.Width = manifest.CanvasWidth;
        EditOverlay.Height = manifest.CanvasHeight;
        _spriteAssetScale = _document.AssetScale(manifest);
        GlowOverlay.Width = manifest.CanvasWidth;
        GlowOverlay.Height = manifest.CanvasHeight;
        ActiveView.SetCanvasBackground(HexColor.Brush(
            manifest.BackgroundColour, MediaColor.FromArgb(255, 21, 17, 11)));

        // Computed before the elements are built, because BuildElement reads _winPlanArrangement
        // when it sizes the win-plan panel.
        ComputeWinPlanLayout();
        var skipped = new List<string>();
        foreach (var element in manifest.Elements)
        {
            try
            {
                BuildElement(element);
            }
            catch (Exception ex) when (
                ex is NotSupportedException or KeyNotFoundException or InvalidOperationException)
            {
                skipped.Add($"{ElementDescription.Kind(element)} at {element.X:0}, {element.Y:0}: {ex.Message}");
            }
        }
        SkippedElements = skipped;

        // The glass overlay is added after all elements, so it is appended last and draws above
        // them.
        AddGlassOverlay(manifest);
        var boardTrimLogical = AddBoardFeatureOverlay(manifest);
        ActiveView.FitToContentBounds(manifest, boardTrimLogical);
        // When wireWindowChrome is false, reels and view-mode visibility are still configured, but
        // the stats panel, seat overlay, key bindings, accelerators, focus and status message are
        // all left alone.
        if (wireWindowChrome)
        {
            PointStatsPanelAtBoard();
            if (_isMultiNodeMaster)
            {
                StatsPanel.ShowConnectionOnly();
            }
            else
            {
                StatsPanel.ShowStandardContent();
            }
            UpdateStatsPanelVisibility();
        }
        _reelInertia.ConfigureForSymbolPitch(_host.ReelBands.StepsPerSymbol, BoardReelsLandFirmly);
        // The rest detent gets the reel bands only when the board settles on a detent; otherwise
        // it is configured with null.
        _reelRestDetent.Configure(BoardReelsSettleOnDetent ? _host.ReelBands : null);
        ApplyViewModeVisibility();
        if (!wireWindowChrome)
        {
            return;
        }
        RebuildSeatOverlay(manifest);
        ConfigurePlayResizeGrip();
        AddClubStationKeyBindings();
        RegisterLayoutAccelerators();
        FocusKeySink();

        if (skipped.Count > 0)
        {
            // One skipped element is shown in full; with several, the count and the first
            // description are shown.
            StatusText.Text = skipped.Count == 1
                ? "Not drawn: " + skipped[0]
                : $"{skipped.Count} elements not drawn. First: {skipped[0]}";
        }
    }

    private void ResetCabinet()
    {
        // PropertyChanged handlers are detached before the list is cleared so the old view models
        // no longer call into this window.
        foreach (var vm in _editorElements)
        {
            vm.PropertyChanged -= OnEditorElementChanged;
        }
        _editorElements.Clear();
        _controlById.Clear();
        _adornerById.Clear();
        _selected.Clear();
        ClearGroups();
        _updatersById.Clear();
        _reelViewById.Clear();
        _linePreview.ForgetSprites();
        ReleaseHeldButtonKeys();
        _buttonKeyMap.Clear();
        _coinKeyMap.Clear();
        _cabinetEffects.DetachAll();
        _winPlanPanel = null;
        _lastLinkedStationNumbers = Array.Empty<int>();
        _lastDipForWinPlan = 0xFF;
        _glassOverlay = null;
        _glassGlossBrush = null;
        CabinetCanvas.Children.Clear();
        GlowOverlay.Children.Clear();
        EditOverlay.Children.Clear();
        ResetGuideLines();
        // Edit handles are reused rather than recreated. Each is detached from its current parent,
        // because a XAML element can have only one parent, and is then re-added collapsed to the
        // EditOverlay that was just emptied.
        foreach (var handle in _handles.Values)
        {
            (handle.Parent as Canvas)?.Children.Remove(handle);
            handle.Visibility = Visibility.Collapsed;
            EditOverlay.Children.Add(handle);
        }
        ResetPlayResizeOverlay();
        // Accelerators are removed one by one from RootGrid because other accelerators there are
        // not tracked in this list.
        foreach (var accelerator in _layoutAccelerators)
        {
            RootGrid.KeyboardAccelerators.Remove(accelerator);
        }
        _layoutAccelerators.Clear();
        _fallbackKeyChords.Clear();
    }

    /// <summary>
    /// The first matching arm wins. Reels try the board-neutral builder first and fall back to
    /// BuildReel when it returns null. Glass elements get an empty placeholder because
    /// AddGlassOverlay draws the real glass. Unmatched kinds go to BoardNeutralVisuals.Build, and a
    /// null result means no control is drawn.
    /// </summary>
    private FrameworkElement? CreateControl(LayoutElement element) => element switch
    {
        BackgroundElement bg => BuildBackground(bg),
        StaticImageElement img => BuildImage(img.Image, img.Fit),
        TextLabelElement label => BuildLabel(label),
        PriceOfPlayElement price => BuildPriceOfPlay(price),
        GlassOverlayElement glass => new Border { Background = null },
        ReelElement reel => BoardNeutralVisuals.BuildBoardReel(reel, _host, _pendingUpdaters, _workingManifest) ?? BuildReel(reel),
        ButtonElement button => BuildButton(button),
        SegmentDisplayElement segment => BuildSegmentDisplay(segment),
        LampElement lamp => BuildLamp(lamp),
        HopperIndicatorElement hopper => BuildHopper(hopper),
        PayoutChuteElement chute => BuildPayoutChute(chute),
        StatsPanelElement stats => BuildStatsPanel(stats),
        _ => BoardNeutralVisuals.Build(element, _host, _pendingUpdaters, new SymbolArtworkLookup(_document, CurrentReelSymbolState).Image)
    };

    private EditorElement? BuildElement(LayoutElement element)
    {
        // A fresh updater list is set before CreateControl so the builder can append per-frame
        // updaters for this element alone.
        _pendingUpdaters = new List<Action<CabinetFrame>>();
        _pendingReelView = null;
        var view = CreateControl(element);
        if (view is null)
        {
            // When no control is built, the list is dropped and null is returned, so nothing is
            // placed or registered.
            _pendingUpdaters = null;
            return null;
        }
        ScopePendingUpdatersToBoard(element);
        Place(view, element);
        if (element is StatsPanelElement stats && stats.Kind == StatsPanelKind.WinPlan)
        {
            ApplyWinPlanGeometry(view);
        }
        return RegisterEditable(element, view);
    }

    private void RebuildElementControl(EditorElement vm)
    {
        var updatedRecord = vm.ToRecord();
        // The old control's index in the canvas is kept so the rebuilt control goes back at the
        // same stacking position; -1 means there was no old control, so the new one is appended.
        var zIndex = -1;
        if (_controlById.TryGetValue(vm.Id, out var oldControl))
        {
            _cabinetEffects.DetachForRoot(oldControl);
            zIndex = CabinetCanvas.Children.IndexOf(oldControl);
            CabinetCanvas.Children.Remove(oldControl);
        }
        _controlById.Remove(vm.Id);
        _updatersById.Remove(vm.Id);
        _reelViewById.Remove(vm.Id);
        _pendingUpdaters = new List<Action<CabinetFrame>>();
        _pendingReelView = null;
        var newControl = CreateControl(updatedRecord);
        if (newControl is not null)
        {
            newControl.Width = updatedRecord.Width;
            newControl.Height = updatedRecord.Height;
            // This matches Place, including which element kinds take pointer input, but it inserts
            // at a saved index instead of always appending.
            newControl.IsHitTestVisible =
                updatedRecord is ButtonElement or ReelElement or PayoutChuteElement;
            if (updatedRecord is StatsPanelElement statsForGeometry
                && statsForGeometry.Kind == StatsPanelKind.WinPlan)
            {
                ApplyWinPlanGeometry(newControl);
            }
            Canvas.SetLeft(newControl, updatedRecord.X);
            Canvas.SetTop(newControl, updatedRecord.Y);
            // If the old control was at index 4 of 5, removal leaves 4 children, so 4 < 4 fails
            // and Add puts it last, which is where it was. Index 2 of 5 instead inserts at 2.
            if (zIndex >= 0 && zIndex < CabinetCanvas.Children.Count)
            {
                CabinetCanvas.Children.Insert(zIndex, newControl);
            }
            else
            {
                CabinetCanvas.Children.Add(newControl);
            }
            _controlById[vm.Id] = newControl;
            ScopePendingUpdatersToBoard(updatedRecord);
            _updatersById[vm.Id] = _pendingUpdaters;
            if (updatedRecord is ReelElement reelRecord && _pendingReelView is not null)
            {
                // A reel view is recorded only when the builder set _pendingReelView; it is stored
                // with the reel index.
                _reelViewById[vm.Id] = (_pendingReelView, reelRecord.ReelIndex);
            }
        }
        // Cleared afterwards so a later builder call can't add to this element's list by mistake.
        _pendingUpdaters = null;
        _pendingReelView = null;
    }

    private void ScopePendingUpdatersToBoard(LayoutElement element)
    {
        // Board 0 updaters receive the frame unchanged. So do all updaters when there is no host
        // platform or nothing was queued.
        if (element.BoardIndex == 0)
        {
            return;
        }
        var platform = _host?.Platform;
        var updaters = _pendingUpdaters;
        if (platform is null || updaters is null || updaters.Count == 0)
        {
            return;
        }
        var board = element.BoardIndex;
        for (var i = 0; i < updaters.Count; i++)
        {
            // Each delegate is copied to a local before wrapping. If the lambda read updaters[i]
            // instead, it would get the wrapper itself and recurse. Every wrapped updater receives
            // platform.FrameFor(frame, board) instead of the raw frame.
            var update = updaters[i];
            updaters[i] = frame => update(platform.FrameFor(frame, board));
        }
    }

    private void ApplyWinPlanHeightForMode()
    {
        foreach (var editor in _editorElements)
        {
            if (editor.Source is StatsPanelElement stats
                && stats.Kind == StatsPanelKind.WinPlan
                && _controlById.TryGetValue(editor.Id, out var control))
            {
                control.Width = editor.Width;
                // In play mode with the Stack arrangement, NaN height lets the win-plan panel size
                // to its content; in every other case it uses the editor's stored height.
                control.Height = _editMode || _winPlanArrangement != WinPlanArrangement.Stack ? editor.Height : double.NaN;
            }
        }
    }

    private void ApplyWinPlanGeometry(FrameworkElement view)
    {
        if (!_editMode && _winPlanArrangement == WinPlanArrangement.Stack)
        {
            view.Height = double.NaN;
        }
    }

    private void ComputeWinPlanLayout()
    {
        // A master box always stacks its win plan, whatever the board would choose.
        if (_active.IsMasterBox)
        {
            _winPlanArrangement = WinPlanArrangement.Stack;
            return;
        }
        _winPlanArrangement = BoardWinPlanArrangement();
    }

    private void ApplyViewModeVisibility()
    {
        foreach (var vm in _editorElements)
        {
            if (vm.HideInViewMode)
            {
                ApplyHiddenElementVisibility(vm);
            }
        }
    }

    private void ApplyHiddenElementVisibility(EditorElement vm)
    {
        if (!_controlById.TryGetValue(vm.Id, out var control))
        {
            return;
        }
        // In edit mode, hidden elements stay visible but dimmed with HiddenInPlayOpacity, and
        // still honour IsVisible. In play mode they are collapsed.
        if (_editMode)
        {
            control.Opacity = HiddenInPlayOpacity;
            control.Visibility = vm.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            control.Visibility = Visibility.Collapsed;
        }
    }

    private void Place(FrameworkElement view, LayoutElement element)
    {
        view.Width = element.Width;
        view.Height = element.Height;
        // Only buttons, reels and payout chutes take hit testing; all other controls let pointer
        // input pass through.
        view.IsHitTestVisible = element is ButtonElement or ReelElement or PayoutChuteElement;
        Canvas.SetLeft(view, element.X);
        Canvas.SetTop(view, element.Y);
        CabinetCanvas.Children.Add(view);
    }

    private void AddGlassOverlay(LayoutManifest manifest)
    {
        // The generation number is bumped before anything else, so a detection still running from
        // an earlier call sees a mismatch and discards its result.
        var gen = ++_glassGen;
        RemoveGlassOverlay();
        if (!_settings.GlassReflection)
        {
            return;
        }
        var glass = manifest.Elements.OfType<GlassOverlayElement>().FirstOrDefault();
        // GlassIntensity is a percentage scaled by the glass element's opacity. For example, 60
        // with an opacity of 0.5 gives 0.3; with no glass element it gives 0.6.
        var intensity = _settings.GlassIntensity / 100.0 * (glass?.Opacity ?? 1.0);
        // An explicit glass image takes precedence and returns early. With a fit it fills the
        // element's box; without one it is stretched over the whole canvas at the origin. Either
        // way it uses glass.Opacity rather than the combined intensity.
        if (glass?.Image is { } overlayImage)
        {
            if (glass.Fit is { } fit)
            {
                InsertGlassOverlay(
                    GlassOverlayBuilder.BuildImageOverlay(
                        _document.Image(overlayImage),
                        glass.Width,
                        glass.Height,
                        glass.Opacity,
                        fit),
                    glass.X,
                    glass.Y);
            }
            else
            {
                InsertGlassOverlay(
                    GlassOverlayBuilder.BuildImageOverlay(
                        _document.Image(overlayImage),
                        manifest.CanvasWidth,
                        manifest.CanvasHeight,
                        glass.Opacity,
                        ImageFit.Stretch),
                    0,
                    0);
            }
            return;
        }
        var background = GlassOverlayBuilder.PhotoBackground(manifest);
        if (background is not null && _document.Assets.TryGetValue(background.Image, out var bytes))
        {
            // If detection has already completed, the result is applied at once. Otherwise it is
            // awaited in the background and the task is discarded.
            var detectionTask = GlassOverlayBuilder.DetectAsync(bytes);
            if (detectionTask.IsCompletedSuccessfully)
            {
                ApplyPhotoOrLegacyGlass(detectionTask.Result, background, manifest, intensity);
                return;
            }
            _ = AwaitPhotoGlassAsync(detectionTask, gen, background, manifest, intensity);
            return;
        }
        // Reached when there is no glass image and no photo background with bytes in the
        // document's assets.
        InsertLegacyGloss(manifest, intensity);
    }

    private void ApplyPhotoOrLegacyGlass(
        GlassOverlayBuilder.Detection detection,
        BackgroundElement background,
        LayoutManifest manifest,
        double intensity)
    {
        // Falls back to the legacy gloss when the detection yields no photo overlay.
        var photo = GlassOverlayBuilder.BuildPhotoOverlay(detection, background, intensity);
        if (photo is not null)
        {
            InsertGlassOverlay(photo);
            return;
        }
        InsertLegacyGloss(manifest, intensity);
    }

    private async Task AwaitPhotoGlassAsync(
        Task<GlassOverlayBuilder.Detection> detect,
        int gen,
        BackgroundElement background,
        LayoutManifest manifest,
        double intensity)
    {
        GlassOverlayBuilder.Detection detection;
        try
        {
            detection = await detect;
        }
        catch
        {
            // A failed detection falls back to the legacy gloss, but only if no newer glass build
            // has started and reflection is still enabled.
            if (gen == _glassGen && _settings.GlassReflection)
            {
                InsertLegacyGloss(manifest, intensity);
            }
            return;
        }
        if (gen != _glassGen || !_settings.GlassReflection)
        {
            return;
        }
        // Removes whatever overlay is present first so _glassOverlay only ever refers to one
        // overlay on the canvas.
        RemoveGlassOverlay();
        ApplyPhotoOrLegacyGlass(detection, background, manifest, intensity);
    }

    private void InsertLegacyGloss(LayoutManifest manifest, double intensity)
    {
        var gloss = GlassOverlayBuilder.BuildLegacyGloss(
            manifest.CanvasWidth,
            manifest.CanvasHeight,
            intensity,
            out var brush);
        // The gloss brush is kept in a field alongside the overlay; RemoveGlassOverlay clears
        // both.
        _glassGlossBrush = brush;
        InsertGlassOverlay(gloss);
    }

    private void InsertGlassOverlay(Microsoft.UI.Xaml.UIElement overlay, double left = 0, double top = 0)
    {
        // The overlay ignores hit testing so clicks reach the controls beneath. It is appended
        // last, so it draws over every element already on the canvas.
        overlay.IsHitTestVisible = false;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(overlay, left);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(overlay, top);
        _glassOverlay = overlay;
        CabinetCanvas.Children.Add(overlay);
    }

    private void RemoveGlassOverlay()
    {
        if (_glassOverlay is not null)
        {
            CabinetCanvas.Children.Remove(_glassOverlay);
            _glassOverlay = null;
        }
        _glassGlossBrush = null;
    }

    private Image BuildImage(string path, ImageFit fit)
    {
        var image = new Image
        {
            Source = _document.Image(path),
            Stretch = fit.ToStretch(),
            IsHitTestVisible = false,
        };
        // When the document reports a capped drawn box for this image and fit, the image is given
        // that exact size and Fill stretch instead of the fit's own stretch.
        if (_document.AsDrawnBoxIfCapped(path, fit) is var drawnBox and not null)
        {
            image.Width = drawnBox.Value.width;
            image.Height = drawnBox.Value.height;
            image.Stretch = Stretch.Fill;
        }
        return image;
    }

    private FrameworkElement BuildBackground(BackgroundElement bg)
    {
        var image = BuildImage(bg.Image, bg.Fit);
        // With no colour set, the bare image is returned.
        if (string.IsNullOrWhiteSpace(bg.Colour))
        {
            return image;
        }
        // An image with an explicit width is pinned top-left; otherwise the grid would centre it,
        // and the colour fill would show on every side.
        if (!double.IsNaN(image.Width))
        {
            image.HorizontalAlignment = HorizontalAlignment.Left;
            image.VerticalAlignment = VerticalAlignment.Top;
        }

        return new Grid
        {
            Background = HexColor.Brush(bg.Colour, MediaColor.FromArgb(0, 0, 0, 0)),
            IsHitTestVisible = false,
            Children = { image },
        };
    }

    private FrameworkElement BuildLabel(TextLabelElement label) =>
        LabelVisual.Build(label, SecondaryText, _pendingUpdaters);

    private FrameworkElement BuildPriceOfPlay(PriceOfPlayElement element) =>
        element.Style switch
        {
            PriceOfPlayStyle.Sticker => BuildPriceSticker(element),
            _ => BuildPriceCaption(element),
        };
}
