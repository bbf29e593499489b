using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from SettingsWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class SettingsWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private TextBlock CategoryTitleText;
    private TextBlock ArcadeReadOnlyText;
    private ScrollViewer SettingsScrollViewer;
    private StackPanel PanelGeneral;
    private StackPanel PanelSound;
    private StackPanel PanelVisuals;
    private StackPanel PanelGeorge;
    private StackPanel PanelBoard;
    private StackPanel PanelEmulation;
    private StackPanel PanelLibrary;
    private StackPanel PanelDiagnostics;
    private StackPanel PanelDeveloper;
    private Border CardDeveloperTools;
    private ToggleSwitch ShowDeveloperToolsSwitch;
    private Border CardRamDump;
    private Border CardPlayStats;
    private ToggleSwitch PlayStatsToggle;
    private ToggleSwitch OpenRamDumpAfterExportSwitch;
    private Border CardPacDrive;
    private Expander PacDriveMappingExpander;
    private StackPanel PacDriveMappingPanel;
    private ToggleSwitch PacDriveSwitch;
    private Border CardGeorgeDrift;
    private Border CardGeorgeSpinStop;
    private NumberBox GeorgeSpinStopBox;
    private ToggleSwitch StopGeorgeAtSpinsSwitch;
    private NumberBox GeorgeDriftStopBox;
    private ToggleSwitch StopGeorgeAtDriftSwitch;
    private Border CardEffects;
    private Border CardGlass;
    private Border CardReels;
    private Border CardReelLamps;
    private ComboBox ReelLampsBox;
    private Slider ReelStopFirmnessSlider;
    private TextBlock ReelStopFirmnessValue;
    private Slider ReelSettleBounceAmountSlider;
    private TextBlock ReelSettleBounceAmountValue;
    private ToggleSwitch ReelSettleBounceSwitch;
    private Slider GlassIntensitySlider;
    private TextBlock GlassIntensityValue;
    private ToggleSwitch GlassReflectionSwitch;
    private Slider SegmentGlowIntensitySlider;
    private TextBlock SegmentGlowIntensityValue;
    private ToggleSwitch SegmentGlowSwitch;
    private Slider BloomIntensitySlider;
    private TextBlock BloomIntensityValue;
    private ToggleSwitch LampBloomSwitch;
    private ComboBox VisualEffectsQualityBox;
    private Border CardDefaultSound;
    private Border CardGameVolume;
    private Border CardMachineSounds;
    private ContentControl MachineSoundKindPanel;
    private CheckBox SoundCoinInCheck;
    private CheckBox SoundCoinRejectedCheck;
    private CheckBox SoundHopperMotorCheck;
    private CheckBox SoundCoinPayoutCheck;
    private CheckBox SoundPayoutSlideCheck;
    private CheckBox SoundReelSpinCheck;
    private CheckBox SoundMeterCheck;
    private Slider MachineSoundVolumeSlider;
    private TextBlock MachineSoundVolumeValue;
    private ToggleSwitch MachineSoundsSwitch;
    private ToggleSwitch GameVolumeSwitch;
    private ToggleSwitch DefaultSoundOnSwitch;
    private Border CardKeepAspect;
    private Border CardAlwaysOnTop;
    private Border CardAutoFitCanvas;
    private Border CardSaveGameState;
    private Border CardReloadSetRam;
    private Border CardCheckUpdates;
    private Border CardLayoutCompatibilityUpdates;
    private Border CardLayoutsFolder;
    private Border CardLegacyLayoutFolders;
    private Border CardDataFolder;
    private Border CardLegacyImport;
    private Button LegacyImportButton;
    private TextBlock DataFolderText;
    private TextBlock DataFolderPendingText;
    private CheckBox CopyDataFolderBox;
    private Button ChangeDataFolderButton;
    private HyperlinkButton ResetDataFolderLink;
    private StackPanel LegacyFolderRows;
    private ToggleSwitch OpenDialogShortcutsSwitch;
    private TextBlock LayoutsFolderText;
    private Button ChangeLayoutsButton;
    private HyperlinkButton ResetLayoutsFolderLink;
    private ToggleSwitch LayoutCompatibilityUpdatesSwitch;
    private ToggleSwitch CheckUpdatesSwitch;
    private ToggleSwitch ReloadSetRamSwitch;
    private ToggleSwitch SaveGameStateSwitch;
    private ToggleSwitch AutoFitCanvasOnSaveSwitch;
    private ToggleSwitch AlwaysOnTopSwitch;
    private ToggleSwitch KeepAspectRatioSwitch;
    private AutoSuggestBox SettingsSearchBox;
    private ListView NavList;
    private ListViewItem NavBoard;

    private bool _contentLoaded;

    /// <summary>Loads SettingsWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///SettingsWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            CategoryTitleText = target.As<TextBlock>();
            break;
        case 3:
            ArcadeReadOnlyText = target.As<TextBlock>();
            break;
        case 4:
            SettingsScrollViewer = target.As<ScrollViewer>();
            break;
        case 5:
            PanelGeneral = target.As<StackPanel>();
            break;
        case 6:
            PanelSound = target.As<StackPanel>();
            break;
        case 7:
            PanelVisuals = target.As<StackPanel>();
            break;
        case 8:
            PanelGeorge = target.As<StackPanel>();
            break;
        case 9:
            PanelBoard = target.As<StackPanel>();
            break;
        case 10:
            PanelEmulation = target.As<StackPanel>();
            break;
        case 11:
            PanelLibrary = target.As<StackPanel>();
            break;
        case 12:
            PanelDiagnostics = target.As<StackPanel>();
            break;
        case 13:
            PanelDeveloper = target.As<StackPanel>();
            break;
        case 14:
            CardDeveloperTools = target.As<Border>();
            break;
        case 15:
            ShowDeveloperToolsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ShowDeveloperToolsSwitch)).Toggled += this.OnShowDeveloperToolsToggled;
            break;
        case 16:
            CardRamDump = target.As<Border>();
            break;
        case 17:
            CardPlayStats = target.As<Border>();
            break;
        case 18:
            PlayStatsToggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.PlayStatsToggle)).Toggled += this.OnPlayStatsToggled;
            break;
        case 19:
            OpenRamDumpAfterExportSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.OpenRamDumpAfterExportSwitch)).Toggled += this.OnOpenRamDumpAfterExportToggled;
            break;
        case 20:
            CardPacDrive = target.As<Border>();
            break;
        case 21:
            PacDriveMappingExpander = target.As<Expander>();
            break;
        case 22:
            PacDriveMappingPanel = target.As<StackPanel>();
            break;
        case 23:
            PacDriveSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.PacDriveSwitch)).Toggled += this.OnPacDriveToggled;
            break;
        case 24:
            CardGeorgeDrift = target.As<Border>();
            break;
        case 25:
            CardGeorgeSpinStop = target.As<Border>();
            break;
        case 26:
            GeorgeSpinStopBox = target.As<NumberBox>();
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)(this.GeorgeSpinStopBox)).ValueChanged += this.OnGeorgeSpinStopValueChanged;
            break;
        case 27:
            StopGeorgeAtSpinsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.StopGeorgeAtSpinsSwitch)).Toggled += this.OnStopGeorgeAtSpinsToggled;
            break;
        case 28:
            GeorgeDriftStopBox = target.As<NumberBox>();
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)(this.GeorgeDriftStopBox)).ValueChanged += this.OnGeorgeDriftStopValueChanged;
            break;
        case 29:
            StopGeorgeAtDriftSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.StopGeorgeAtDriftSwitch)).Toggled += this.OnStopGeorgeAtDriftToggled;
            break;
        case 30:
            CardEffects = target.As<Border>();
            break;
        case 31:
            CardGlass = target.As<Border>();
            break;
        case 32:
            CardReels = target.As<Border>();
            break;
        case 33:
            CardReelLamps = target.As<Border>();
            break;
        case 34:
            ReelLampsBox = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.ReelLampsBox)).SelectionChanged += this.OnReelLampsChanged;
            break;
        case 35:
            ReelStopFirmnessSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.ReelStopFirmnessSlider)).ValueChanged += this.OnReelStopFirmnessChanged;
            break;
        case 36:
            ReelStopFirmnessValue = target.As<TextBlock>();
            break;
        case 37:
            ReelSettleBounceAmountSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.ReelSettleBounceAmountSlider)).ValueChanged += this.OnReelSettleBounceAmountChanged;
            break;
        case 38:
            ReelSettleBounceAmountValue = target.As<TextBlock>();
            break;
        case 39:
            ReelSettleBounceSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ReelSettleBounceSwitch)).Toggled += this.OnReelSettleBounceToggled;
            break;
        case 40:
            GlassIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.GlassIntensitySlider)).ValueChanged += this.OnGlassIntensityChanged;
            break;
        case 41:
            GlassIntensityValue = target.As<TextBlock>();
            break;
        case 42:
            GlassReflectionSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.GlassReflectionSwitch)).Toggled += this.OnGlassReflectionToggled;
            break;
        case 43:
            SegmentGlowIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.SegmentGlowIntensitySlider)).ValueChanged += this.OnSegmentGlowIntensityChanged;
            break;
        case 44:
            SegmentGlowIntensityValue = target.As<TextBlock>();
            break;
        case 45:
            SegmentGlowSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.SegmentGlowSwitch)).Toggled += this.OnSegmentGlowToggled;
            break;
        case 46:
            BloomIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.BloomIntensitySlider)).ValueChanged += this.OnBloomIntensityChanged;
            break;
        case 47:
            BloomIntensityValue = target.As<TextBlock>();
            break;
        case 48:
            LampBloomSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.LampBloomSwitch)).Toggled += this.OnLampBloomToggled;
            break;
        case 49:
            VisualEffectsQualityBox = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.VisualEffectsQualityBox)).SelectionChanged += this.OnVisualEffectsQualityChanged;
            break;
        case 50:
            CardDefaultSound = target.As<Border>();
            break;
        case 51:
            CardGameVolume = target.As<Border>();
            break;
        case 52:
            CardMachineSounds = target.As<Border>();
            break;
        case 53:
            MachineSoundKindPanel = target.As<ContentControl>();
            break;
        case 54:
            SoundCoinInCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinInCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinInCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 55:
            SoundCoinRejectedCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinRejectedCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinRejectedCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 56:
            SoundHopperMotorCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundHopperMotorCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundHopperMotorCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 57:
            SoundCoinPayoutCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinPayoutCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinPayoutCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 58:
            SoundPayoutSlideCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundPayoutSlideCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundPayoutSlideCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 59:
            SoundReelSpinCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundReelSpinCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundReelSpinCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 60:
            SoundMeterCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundMeterCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundMeterCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 61:
            MachineSoundVolumeSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.MachineSoundVolumeSlider)).ValueChanged += this.OnMachineVolumeChanged;
            break;
        case 62:
            MachineSoundVolumeValue = target.As<TextBlock>();
            break;
        case 63:
            MachineSoundsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.MachineSoundsSwitch)).Toggled += this.OnMachineSoundsToggled;
            break;
        case 64:
            GameVolumeSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.GameVolumeSwitch)).Toggled += this.OnGameVolumeToggled;
            break;
        case 65:
            DefaultSoundOnSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.DefaultSoundOnSwitch)).Toggled += this.OnDefaultSoundOnToggled;
            break;
        case 66:
            CardKeepAspect = target.As<Border>();
            break;
        case 67:
            CardAlwaysOnTop = target.As<Border>();
            break;
        case 68:
            CardAutoFitCanvas = target.As<Border>();
            break;
        case 69:
            CardSaveGameState = target.As<Border>();
            break;
        case 70:
            CardReloadSetRam = target.As<Border>();
            break;
        case 71:
            CardCheckUpdates = target.As<Border>();
            break;
        case 72:
            CardLayoutCompatibilityUpdates = target.As<Border>();
            break;
        case 73:
            CardLayoutsFolder = target.As<Border>();
            break;
        case 74:
            CardLegacyLayoutFolders = target.As<Border>();
            break;
        case 75:
            CardDataFolder = target.As<Border>();
            break;
        case 76:
            CardLegacyImport = target.As<Border>();
            break;
        case 77:
            LegacyImportButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LegacyImportButton)).Click += this.OnLegacyImport;
            break;
        case 78:
            DataFolderText = target.As<TextBlock>();
            break;
        case 79:
            DataFolderPendingText = target.As<TextBlock>();
            break;
        case 80:
            CopyDataFolderBox = target.As<CheckBox>();
            break;
        case 81:
            ChangeDataFolderButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ChangeDataFolderButton)).Click += this.OnChangeDataFolder;
            break;
        case 82:
            ResetDataFolderLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ResetDataFolderLink)).Click += this.OnResetDataFolder;
            break;
        case 83:
            LegacyFolderRows = target.As<StackPanel>();
            break;
        case 84:
            OpenDialogShortcutsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.OpenDialogShortcutsSwitch)).Toggled += this.OnOpenDialogShortcutsToggled;
            break;
        case 85:
            LayoutsFolderText = target.As<TextBlock>();
            break;
        case 86:
            ChangeLayoutsButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ChangeLayoutsButton)).Click += this.OnChangeLayoutsFolder;
            break;
        case 87:
            ResetLayoutsFolderLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ResetLayoutsFolderLink)).Click += this.OnResetLayoutsFolder;
            break;
        case 88:
            LayoutCompatibilityUpdatesSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.LayoutCompatibilityUpdatesSwitch)).Toggled += this.OnLayoutCompatibilityUpdatesToggled;
            break;
        case 89:
            CheckUpdatesSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.CheckUpdatesSwitch)).Toggled += this.OnCheckForUpdatesToggled;
            break;
        case 90:
            ReloadSetRamSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ReloadSetRamSwitch)).Toggled += this.OnReloadSetRamToggled;
            break;
        case 91:
            SaveGameStateSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.SaveGameStateSwitch)).Toggled += this.OnSaveGameStateToggled;
            break;
        case 92:
            AutoFitCanvasOnSaveSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.AutoFitCanvasOnSaveSwitch)).Toggled += this.OnAutoFitCanvasOnSaveToggled;
            break;
        case 93:
            AlwaysOnTopSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.AlwaysOnTopSwitch)).Toggled += this.OnAlwaysOnTopToggled;
            break;
        case 94:
            KeepAspectRatioSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.KeepAspectRatioSwitch)).Toggled += this.OnKeepAspectRatioToggled;
            break;
        case 95:
            SettingsSearchBox = target.As<AutoSuggestBox>();
            ((global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)(this.SettingsSearchBox)).TextChanged += this.OnSearchTextChanged;
            ((global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)(this.SettingsSearchBox)).QuerySubmitted += this.OnSearchQuerySubmitted;
            break;
        case 96:
            NavList = target.As<ListView>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.NavList)).SelectionChanged += this.OnNavSelectionChanged;
            break;
        case 97:
            NavBoard = target.As<ListViewItem>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
