using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Buttons;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.UI;
using MediaStretch = Microsoft.UI.Xaml.Media.Stretch;

namespace Sellaren.WinUI;

/// <summary>Reaches the Electrocoin-specific surface of the node this window is showing, and the
/// board rendering that depends on it. An emulator node carries its board in
/// <see cref="EmulatorHost.Extension"/>; these are the only code paths that know the concrete cabinet.</summary>
public sealed partial class MainWindow
{
    /// <summary>The active node's Electrocoin cabinet: what the bench and its diagnostics drive.</summary>
    private ElectrocoinCabinet Electrocoin => AsElectrocoin(_host);

    /// <summary>The active node's Electrocoin cabinet, or null when the node carries none.</summary>
    private ElectrocoinCabinet? ElectrocoinOrNull => ElectrocoinOf(_host);

    /// <summary>The active node's lamp map; null when the node carries no Electrocoin cabinet.</summary>
    private LampMap? ActiveLampMap => ElectrocoinOrNull?.Lamps;

    /// <summary>Applies an action to the Electrocoin cabinet of every node that carries one.</summary>
    private void BroadcastToElectrocoinNodes(Action<ElectrocoinCabinet> apply)
    {
        foreach (var node in AllNodeHosts())
        {
            if (ElectrocoinOf(node) is { } cabinet)
                apply(cabinet);
        }
    }

    /// <summary>
    /// Throws for any node without an Electrocoin cabinet; code that may run on such a node goes
    /// through ElectrocoinOrNull instead.
    /// </summary>
    private static ElectrocoinCabinet AsElectrocoin(EmulatorHost host) =>
        ElectrocoinOf(host)
            ?? throw new InvalidCastException("The node is not an Electrocoin cabinet.");

    /// <summary>
    /// Null both for a host that is not a BoardHost and for a board whose extension is some other
    /// type.
    /// </summary>
    private static ElectrocoinCabinet? ElectrocoinOf(EmulatorHost host) =>
        (host as BoardHost)?.Extension as ElectrocoinCabinet;

    /// <summary>True when the active cabinet is an OXO community station or the OXO Pattern Game.</summary>
    private bool UsesPatternLegend => Electrocoin.IsOxoCommunityStation || Electrocoin.IsOxoPatternGame;

    /// <summary>Subscribes to the cabinet's George stop events and refreshes its DIP plan from the
    /// store.</summary>
    private void AttachBoardHostEvents()
    {
        AttachAutoplayStops(_host);
        // Without this return, the Electrocoin property below would throw on a node that carries
        // no cabinet.
        if (ElectrocoinOrNull is null)
            return;

        // The handlers read _host when they fire, not when they are attached, so they pass
        // whichever node is active at that moment.
        Electrocoin.GeorgeStoppedOnDrift += () => OnGeorgeStoppedOnDrift(_host);
        Electrocoin.GeorgeStoppedOnSpinLimit += () => OnGeorgeStoppedOnSpinLimit(_host, "spins");
        Electrocoin.GeorgeStoppedOnMachineStuck += () => OnGeorgeStoppedOnMachineStuck(_host);

        // The DIP plan is looked up in the store by the ROM's SHA.
        Electrocoin.RefreshDipPlan(_dipStore.Get(_host.RomSha));
    }

    /// <summary>Wires the statistics panel's cashbox and losing-streak requests to the cabinet.</summary>
    private void WireStatsPanelBoardActions()
    {
        // The cabinet is looked up when the request arrives, so a request made while the active
        // node has no cabinet does nothing.
        StatsPanel.EmptyCashboxRequested += () => ElectrocoinOrNull?.EmptyCashbox();
        StatsPanel.ClearLosingStreakRequested += () => ElectrocoinOrNull?.ResetLosingStreak();
        StatsPanel.RestoreLosingStreakRequested += (cur, lon) =>
            ElectrocoinOrNull?.RestoreLosingStreak(cur, lon);
    }

    private bool BoardHasDipPlan => ElectrocoinOrNull is not null;

    /// <summary>Applies the manifest's DIP byte (all off when it records none) and, where the board
    /// allows it, its percent link, then refreshes the win plan.</summary>
    private void ApplyBoardOperatorSettings(LayoutManifest manifest)
    {
        // A manifest with no DIP byte sets every switch off rather than leaving the previous
        // node's switches in place.
        Electrocoin.ApplyDipByte(manifest.DipSwitches ?? 0);
        // A recorded link is ignored on a board whose percent links cannot be set.
        if (manifest.PercentLinkIndex is { } link && Electrocoin.PercentLinksSettable)
            Electrocoin.SetPercentLinkIndex(link);
        _winPlanPanel?.Update(BuildWinPlanRows(Electrocoin.SnapshotDipSwitches()));
    }

