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
    private AutoSuggestBox SettingsSearchBox;
    private ListView NavList;
    private ListViewItem NavBoard;
    private TextBlock CategoryTitleText;
    private TextBlock ArcadeReadOnlyText;
    private ScrollViewer SettingsScrollViewer;
    private StackPanel PanelGeneral;
    private Border CardKeepAspect;
    private ToggleSwitch KeepAspectRatioSwitch;
    private Border CardAlwaysOnTop;
    private ToggleSwitch AlwaysOnTopSwitch;
    private Border CardAutoFitCanvas;
    private ToggleSwitch AutoFitCanvasOnSaveSwitch;
    private Border CardSaveGameState;
    private ToggleSwitch SaveGameStateSwitch;
    private Border CardReloadSetRam;
    private ToggleSwitch ReloadSetRamSwitch;
    private Border CardCheckUpdates;
    private ToggleSwitch CheckUpdatesSwitch;
    private Border CardLayoutCompatibilityUpdates;
    private ToggleSwitch LayoutCompatibilityUpdatesSwitch;
    private Border CardLayoutsFolder;
    private TextBlock LayoutsFolderText;
    private Button ChangeLayoutsButton;
    private HyperlinkButton ResetLayoutsFolderLink;
    private Border CardLegacyLayoutFolders;
    private ToggleSwitch OpenDialogShortcutsSwitch;
    private StackPanel LegacyFolderRows;
    private Border CardDataFolder;
    private TextBlock DataFolderText;
    private TextBlock DataFolderPendingText;
    private Button ChangeDataFolderButton;
    private HyperlinkButton ResetDataFolderLink;
    private CheckBox CopyDataFolderBox;
    private Border CardLegacyImport;
    private Button LegacyImportButton;
    private StackPanel PanelSound;
    private Border CardDefaultSound;
    private ToggleSwitch DefaultSoundOnSwitch;
    private Border CardGameVolume;
    private ToggleSwitch GameVolumeSwitch;
    private Border CardMachineSounds;
    private ToggleSwitch MachineSoundsSwitch;
    private Slider MachineSoundVolumeSlider;
    private TextBlock MachineSoundVolumeValue;
    private ContentControl MachineSoundKindPanel;
    private CheckBox SoundCoinInCheck;
    private CheckBox SoundCoinRejectedCheck;
    private CheckBox SoundHopperMotorCheck;
    private CheckBox SoundCoinPayoutCheck;
    private CheckBox SoundPayoutSlideCheck;
    private CheckBox SoundReelSpinCheck;
    private CheckBox SoundMeterCheck;
    private StackPanel PanelVisuals;
    private Border CardEffects;
    private ComboBox VisualEffectsQualityBox;
    private ToggleSwitch LampBloomSwitch;
    private Slider BloomIntensitySlider;
    private TextBlock BloomIntensityValue;
    private ToggleSwitch SegmentGlowSwitch;
    private Slider SegmentGlowIntensitySlider;
    private TextBlock SegmentGlowIntensityValue;
    private Border CardGlass;
    private ToggleSwitch GlassReflectionSwitch;
    private Slider GlassIntensitySlider;
    private TextBlock GlassIntensityValue;
    private Border CardReels;
    private ToggleSwitch ReelSettleBounceSwitch;
    private Slider ReelSettleBounceAmountSlider;
    private TextBlock ReelSettleBounceAmountValue;
    private Slider ReelStopFirmnessSlider;
    private TextBlock ReelStopFirmnessValue;
    private Border CardReelLamps;
    private ComboBox ReelLampsBox;
    private StackPanel PanelGeorge;
    private Border CardGeorgeDrift;
    private ToggleSwitch StopGeorgeAtDriftSwitch;
    private NumberBox GeorgeDriftStopBox;
    private Border CardGeorgeSpinStop;
    private ToggleSwitch StopGeorgeAtSpinsSwitch;
    private NumberBox GeorgeSpinStopBox;
    private StackPanel PanelBoard;
    private StackPanel PanelEmulation;
    private Border CardPacDrive;
    private ToggleSwitch PacDriveSwitch;
    private Expander PacDriveMappingExpander;
    private StackPanel PacDriveMappingPanel;
    private StackPanel PanelLibrary;
    private StackPanel PanelDiagnostics;
    private Border CardRamDump;
    private ToggleSwitch OpenRamDumpAfterExportSwitch;
    private Border CardPlayStats;
    private ToggleSwitch PlayStatsToggle;
    private StackPanel PanelDeveloper;
    private Border CardDeveloperTools;
    private ToggleSwitch ShowDeveloperToolsSwitch;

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
            SettingsSearchBox = target.As<AutoSuggestBox>();
            ((global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)(this.SettingsSearchBox)).TextChanged += this.OnSearchTextChanged;
            ((global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)(this.SettingsSearchBox)).QuerySubmitted += this.OnSearchQuerySubmitted;
            break;
        case 3:
            NavList = target.As<ListView>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.NavList)).SelectionChanged += this.OnNavSelectionChanged;
            break;
        case 4:
            NavBoard = target.As<ListViewItem>();
            break;
        case 5:
            CategoryTitleText = target.As<TextBlock>();
            break;
        case 6:
            ArcadeReadOnlyText = target.As<TextBlock>();
            break;
        case 7:
            SettingsScrollViewer = target.As<ScrollViewer>();
            break;
        case 8:
            PanelGeneral = target.As<StackPanel>();
            break;
        case 9:
            CardKeepAspect = target.As<Border>();
            break;
        case 10:
            KeepAspectRatioSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.KeepAspectRatioSwitch)).Toggled += this.OnKeepAspectRatioToggled;
            break;
        case 11:
            CardAlwaysOnTop = target.As<Border>();
            break;
        case 12:
            AlwaysOnTopSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.AlwaysOnTopSwitch)).Toggled += this.OnAlwaysOnTopToggled;
            break;
        case 13:
            CardAutoFitCanvas = target.As<Border>();
            break;
        case 14:
            AutoFitCanvasOnSaveSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.AutoFitCanvasOnSaveSwitch)).Toggled += this.OnAutoFitCanvasOnSaveToggled;
            break;
        case 15:
            CardSaveGameState = target.As<Border>();
            break;
        case 16:
            SaveGameStateSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.SaveGameStateSwitch)).Toggled += this.OnSaveGameStateToggled;
            break;
        case 17:
            CardReloadSetRam = target.As<Border>();
            break;
        case 18:
            ReloadSetRamSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ReloadSetRamSwitch)).Toggled += this.OnReloadSetRamToggled;
            break;
        case 19:
            CardCheckUpdates = target.As<Border>();
            break;
        case 20:
            CheckUpdatesSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.CheckUpdatesSwitch)).Toggled += this.OnCheckForUpdatesToggled;
            break;
        case 21:
            CardLayoutCompatibilityUpdates = target.As<Border>();
            break;
        case 22:
            LayoutCompatibilityUpdatesSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.LayoutCompatibilityUpdatesSwitch)).Toggled += this.OnLayoutCompatibilityUpdatesToggled;
            break;
        case 23:
            CardLayoutsFolder = target.As<Border>();
            break;
        case 24:
            LayoutsFolderText = target.As<TextBlock>();
            break;
        case 25:
            ChangeLayoutsButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ChangeLayoutsButton)).Click += this.OnChangeLayoutsFolder;
            break;
        case 26:
            ResetLayoutsFolderLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ResetLayoutsFolderLink)).Click += this.OnResetLayoutsFolder;
            break;
        case 27:
            CardLegacyLayoutFolders = target.As<Border>();
            break;
        case 28:
            OpenDialogShortcutsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.OpenDialogShortcutsSwitch)).Toggled += this.OnOpenDialogShortcutsToggled;
            break;
        case 29:
            LegacyFolderRows = target.As<StackPanel>();
            break;
        case 30:
            CardDataFolder = target.As<Border>();
            break;
        case 31:
            DataFolderText = target.As<TextBlock>();
            break;
        case 32:
            DataFolderPendingText = target.As<TextBlock>();
            break;
        case 33:
            ChangeDataFolderButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ChangeDataFolderButton)).Click += this.OnChangeDataFolder;
            break;
        case 34:
            ResetDataFolderLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ResetDataFolderLink)).Click += this.OnResetDataFolder;
            break;
        case 35:
            CopyDataFolderBox = target.As<CheckBox>();
            break;
        case 36:
            CardLegacyImport = target.As<Border>();
            break;
        case 37:
            LegacyImportButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LegacyImportButton)).Click += this.OnLegacyImport;
            break;
        case 38:
            PanelSound = target.As<StackPanel>();
            break;
        case 39:
            CardDefaultSound = target.As<Border>();
            break;
        case 40:
            DefaultSoundOnSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.DefaultSoundOnSwitch)).Toggled += this.OnDefaultSoundOnToggled;
            break;
        case 41:
            CardGameVolume = target.As<Border>();
            break;
        case 42:
            GameVolumeSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.GameVolumeSwitch)).Toggled += this.OnGameVolumeToggled;
            break;
        case 43:
            CardMachineSounds = target.As<Border>();
            break;
        case 44:
            MachineSoundsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.MachineSoundsSwitch)).Toggled += this.OnMachineSoundsToggled;
            break;
        case 45:
            MachineSoundVolumeSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.MachineSoundVolumeSlider)).ValueChanged += this.OnMachineVolumeChanged;
            break;
        case 46:
            MachineSoundVolumeValue = target.As<TextBlock>();
            break;
        case 47:
            MachineSoundKindPanel = target.As<ContentControl>();
            break;
        case 48:
            SoundCoinInCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinInCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinInCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 49:
            SoundCoinRejectedCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinRejectedCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinRejectedCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 50:
            SoundHopperMotorCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundHopperMotorCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundHopperMotorCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 51:
            SoundCoinPayoutCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinPayoutCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundCoinPayoutCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 52:
            SoundPayoutSlideCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundPayoutSlideCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundPayoutSlideCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 53:
            SoundReelSpinCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundReelSpinCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundReelSpinCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 54:
            SoundMeterCheck = target.As<CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundMeterCheck)).Checked += this.OnMachineSoundKindChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.SoundMeterCheck)).Unchecked += this.OnMachineSoundKindChanged;
            break;
        case 55:
            PanelVisuals = target.As<StackPanel>();
            break;
        case 56:
            CardEffects = target.As<Border>();
            break;
        case 57:
            VisualEffectsQualityBox = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.VisualEffectsQualityBox)).SelectionChanged += this.OnVisualEffectsQualityChanged;
            break;
        case 58:
            LampBloomSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.LampBloomSwitch)).Toggled += this.OnLampBloomToggled;
            break;
        case 59:
            BloomIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.BloomIntensitySlider)).ValueChanged += this.OnBloomIntensityChanged;
            break;
        case 60:
            BloomIntensityValue = target.As<TextBlock>();
            break;
        case 61:
            SegmentGlowSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.SegmentGlowSwitch)).Toggled += this.OnSegmentGlowToggled;
            break;
        case 62:
            SegmentGlowIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.SegmentGlowIntensitySlider)).ValueChanged += this.OnSegmentGlowIntensityChanged;
            break;
        case 63:
            SegmentGlowIntensityValue = target.As<TextBlock>();
            break;
        case 64:
            CardGlass = target.As<Border>();
            break;
        case 65:
            GlassReflectionSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.GlassReflectionSwitch)).Toggled += this.OnGlassReflectionToggled;
            break;
        case 66:
            GlassIntensitySlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.GlassIntensitySlider)).ValueChanged += this.OnGlassIntensityChanged;
            break;
        case 67:
            GlassIntensityValue = target.As<TextBlock>();
            break;
        case 68:
            CardReels = target.As<Border>();
            break;
        case 69:
            ReelSettleBounceSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ReelSettleBounceSwitch)).Toggled += this.OnReelSettleBounceToggled;
            break;
        case 70:
            ReelSettleBounceAmountSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.ReelSettleBounceAmountSlider)).ValueChanged += this.OnReelSettleBounceAmountChanged;
            break;
        case 71:
            ReelSettleBounceAmountValue = target.As<TextBlock>();
            break;
        case 72:
            ReelStopFirmnessSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.ReelStopFirmnessSlider)).ValueChanged += this.OnReelStopFirmnessChanged;
            break;
        case 73:
            ReelStopFirmnessValue = target.As<TextBlock>();
            break;
        case 74:
            CardReelLamps = target.As<Border>();
            break;
        case 75:
            ReelLampsBox = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.ReelLampsBox)).SelectionChanged += this.OnReelLampsChanged;
            break;
        case 76:
            PanelGeorge = target.As<StackPanel>();
            break;
        case 77:
            CardGeorgeDrift = target.As<Border>();
            break;
        case 78:
            StopGeorgeAtDriftSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.StopGeorgeAtDriftSwitch)).Toggled += this.OnStopGeorgeAtDriftToggled;
            break;
        case 79:
            GeorgeDriftStopBox = target.As<NumberBox>();
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)(this.GeorgeDriftStopBox)).ValueChanged += this.OnGeorgeDriftStopValueChanged;
            break;
        case 80:
            CardGeorgeSpinStop = target.As<Border>();
            break;
        case 81:
            StopGeorgeAtSpinsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.StopGeorgeAtSpinsSwitch)).Toggled += this.OnStopGeorgeAtSpinsToggled;
            break;
        case 82:
            GeorgeSpinStopBox = target.As<NumberBox>();
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)(this.GeorgeSpinStopBox)).ValueChanged += this.OnGeorgeSpinStopValueChanged;
            break;
        case 83:
            PanelBoard = target.As<StackPanel>();
            break;
        case 84:
            PanelEmulation = target.As<StackPanel>();
            break;
        case 85:
            CardPacDrive = target.As<Border>();
            break;
        case 86:
            PacDriveSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.PacDriveSwitch)).Toggled += this.OnPacDriveToggled;
            break;
        case 87:
            PacDriveMappingExpander = target.As<Expander>();
            break;
        case 88:
            PacDriveMappingPanel = target.As<StackPanel>();
            break;
        case 89:
            PanelLibrary = target.As<StackPanel>();
            break;
        case 90:
            PanelDiagnostics = target.As<StackPanel>();
            break;
        case 91:
            CardRamDump = target.As<Border>();
            break;
        case 92:
            OpenRamDumpAfterExportSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.OpenRamDumpAfterExportSwitch)).Toggled += this.OnOpenRamDumpAfterExportToggled;
            break;
        case 93:
            CardPlayStats = target.As<Border>();
            break;
        case 94:
            PlayStatsToggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.PlayStatsToggle)).Toggled += this.OnPlayStatsToggled;
            break;
        case 95:
            PanelDeveloper = target.As<StackPanel>();
            break;
        case 96:
            CardDeveloperTools = target.As<Border>();
            break;
        case 97:
            ShowDeveloperToolsSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ShowDeveloperToolsSwitch)).Toggled += this.OnShowDeveloperToolsToggled;
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
