using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.WinUI.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from MainWindow.xaml beside the Connect that MainWindow.Connect.xaml.cs
/// holds: the named elements, InitializeComponent, and the bindings of the x:Bind data templates.
/// </summary>
public sealed partial class MainWindow
{
    private Grid RootGrid;
    private Grid ToolbarRoot;
    private Grid BodyRootGrid;
    private Grid WelcomeOverlay;
    private Grid GalleryOverlay;
    private Grid FullscreenHint;
    private Button ArcadeCloseButton;
    private Border ScratchBadge;
    private ContentControl KeyFocusSink;
    private Canvas EngineerDisplayLayer;
    private Border EngineerDisplayPanel;
    private TextBlock EngineerDisplayText;
    private TextBlock FullscreenHintText;
    private InfoBar UpdateBar;
    private InfoBar BringupBar;
    private InfoBar SharedIdBar;
    private Button SharedIdButton;
    private Button UpdateNowButton;
    private TextBlock StatusText;
    private TextBlock StatusRunText;
    private TextBlock StatusModeText;
    private TextBlock StatusRomText;
    private TextBlock StatusLayoutText;
    private Ellipse StableLight;
    private TextBlock StableText;
    private TextBlock LibraryStatusText;
    private HyperlinkButton LibraryPauseButton;
    private ListView LibraryShelfList;
    private ScrollViewer LibraryWallScroller;
    private StackPanel LibraryDetail;
    private ItemsRepeater LibraryWall;
    private TextBlock LibraryEmptyText;
    private StackPanel LibraryFacetBar;
    private Button LibrarySaveShelfButton;
    private Button LibraryClearFiltersButton;
    private TextBox LibrarySearchBox;
    private StackPanel LibraryTryChips;
    private StackPanel WelcomeArcadeRow;
    private TextBlock WelcomeNoRecent;
    private ListView WelcomeRecentList;
    private HyperlinkButton WelcomeClearRecent;
    private Button WelcomeRelaunchArcade;
    private Button WelcomeCloseArcade;
    private Border LeftDockPanel;
    private SplitterStrip LeftDockSplitter;
    private CabinetView BodyView;
    private SplitterStrip RightDockSplitter;
    private Border RightDockPanel;
    private DiagnosticsPanel StatsPanel;
    private Border LampMatrixPanel;
    private TextBlock LampMatrixCaption;
    private StackPanel LampMatrixViewChoice;
    private ComboBox LampMatrixBoard;
    private TextBox LampMatrixSearch;
    private CheckBox LampMatrixShowUnnamed;
    private CheckBox LampMatrixUnusedOnly;
    private ScrollViewer NamedLampScroll;
    private LampGridView LampMatrixGrid;
    private ItemsControl NamedLampBanks;
    private RadioButton LampMatrixGridChoice;
    private RadioButton LampMatrixListChoice;
    private StackPanel PropertyHost;
    private StackPanel LearnPanel;
    private TextBlock LearnHint;
    private StackPanel LearnTogglesHost;
    private ComboBox MachineFilter;
    private ListView LayersList;
    private CheckBox GridSnapCheck;
    private CheckBox MaintainAspectCheck;
    private ItemsControl ToolboxItems;
    private Grid LeftGroup;
    private StackPanel RightCommandStrip;
    private ComboBox RomVariantSelector;
    private ComboBox SkinSelector;
    private AppBarToggleButton StatsPanelToggle;
    private AppBarButton HideToolbarButton;
    private StackPanel LeftCommandStrip;
    private AppBarButton OverflowButton;
    private WrapPanel OverflowPanel;
    private AppBarButton NewButton;
    private AppBarButton OpenButton;
    private AppBarButton SaveButton;
    private AppBarToggleButton EditModeToggle;
    private AppBarToggleButton PauseToggle;
    private AppBarButton RevertButton;
    private AppBarToggleButton GuideSnapToggle;
    private AppBarToggleButton LearnLampBitsToggle;
    private DropDownButton ZoomDropDown;
    private AppBarButton ResetButton;
    private AppBarButton ClearRamButton;
    private AppBarToggleButton TurboToggle;
    private AppBarToggleButton PlayPauseToggle;
    private AppBarToggleButton GeorgeToggle;
    private AppBarToggleButton SoundToggleButton;
    private Slider ZoomSlider;
    private NumberBox ZoomNumberBox;
    private ColumnDefinition TitleBarRightSpacer;
    private Grid TitleBarDragRegion;
    private TextBlock TitleBarGlyph;
    private MenuBar MainMenuBar;
    private TextBlock TitleBarText;
    private MenuBarItem MenuEdit;
    private MenuBarItem MenuInsert;
    private MenuBarItem MenuArrange;
    private MenuBarItem MenuDeveloper;
    private ToggleMenuFlyoutItem MenuTurbo;
    private MenuFlyoutItem MenuDevSoakTest;
    private MenuFlyoutItem MenuDevVerifyDips;
    private MenuFlyoutItem MenuDevRomProfileEditor;
    private MenuFlyoutItem MenuDevLogging;
    private MenuFlyoutItem MenuDevDumpRam;
    private ToggleMenuFlyoutItem MenuLampMatrix;
    private ToggleMenuFlyoutItem MenuLearnLampBits;
    private ToggleMenuFlyoutItem MenuSimulateLowCash;
    private ToggleMenuFlyoutItem MenuEngineerDisplay;
    private MenuFlyoutItem MenuDevRestoreShippedLayouts;
    private MenuFlyoutSubItem MenuCabinetStyle;
    private MenuFlyoutSubItem MenuRomVariant;
    private MenuFlyoutSubItem MenuManageCabinetStyles;
    private MenuFlyoutItem MenuCabinetConfiguration;
    private MenuFlyoutItem MenuCabinetDevices;
    private MenuFlyoutItem MenuCabinetDipSwitches;
    private MenuFlyoutItem MenuCabinetDoorsKeys;
    private MenuFlyoutItem MenuCabinetServiceSwitches;
    private MenuFlyoutItem MenuCabinetPlugsAndSwitches;
    private MenuFlyoutItem MenuCabinetReelAlignment;
    private MenuFlyoutItem MenuCabinetCircuitEditor;
    private MenuFlyoutItem MenuCabinetAddSoundRom;
    private MenuFlyoutItem MenuCabinetMachineInfo;
    private MenuFlyoutSeparator MenuCabinetStationsSeparator;
    private MenuFlyoutItem MenuCabinetAddStation;
    private MenuFlyoutItem MenuCabinetRemoveStation;
    private MenuFlyoutItem MenuDuplicateSkin;
    private MenuFlyoutItem MenuRenameSkin;
    private MenuFlyoutItem MenuDeleteSkin;
    private MenuFlyoutItem MenuImportSkin;
    private MenuFlyoutItem MenuAddPhotoSkin;
    private MenuFlyoutItem MenuAddPhotoSkinFromImage;
    private MenuFlyoutItem MenuAddLampFromSprites;
    private MenuFlyoutItem MenuAddButtonFromSprites;
    private ToggleMenuFlyoutItem MenuPause;
    private MenuFlyoutItem MenuMachineRestoreSetRam;
    private ToggleMenuFlyoutItem MenuGeorge;
    private MenuFlyoutSubItem MenuAutoplayStations;
    private ToggleMenuFlyoutItem MenuSound;
    private MenuFlyoutItem MenuSnapshots;
    private MenuFlyoutItem MenuMachineSaveSounds;
    private MenuFlyoutItem MenuMachineTopUpHopper;
    private ToggleMenuFlyoutItem MenuPlayEdit;
    private ToggleMenuFlyoutItem MenuShowToolbar;
    private ToggleMenuFlyoutItem MenuStatsPanel;
    private ToggleMenuFlyoutItem MenuViewLampMatrix;
    private MenuFlyoutItem MenuViewButtonMatrix;
    private MenuFlyoutItem MenuViewSidePanel;
    private ToggleMenuFlyoutItem MenuStationOutlines;
    private ToggleMenuFlyoutItem MenuStationMarker;
    private MenuFlyoutSubItem MenuZoom;
    private ToggleMenuFlyoutItem MenuFullscreen;
    private ToggleMenuFlyoutItem MenuAlwaysOnTop;
    private ToggleMenuFlyoutItem MenuDesktopMachine;
    private MenuFlyoutItem MenuBringToFront;
    private MenuFlyoutItem MenuBringForward;
    private MenuFlyoutItem MenuSendBackward;
    private MenuFlyoutItem MenuSendToBack;
    private MenuFlyoutSubItem MenuAlign;
    private MenuFlyoutSubItem MenuDistribute;
    private MenuFlyoutItem MenuMergeLamps;
    private MenuFlyoutItem MenuSplitLamp;
    private MenuFlyoutItem MenuMakeChaser;
    private MenuFlyoutItem MenuStopChasing;
    private MenuFlyoutItem MenuDistributeHorizontally;
    private MenuFlyoutItem MenuDistributeVertically;
    private MenuFlyoutItem MenuAlignLeft;
    private MenuFlyoutItem MenuAlignCentre;
    private MenuFlyoutItem MenuAlignRight;
    private MenuFlyoutItem MenuAlignTop;
    private MenuFlyoutItem MenuAlignMiddle;
    private MenuFlyoutItem MenuAlignBottom;
    private MenuFlyoutItem MenuUndo;
    private MenuFlyoutItem MenuRedo;
    private MenuFlyoutItem MenuCut;
    private MenuFlyoutItem MenuCopy;
    private MenuFlyoutItem MenuPaste;
    private MenuFlyoutItem MenuDuplicate;
    private MenuFlyoutItem MenuDelete;
    private MenuFlyoutItem MenuSelectAll;
    private MenuFlyoutItem MenuCopyFormat;
    private MenuFlyoutItem MenuPasteFormat;
    private MenuFlyoutItem MenuPasteGlow;
    private MenuFlyoutItem MenuLock;
    private MenuFlyoutItem MenuUnlockAll;
    private MenuFlyoutItem MenuGroup;
    private MenuFlyoutItem MenuUngroup;
    private MenuFlyoutItem MenuReelSymbols;
    private MenuFlyoutSubItem MenuOpenRecent;
    private MenuFlyoutItem MenuFileRevert;
    private MenuFlyoutItem MenuKeepLayoutFixesInFile;
    private MenuFlyoutItem MenuFileDuplicateWithRom;
    private MenuFlyoutItem MenuFileSaveArtwork;