    /// <summary>The board's defined reel symbols, for the legend panel; null when the node carries
    /// no Electrocoin cabinet.</summary>
    private IEnumerable<ReelSymbol>? BoardReelSymbols =>
        ElectrocoinOrNull?.Symbols.DefinedSymbols;

    private string BoardSymbolGlyph(ReelSymbol symbol) =>
        Electrocoin.Symbols.Glyph(symbol);

    /// <summary>True when the loaded bundle's ROM profile carries a generated-by marker; false when
    /// there is no profile or it will not parse.</summary>
    private bool LoadedLayoutUsesDraftProfile()
    {
        try
        {
            // Any failure reading or parsing the profile is caught below and reported as false,
            // not as a draft.
            string profileJson = _document.ProfileJson;
            return !string.IsNullOrWhiteSpace(profileJson)
                && BoardSets.UsesRomProfile(_document.Manifest.Board)
                && !string.IsNullOrEmpty(RomProfileJson.Deserialize(profileJson).GeneratedBy);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Assesses whether the club nodes' battery files agree with each other, through
    /// <see cref="ClubBatteryCoherence"/>.</summary>
    private static string AssessClubBatteries(IReadOnlyList<string> nodeBatteryPaths) =>
        ClubBatteryCoherence.AssessFiles(nodeBatteryPaths);

    /// <summary>Adds the board's feature overlay to the cabinet canvas; null when the node carries
    /// no Electrocoin cabinet.</summary>
    private double? AddBoardFeatureOverlay(LayoutManifest manifest) =>
        ElectrocoinOrNull is { } board
            ? OsrFeatureOverlay.Add(CabinetCanvas, _updatersById, board, manifest)
            : null;

    /// <summary>Whether the host's board has a test switch to drive: an Electrocoin cabinet whose game wires one.</summary>
    private static bool BoardHasTestSwitch(EmulatorHost? host) =>
        ElectrocoinOf(host) is { } board && board.OperatorSwitches.TestMode is not null;

    /// <summary>
    /// Throws when the host carries no Electrocoin cabinet.
    /// </summary>
    private static void SetBoardTestSwitch(EmulatorHost host, bool down) =>
        AsElectrocoin(host).SetOperatorSwitch(OperatorSwitch.TestMode, down);

    /// <summary>The statistics legend needs the same board vocabulary as the reel strip.</summary>
    private void PointStatsPanelAtBoard()
    {
        if (ElectrocoinOrNull is { } board)
            StatsPanel.Symbols = board.Symbols;
    }

    /// <summary>True when the cabinet's reels use multi-step decode or crisp landing.</summary>
    private bool BoardReelsLandFirmly =>
        ElectrocoinOrNull is { } e && (e.ReelMultiStepDecode || e.ReelCrispLanding);

    /// <summary>True when the cabinet's reels snap to their rest detent.</summary>
    private bool BoardReelsSettleOnDetent =>
        ElectrocoinOrNull is { } e && e.ReelRestDetentEnabled;

    /// <summary>The win plan layout: a pyramid for the pattern games or three winning symbols, a
    /// grid for four, otherwise a stack.</summary>
    private WinPlanArrangement BoardWinPlanArrangement()
    {
        // Checked before UsesPatternLegend, which reads Electrocoin and would throw on a node
        // without a cabinet.
        if (ElectrocoinOrNull is null)
            return WinPlanArrangement.Stack;
        if (UsesPatternLegend)
            return WinPlanArrangement.Pyramid;

        int winningSymbols = Electrocoin.Symbols.DefinedSymbols.Count(symbol => Electrocoin.Symbols.IsWinning(symbol));
        return winningSymbols switch
        {
            3 => WinPlanArrangement.Pyramid,
            4 => WinPlanArrangement.Grid,
            _ => WinPlanArrangement.Stack
        };
    }

    /// <summary>Tell the WYSIWYG legend which DIP switch settings it is showing.</summary>
    private void UpdateBoardWinPlan(CabinetFrame snapshot)
    {
        if (_winPlanPanel is null)
            return;
        var electrocoin = snapshot.Electrocoin();
        // The panel is rebuilt only when the frame's DIP byte differs from the one last drawn.
        if (electrocoin is null || electrocoin.DipSwitches == _lastDipForWinPlan)
            return;
        // Switches are built from the frame's DIP byte, not from the cabinet's live switches, so
        // the panel matches the frame being shown.
        var raw = new DipSwitches();
        raw.LoadByte(electrocoin.DipSwitches);
        _winPlanPanel.Update(BuildWinPlanRows(raw));
        _lastDipForWinPlan = electrocoin.DipSwitches;
    }

    /// <summary>The win plan rows for the given DIP switches, with the lamp state recorded in
    /// <see cref="_winPlanRowLamps"/> and <see cref="_winPlanValueLamps"/>.</summary>
    private IReadOnlyList<PaytableRowViewModel> BuildWinPlanRows(DipSwitches dip) =>
        WinPlanPanel.BuildRows(_active.IsMasterBox, Electrocoin, _document, dip,
            _winPlanRowLamps, _winPlanValueLamps);

    /// <summary>The port and mask of the lamp behind a control button, or null where the board
    /// drives none.</summary>
    private (int Port, byte Mask)? BoardButtonLamp(CabinetButton button) =>
        MapLampFor(button) is { } lamp ? (lamp.Port, lamp.Mask) : null;

    /// <summary>Whether the board drives a lamp behind the Cancel button.</summary>
    private bool BoardHasCancelLamp => ActiveLampMap?.Cancel is not null;

    /// <summary>Whether the board drives a bank-collect lamp.</summary>
    private bool BoardHasBankCollectLamp => ActiveLampMap?.BankCollect is not null;

    /// <summary>The bank-collect lamp when the board has one, else the Cancel lamp.</summary>
    private (int Port, byte Mask)? BoardCollectSecondLamp =>
        ActiveLampMap?.BankCollect is { } e ? (e.Port, e.Mask)
            : ActiveLampMap?.Cancel is { } f ? (f.Port, f.Mask)
            : null;

    /// <summary>True while the reels are held and the hold lamp's flash is on.</summary>
    private static bool BoardCancelGlowOn(CabinetFrame snapshot)
    {
        var electrocoin = snapshot.Electrocoin();
        return electrocoin is { ReelsHeld: true, HoldLampFlashOn: true };
    }

    /// <summary>The lamp behind a control button from the active lamp map; null where the board
    /// drives none.</summary>
    private LampAddress? MapLampFor(CabinetButton button)
    {
        var lamps = ActiveLampMap;
        // Buttons not listed here, and every button when no lamp map is active, have no lamp.
        return lamps is null ? null : button switch
        {
            CabinetButton.Hold1 => lamps.Hold1,
            CabinetButton.Hold2 => lamps.Hold2,
            CabinetButton.Hold3 => lamps.Hold3,
            CabinetButton.Collect => lamps.Collect,
            CabinetButton.Cancel => lamps.Cancel,
            CabinetButton.Start => lamps.Start,
            CabinetButton.Autoplay => lamps.Auto,
            _ => null
        };
    }

    /// <summary>A price-of-play caption, kept in step with the DIP-resolved price.</summary>
    private TextBlock BuildPriceCaption(PriceOfPlayElement element)
    {
        var caption = new TextBlock
        {
            FontSize = element.FontSize,
            FontWeight = element.Bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = HexColor.Brush(element.Colour, SecondaryText),
            TextAlignment = element.Align switch
            {
                TextAlign.Center => TextAlignment.Center,
                TextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            },
            VerticalAlignment = VerticalAlignment.Center
        };
        if (!string.IsNullOrEmpty(element.FontFamily))
            caption.FontFamily = LayoutFont.Family(element.FontFamily, element.Bold);

        // When the DIPs do not set the price, the element's own format is replaced by a plain "{0}
        // play" format, here and in the updater below.
        var priceFormat = Electrocoin.DipsControlEconomics ? element.Format : "{0} play";
        // The initial text comes from the cabinet's current settings; the updater replaces it
        // whenever the DIP byte or plan changes.
        caption.Text = DipSettingsText.PriceOfPlay(priceFormat, Electrocoin.SnapshotDipSettings());
        WireDipCost(snapshot =>
        {
            var raw = new DipSwitches();
            raw.LoadByte(snapshot.ElectrocoinDipSwitches());
            caption.Text = DipSettingsText.PriceOfPlay(priceFormat, Electrocoin.ResolveDipSettings(raw));
        });
        return caption;
    }

    /// <summary>A price sticker: the stake above the play label on a filled, bordered field, kept
    /// in step with the DIP-resolved stake.</summary>
    private Border BuildPriceSticker(PriceOfPlayElement element)
    {
        var ink = HexColor.Brush(element.StickerTextColour, Color.FromArgb(255, 255, 255, 255));
        var costLine = StickerLine(StickerCostFontSize, ink);
        var straplineLine = StickerLine(StickerPlayFontSize, ink);
        straplineLine.Text = element.PlayLabel;

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(costLine);
        stack.Children.Add(straplineLine);

        var sticker = new Border
        {
            Background = HexColor.Brush(element.StickerFill, Color.FromArgb(255, 204, 0, 0)),
            BorderBrush = HexColor.Brush(element.BorderColour, Color.FromArgb(255, 255, 255, 255)),
            BorderThickness = new Thickness(element.BorderThickness),
            CornerRadius = new CornerRadius(0)
        };
        // The Viewbox scales both lines uniformly to fit the sticker, so the font sizes set only
        // the ratio between the two lines.
        sticker.Child = new Viewbox
        {
            Stretch = MediaStretch.Uniform,
            Margin = new Thickness(2),
            Child = stack
        };

        costLine.Text = Electrocoin.SnapshotDipSettings().StakeLabel;
        WireDipCost(snapshot =>
        {
            var raw = new DipSwitches();
            raw.LoadByte(snapshot.ElectrocoinDipSwitches());
            costLine.Text = Electrocoin.ResolveDipSettings(raw).StakeLabel;
        });
        return sticker;
    }

    /// <summary>One centred line of the price sticker in a bold Impact face.</summary>
    private static TextBlock StickerLine(double fontSize, Brush foreground) => new()
    {
        FontSize = fontSize,
        FontFamily = new FontFamily("Impact, Arial Black"),
        FontWeight = FontWeights.Bold,
        Foreground = foreground,
        TextAlignment = TextAlignment.Center,
        LineHeight = fontSize,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight
    };

    /// <summary>Queues an updater that calls back whenever the frame's DIP byte or the cabinet's
    /// DIP plan changes.</summary>
    private void WireDipCost(Action<CabinetFrame> onDipChanged)
    {
        // Every call keeps its own last DIP byte and plan. Starting from 0xff with no plan, the
        // first frame triggers the callback unless its DIP byte is 0xff and the cabinet has no
        // plan; callers set their initial text themselves for that case.
        byte lastDip = 0xff;
        DipPlan? lastPlan = null;
        _pendingUpdaters.Add(snapshot =>
        {
            var plan = Electrocoin.DipPlan;
            // Plans are compared by reference, so a newly assigned plan object triggers the
            // callback even when its contents are the same.
            if (snapshot.ElectrocoinDipSwitches() == lastDip && ReferenceEquals(plan, lastPlan))
                return;
            lastDip = snapshot.ElectrocoinDipSwitches();
            lastPlan = plan;
            onDipChanged(snapshot);
        });
    }

    /// <summary>Machine Info: the board's own window where it has one, else the machine info
    /// window for the active cabinet.</summary>
    private void OnMenuCabinetMachineInfo(object sender, RoutedEventArgs e)
    {
        if (_host.TryShowBoardWindow("machine-info", this))
            return;
        // With no board window and no Electrocoin cabinet, nothing opens.
        if (ElectrocoinOrNull is null)
            return;
        SellarenWindowChrome.OpenOrFocus(
            () => _machineInfoWindow,
            w => _machineInfoWindow = w,
            () => new MachineInfoWindow(Electrocoin));
    }

    /// <summary>Dev: the ROM profile editor on the loaded bundle; relaunches on the bundle when the
    /// editor asks for a reload.</summary>
    private void OnMenuDevRomProfileEditor(object sender, RoutedEventArgs e)
    {
        // The editor works on the bundle file, so it does not open when no file is loaded.
        if (_host is null || ElectrocoinOrNull is null || string.IsNullOrEmpty(_currentFilePath))
            return;
        SellarenWindowChrome.OpenOrFocus(
            () => _romProfileEditorWindow,
            w => _romProfileEditorWindow = w,
            () => new RomProfileEditorWindow(Electrocoin, _currentFilePath),
            w => w.ReloadRequested += () => RelaunchWith(_currentFilePath));
    }

    /// <summary>Sets simulated low cash on every node's Electrocoin cabinet.</summary>
    private void ApplySimulateLowCashToNodes(bool on) =>
        BroadcastToElectrocoinNodes(host => host.SimulateLowCash = on);

    private bool BoardHasRamDump => ElectrocoinOrNull is not null;

    /// <summary>Dumps the active node's diagnostics, then appends the club link diagnostics.</summary>
    private void DumpBoardDiagnostics(string path)
    {
        Electrocoin.DumpDiagnostics(path);
        // The club link section is appended after the node's own dump, so it follows it in the
        // file.
        AppendClubLinkDiagnostics(path);
    }

    /// <summary>Appends the club link diagnostics of the master's cabinet in a one-window club, else
    /// of the active node's cabinet.</summary>
    private void AppendClubLinkDiagnostics(string path) =>
        AsElectrocoin(_oneWindowClub ? _masterContext.Host : _host).AppendClubLinkDiagnostics(path);

    /// <summary>The cabinet's engineer text for the frame, or null off an Electrocoin cabinet.</summary>
    private static string? BoardEngineerText(CabinetFrame snapshot) =>
        snapshot.Electrocoin()?.EngineerText;
}