    private bool _contentLoaded;

    /// <summary>Loads MainWindow.xaml into this window once; the loader calls Connect for each element with a connection id.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///MainWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    /// <summary>
    /// Each x:Bind data template root gets its own bindings object: the recent layouts on the welcome
    /// screen (43), the named lamp banks and their rows (68, 69) and the layers list (80).
    /// </summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 43:
            return TemplateBindings<RecentLayoutRow>.Attach(target.As<FrameworkElement>(), connectionId,
                [(43, (element, row) => { ((TextBlock)element).Text = row.Name; ToolTipService.SetToolTip(element, row.Path); })]);
        case 68:
            return TemplateBindings<NamedLampBank>.Attach(target.As<FrameworkElement>(), connectionId,
                [(68, (element, bank) => ((ItemsControl)element).ItemsSource = bank.Lamps)]);
        case 69:
            return TemplateBindings<NamedLampRow>.Attach(target.As<FrameworkElement>(), connectionId,
                [(70, (element, lamp) => ((TextBlock)element).Text = lamp.Name), (71, (element, lamp) => ((TextBlock)element).Text = lamp.State)]);
        case 80:
            return TemplateBindings<EditorElement>.Attach(target.As<FrameworkElement>(), connectionId,
                [(80, (element, layer) => ((TextBlock)element).Text = layer.Name)]);
        }
        return null;
    }
}
