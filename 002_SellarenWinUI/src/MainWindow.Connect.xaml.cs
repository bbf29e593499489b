/*
 * Wires the main window's markup to its code. Each call receives one element and its connection
 * id, stores the element in a field where one exists, and subscribes the window's handlers to that
 * element's events. The XAML loader drives this through IComponentConnector, and a switch on the
 * id decides what happens. The elements cover the body canvas and its pointer input, overlays and
 * info bars, the status strip, the library and lamp-matrix panels, the toolbars and the menu bar.
 * Many toolbar buttons and menu items share one handler. Reference fields assigned here stay null
 * until their id has been connected, so any code that reads them depends on loading having reached
 * that element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.WinUI.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>Main window: menu bar, command strip, and canvas.</summary>
public sealed partial class MainWindow : Window, ILayoutDesignerHost, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// Each case converts target with the WinRT As&lt;T&gt; extension to the type it needs. The
    /// case then stores the result in a field, adds handlers with +=, or does both. Nothing here
    /// removes a handler, so a second call with the same id adds a second subscription, and that
    /// handler then runs twice per event. Ids without a case, such as 1, 43, 68, 70, 71 and 80,
    /// skip the switch and still reach the flag at the end.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // An id means something only as a key shared with the loader, and the switch imposes no
        // order on them. Each case handles exactly one id. Some cases only store a field, some
        // only subscribe, and some do both.
        switch (connectionId)
        {
        // Ids 2 and 3 store the root grid and the toolbar root with no events. Code can reach them
        // afterwards only through these fields.
        case 2:
            RootGrid = target.As<Grid>();
            break;
        case 3:
            ToolbarRoot = target.As<Grid>();
            break;
        // The body grid gets five pointer subscriptions: press, move, release, capture-lost and
        // wheel over the whole canvas area. PointerCaptureLost shares the release handler, so
        // losing capture is handled exactly like a release. One handler fits both because both
        // events carry PointerRoutedEventArgs. A release that held capture can be followed by a
        // capture-lost event, so the release handler may run twice for a single gesture.
        case 4:
            BodyRootGrid = target.As<Grid>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.BodyRootGrid)).PointerPressed += this.OnBodyPointerPressed;
            ((global::Microsoft.UI.Xaml.UIElement)(this.BodyRootGrid)).PointerMoved += this.OnBodyPointerMoved;
            ((global::Microsoft.UI.Xaml.UIElement)(this.BodyRootGrid)).PointerReleased += this.OnBodyPointerReleased;
            ((global::Microsoft.UI.Xaml.UIElement)(this.BodyRootGrid)).PointerCaptureLost += this.OnBodyPointerReleased;
            ((global::Microsoft.UI.Xaml.UIElement)(this.BodyRootGrid)).PointerWheelChanged += this.OnBodyPointerWheel;
            break;
        // Ids 5 to 7 store three overlay grids with no events. Any showing or hiding of the
        // welcome, gallery or fullscreen-hint overlays goes through these fields.
        case 5:
            WelcomeOverlay = target.As<Grid>();
            break;
        case 6:
            GalleryOverlay = target.As<Grid>();
            break;
        case 7:
            FullscreenHint = target.As<Grid>();
            break;
        // The arcade close button is kept in a field as well as wired, so code can reach the
        // button itself and not only receive its clicks.
        case 8:
            ArcadeCloseButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ArcadeCloseButton)).Click += this.OnArcadeCloseClick;
            break;
        // The badge border and the focus-sink content control are stored only. Neither gets an
        // event here.
        case 9:
            ScratchBadge = target.As<Border>();
            break;
        case 10:
            KeyFocusSink = target.As<ContentControl>();
            break;
        // SizeChanged on the engineer display canvas is raised after layout whenever its actual
        // size changes. That includes the first layout, when the size moves from zero, so the
        // handler sees every new size of the layer.
        case 11:
            EngineerDisplayLayer = target.As<global::Microsoft.UI.Xaml.Controls.Canvas>();
            ((global::Microsoft.UI.Xaml.FrameworkElement)(this.EngineerDisplayLayer)).SizeChanged += this.OnEngineerDisplayLayerSizeChanged;
            break;
        // ManipulationDelta fires repeatedly during a gesture on the panel, and
        // ManipulationCompleted fires once when the gesture ends. Both are raised only if the
        // panel's ManipulationMode allows manipulations, so the markup decides whether these
        // handlers ever run.
        case 12:
            EngineerDisplayPanel = target.As<Border>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.EngineerDisplayPanel)).ManipulationDelta += this.OnEngineerDisplayManipulationDelta;
            ((global::Microsoft.UI.Xaml.UIElement)(this.EngineerDisplayPanel)).ManipulationCompleted += this.OnEngineerDisplayManipulationCompleted;
            break;
        // The engineer display text and the fullscreen hint text are stored only, with no events.
        case 13:
            EngineerDisplayText = target.As<TextBlock>();
            break;
        case 14:
            FullscreenHintText = target.As<TextBlock>();
            break;
        // Of the three info bars, only the shared-id bar gets an event. The update bar and the
        // bring-up bar are just stored.
        case 15:
            UpdateBar = target.As<InfoBar>();
            break;
        case 16:
            BringupBar = target.As<InfoBar>();
            break;
        // InfoBar.Closed is raised after the bar closes, whether through its close button or by
        // code setting IsOpen to false. The event arguments carry the reason, and that is the
        // handler's only way to tell the two cases apart.
        case 17:
            SharedIdBar = target.As<InfoBar>();
            SharedIdBar.Closed += OnSharedIdBarClosed;
            break;
        // The field here is named for a shared id, while the handler is named for giving a layout
        // its own id. This case is the only link between the two names.
        case 18:
            SharedIdButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SharedIdButton)).Click += this.OnGiveOwnLayoutIdClick;
            break;
        // The update-now button is both stored and wired, so code can enable, disable or hide it
        // through the field.
        case 19:
            UpdateNowButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.UpdateNowButton)).Click += this.OnUpdateNowClick;
            break;
        // Ids 20 to 26 store the status strip's text blocks and the stability light, which is an
        // Ellipse rather than a text element. None of them get events.
        case 20:
            StatusText = target.As<TextBlock>();
            break;
        case 21:
            StatusRunText = target.As<TextBlock>();
            break;
        case 22:
            StatusModeText = target.As<TextBlock>();
            break;
        case 23:
            StatusRomText = target.As<TextBlock>();
            break;
        case 24:
            StatusLayoutText = target.As<TextBlock>();
            break;
        case 25:
            StableLight = target.As<Ellipse>();
            break;
        case 26:
            StableText = target.As<TextBlock>();
            break;
        case 27:
            LibraryStatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
            break;
        // A HyperlinkButton derives from ButtonBase, so its Click subscribes through the same cast
        // as the ordinary buttons.
        case 28:
            LibraryPauseButton = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LibraryPauseButton)).Click += this.OnLibraryPauseClicked;
            break;
        // SelectionChanged on the shelf list comes from Selector. It fires whenever the selection
        // changes, and that includes changes made from code through SelectedItem or SelectedIndex,
        // not only user clicks.
        case 29:
            LibraryShelfList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.LibraryShelfList)).SelectionChanged += this.OnLibraryShelfChanged;
            break;
        // The wall scroller, detail panel, item wall, empty-state text and facet bar are stored
        // only. Any population or scrolling of them happens through these fields.
        case 30:
            LibraryWallScroller = target.As<ScrollViewer>();
            break;
        case 31:
            LibraryDetail = target.As<StackPanel>();
            break;
        case 32:
            LibraryWall = target.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>();
            break;
        case 33:
            LibraryEmptyText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
            break;
        case 34:
            LibraryFacetBar = target.As<StackPanel>();
            break;
        // The save-shelf and clear-filters buttons are kept in fields and also wired, so code can
        // read or change their state as well as react to clicks.
        case 35:
            LibrarySaveShelfButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LibrarySaveShelfButton)).Click += this.OnLibrarySaveShelf;
            break;
        case 36:
            LibraryClearFiltersButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LibraryClearFiltersButton)).Click += this.OnLibraryClearFilters;
            break;
        // TextChanged is raised after every edit to the search box, one event per keystroke when
        // typing. A Text assignment made from code raises it as well.
        case 37:
            LibrarySearchBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
            LibrarySearchBox.TextChanged += this.OnLibrarySearchChanged;
            break;
        case 38:
            LibraryTryChips = target.As<StackPanel>();
            break;
        // The gallery close button has no field, so it is reachable only through its Click
        // handler's sender.
        case 39:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.OnGalleryCloseClick;
            break;
        // The arcade row and the no-recent text on the welcome overlay are stored only.
        case 40:
            WelcomeArcadeRow = target.As<StackPanel>();
            break;
        case 41:
            WelcomeNoRecent = target.As<TextBlock>();
            break;
        // ItemClick is raised only while the list's IsItemClickEnabled is true. The clicked data
        // item, not its container, arrives in ItemClickEventArgs.ClickedItem.
        case 42:
            WelcomeRecentList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
            ((global::Microsoft.UI.Xaml.Controls.ListViewBase)(this.WelcomeRecentList)).ItemClick += this.OnWelcomeRecentItemClick;
            break;
        // The clear-recent, relaunch-arcade and close-arcade controls are kept in fields as well
        // as wired.
        case 44:
            WelcomeClearRecent = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.WelcomeClearRecent)).Click += this.OnWelcomeClearRecentClick;
            break;
        case 45:
            WelcomeRelaunchArcade = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.WelcomeRelaunchArcade)).Click += this.OnWelcomeRelaunchArcadeClick;
            break;
        case 46:
            WelcomeCloseArcade = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.WelcomeCloseArcade)).Click += this.OnWelcomeCloseArcadeClick;
            break;
        // Ids 47 to 51 are the welcome overlay's new, open, new-from-ROM, arcade and gallery
        // buttons. They have no fields, so only their handlers ever see them.
        case 47:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnWelcomeNewClick;
            break;
        case 48:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnWelcomeOpenClick;
            break;
        case 49:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnWelcomeNewFromRomClick;
            break;
        case 50:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnWelcomeArcadeClick;
            break;
        case 51:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnWelcomeGalleryClick;
            break;
        // Ids 52 to 56 store the left dock, the splitters on either side of the body view, and the
        // right dock. The splitters are SplitterStrip controls from this project's control library
        // and get no events here.
        case 52:
            LeftDockPanel = target.As<Border>();
            break;
        case 53:
            LeftDockSplitter = target.As<SplitterStrip>();
            break;
        // The central CabinetView is stored only. Any interaction with it is wired elsewhere or
        // inside the control itself.
        case 54:
            BodyView = target.As<global::Sellaren.WinUI.Controls.CabinetView>();
            break;
        case 55:
            RightDockSplitter = target.As<SplitterStrip>();
            break;
        case 56:
            RightDockPanel = target.As<Border>();
            break;
        // The diagnostics panel and the lamp matrix panel, caption and view-choice stack are
        // stored without events.
        case 57:
            StatsPanel = target.As<global::Sellaren.WinUI.Controls.DiagnosticsPanel>();
            break;
        case 58:
            LampMatrixPanel = target.As<Border>();
            break;
        case 59:
            LampMatrixCaption = target.As<TextBlock>();
            break;
        case 60:
            LampMatrixViewChoice = target.As<StackPanel>();
            break;
        // SelectionChanged on the board combo box fires for changes made from code as well as from
        // the user, so refilling or reselecting the board list from code runs this handler too.
        case 61:
            LampMatrixBoard = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.LampMatrixBoard)).SelectionChanged += this.OnLampMatrixBoardChanged;
            break;
        // The lamp search box gets its own TextChanged handler, separate from the library search,
        // and it fires once per edit.
        case 62:
            LampMatrixSearch = target.As<TextBox>();
            LampMatrixSearch.TextChanged += this.OnLampMatrixSearchChanged;
            break;
        // Checked and Unchecked both go to one handler, which receives no state argument. It has
        // to read IsChecked from the sender or the field, and IsChecked is a nullable bool in
        // WinUI.
        case 63:
            LampMatrixShowUnnamed = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixShowUnnamed)).Checked += this.OnLampMatrixShowUnnamedChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixShowUnnamed)).Unchecked += this.OnLampMatrixShowUnnamedChanged;
            break;
        // The unused-only box follows the same pattern: one handler for both directions of the
        // toggle.
        case 64:
            LampMatrixUnusedOnly = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixUnusedOnly)).Checked += this.OnLampMatrixUnusedOnlyChanged;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixUnusedOnly)).Unchecked += this.OnLampMatrixUnusedOnlyChanged;
            break;
        // The named-lamp scroller, the lamp grid and the named-lamp bank list are stored only.
        // LampGridView is a control from this project's library.
        case 65:
            NamedLampScroll = target.As<ScrollViewer>();
            break;
        case 66:
            LampMatrixGrid = target.As<global::Sellaren.WinUI.Controls.LampGridView>();
            break;
        case 67:
            NamedLampBanks = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
            break;
        // The named-lamp row is kept only in a local, so its handlers can find the row only
        // through sender. The braces give that local its own scope inside the switch section.
        // DragStarting fires only while the row's CanDrag is true, and DropCompleted reports the
        // drop's result once it ends. ContextRequested covers right-click, press-and-hold,
        // Shift+F10 and the menu key in a single event.
        case 69:
            { global::Microsoft.UI.Xaml.Controls.Grid namedLampRow = target.As<Grid>();
            ((global::Microsoft.UI.Xaml.UIElement)namedLampRow).DragStarting += this.OnNamedLampDragStarting;
            ((global::Microsoft.UI.Xaml.UIElement)namedLampRow).DropCompleted += this.OnNamedLampDropCompleted;
            ((global::Microsoft.UI.Xaml.UIElement)namedLampRow).ContextRequested += this.OnNamedLampContextRequested;
            }
            break;
        // Both view radio buttons share one handler and subscribe only to Checked. Switching
        // raises Checked on the newly chosen button and Unchecked on the other, which nothing here
        // handles. The handler therefore runs once per switch, with the chosen button as sender.
        case 72:
            LampMatrixGridChoice = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixGridChoice)).Checked += this.OnLampMatrixViewChanged;
            break;
        case 73:
            LampMatrixListChoice = target.As<global::Microsoft.UI.Xaml.Controls.RadioButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.LampMatrixListChoice)).Checked += this.OnLampMatrixViewChanged;
            break;
        // The property host, learn panel, learn hint and learn toggles host are stored only.
        // Content is added to them through these fields.
        case 74:
            PropertyHost = target.As<StackPanel>();
            break;
        case 75:
            LearnPanel = target.As<StackPanel>();
            break;
        case 76:
            LearnHint = target.As<TextBlock>();
            break;
        case 77:
            LearnTogglesHost = target.As<StackPanel>();
            break;
        // The machine filter's SelectionChanged also fires when its selection is changed from
        // code, not just when the user picks an entry.
        case 78:
            MachineFilter = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.MachineFilter)).SelectionChanged += this.OnMachineFilterChanged;
            break;
        // DragItemsStarting and DragItemsCompleted are raised only while the list's CanDragItems
        // is true. Starting carries the items being dragged and their data package. Completed
        // carries the same items and the drop result.
        case 79:
            LayersList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
            ((global::Microsoft.UI.Xaml.Controls.ListViewBase)(this.LayersList)).DragItemsStarting += this.OnLayersDragStarting;
            ((global::Microsoft.UI.Xaml.Controls.ListViewBase)(this.LayersList)).DragItemsCompleted += this.OnLayersDragCompleted;
            break;
        // The grid-snap and keep-aspect checkboxes each use one handler for Checked and Unchecked.
        // Each handler reads IsChecked to learn the new state.
        case 81:
            GridSnapCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.GridSnapCheck)).Checked += this.OnGridSnapToggled;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.GridSnapCheck)).Unchecked += this.OnGridSnapToggled;
            break;
        case 82:
            MaintainAspectCheck = target.As<global::Microsoft.UI.Xaml.Controls.CheckBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.MaintainAspectCheck)).Checked += this.OnMaintainAspectToggled;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)(this.MaintainAspectCheck)).Unchecked += this.OnMaintainAspectToggled;
            break;
        // The toolbox items control and the layout groups of the command strip are stored only.
        case 83:
            ToolboxItems = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
            break;
        case 84:
            LeftGroup = target.As<Grid>();
            break;
        case 85:
            RightCommandStrip = target.As<StackPanel>();
            break;
        // The ROM variant and skin combo boxes raise SelectionChanged for selection changes made
        // from code as well. Filling or resetting them from code runs their handlers.
        case 86:
            RomVariantSelector = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.RomVariantSelector)).SelectionChanged += this.OnRomVariantSelectorChanged;
            break;
        case 87:
            SkinSelector = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.SkinSelector)).SelectionChanged += this.OnSkinSelectorChanged;
            break;
        // Toggle buttons on the command bar are wired through Click rather than Checked. Click
        // comes from user interaction, not from assigning IsChecked, so code can set a toggle's
        // state without running its handler.
        case 88:
            StatsPanelToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.StatsPanelToggle)).Click += this.OnStatsPanelToggled;
            break;
        // This settings button has no field, and it shares OnMenuSettings with the Settings menu
        // item, id 245. Either control opens the same path.
        case 89:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>())).Click += this.OnMenuSettings;
            break;
        case 90:
            HideToolbarButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.HideToolbarButton)).Click += this.OnHideToolbarClick;
            break;
        case 91:
            LeftCommandStrip = target.As<StackPanel>();
            break;
        // The overflow button and its wrap panel are stored without events. A flyout attached in
        // markup can open on its own, without a Click handler.
        case 92:
            OverflowButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            break;
        case 93:
            OverflowPanel = target.As<WrapPanel>();
            break;
        // The New, Open and Save toolbar buttons share OnMenuFileNew, OnMenuFileOpen and
        // OnMenuFileSave with menu items 232, 235 and 238. Both entry points run the same code,
        // and the handlers can tell them apart only by sender.
        case 94:
            NewButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.NewButton)).Click += this.OnMenuFileNew;
            break;
        case 95:
            OpenButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.OpenButton)).Click += this.OnMenuFileOpen;
            break;
        case 96:
            SaveButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveButton)).Click += this.OnMenuFileSave;
            break;
        // Edit mode, pause, guide snap and lamp-bit learning follow the toggle-by-Click pattern.
        // Each has a matching menu entry, but the menu entries are wired to handlers with
        // different names.
        case 97:
            EditModeToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.EditModeToggle)).Click += this.OnEditModeToggled;
            break;
        case 98:
            PauseToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.PauseToggle)).Click += this.OnPauseToggled;
            break;
        // The revert button and the File menu's revert item, id 240, both call OnRevertClick and
        // are both kept in fields. Each can be enabled or disabled on its own.
        case 99:
            RevertButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.RevertButton)).Click += this.OnRevertClick;
            break;
        case 100:
            GuideSnapToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.GuideSnapToggle)).Click += this.OnGuideSnapToggled;
            break;
        case 101:
            LearnLampBitsToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.LearnLampBitsToggle)).Click += this.OnLearnLampBitsToggled;
            break;
        // The zoom drop-down is stored only. A DropDownButton opens its flyout without any Click
        // handler.
        case 102:
            ZoomDropDown = target.As<global::Microsoft.UI.Xaml.Controls.DropDownButton>();
            break;
        // Reset and clear-RAM are plain buttons with fields. Their menu counterparts, ids 166 and
        // 167, go to OnMenuMachineReset and OnMenuMachineClearRam instead.
        case 103:
            ResetButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ResetButton)).Click += this.OnResetClick;
            break;
        case 104:
            ClearRamButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.ClearRamButton)).Click += this.OnClearRamClick;
            break;
        // The turbo, play-pause, George and sound toggles react only to user clicks. Code that
        // sets their IsChecked does not run these handlers.
        case 105:
            TurboToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.TurboToggle)).Click += this.OnTurboToggled;
            break;
        case 106:
            PlayPauseToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.PlayPauseToggle)).Click += this.OnPlayPauseToggled;
            break;
        case 107:
            GeorgeToggle = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.GeorgeToggle)).Click += this.OnGeorgeToggled;
            break;
        case 108:
            SoundToggleButton = target.As<global::Microsoft.UI.Xaml.Controls.AppBarToggleButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SoundToggleButton)).Click += this.OnSoundToggleClicked;
            break;
        // The slider's ValueChanged comes from RangeBase and is raised only when Value actually
        // changes, including changes made from code. If the slider and the number box update each
        // other, equal values stop the exchange after one round.
        case 109:
            ZoomSlider = target.As<Slider>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)(this.ZoomSlider)).ValueChanged += this.OnZoomSliderChanged;
            break;
        // Ids 110, 111 and 113 are the reset, zoom-out and zoom-in buttons, with no fields. The
        // zoom reset button uses OnZoomResetClick, while the menu's reset item, id 197, uses
        // OnMenuZoomReset.
        case 110:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnZoomResetClick;
            break;
        case 111:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnZoomOutClick;
            break;
        case 112:
            // NumberBox.ValueChanged passes OldValue and NewValue. When the user clears the box,
            // NewValue is NaN, so the handler receives NaN rather than zero or a previous value.
            ZoomNumberBox = target.As<global::Microsoft.UI.Xaml.Controls.NumberBox>();
            ZoomNumberBox.ValueChanged += this.OnZoomNumberChanged;
            break;
        case 113:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnZoomInClick;
            break;
        // A ColumnDefinition is not a UIElement and has no pointer or click events. Only the
        // reference is kept.
        case 114:
            TitleBarRightSpacer = target.As<ColumnDefinition>();
            break;
        // The title bar drag region, glyph, menu bar and title text are stored only.
        case 115:
            TitleBarDragRegion = target.As<Grid>();
            break;
        case 116:
            TitleBarGlyph = target.As<TextBlock>();
            break;
        case 117:
            MainMenuBar = target.As<MenuBar>();
            break;
        case 118:
            TitleBarText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
            break;
        // Ids 119 to 122 are top-level menu bar items. A MenuBarItem raises no Click of its own,
        // so only references are kept.
        case 119:
            MenuEdit = target.As<MenuBarItem>();
            break;
        case 120:
            MenuInsert = target.As<MenuBarItem>();
            break;
        case 121:
            MenuArrange = target.As<MenuBarItem>();
            break;
        case 122:
            MenuDeveloper = target.As<MenuBarItem>();
            break;
        // Ids 123 to 126 are the Help items, with no fields. Only their handlers see them.
        case 123:
            target.As<MenuFlyoutItem>().Click += this.OnMenuHelpDocumentation;
            break;
        case 124:
            target.As<MenuFlyoutItem>().Click += this.OnMenuHelpShortcuts;
            break;
        case 125:
            target.As<MenuFlyoutItem>().Click += this.OnMenuHelpCheckUpdates;
            break;
        case 126:
            target.As<MenuFlyoutItem>().Click += this.OnMenuHelpAbout;
            break;
        // Click is declared on MenuFlyoutItem, which ToggleMenuFlyoutItem derives from. That is
        // why the toggle items cast to the base class before subscribing.
        case 127:
            MenuTurbo = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuTurbo)).Click += this.OnMenuDevTurbo;
            break;
        // The developer menu items from 128 onward are mostly kept in fields as well as wired. Id
        // 130 is the exception, an unnamed item wired to the CLI commands handler.
        case 128:
            MenuDevSoakTest = target.As<MenuFlyoutItem>();
            MenuDevSoakTest.Click += this.OnMenuDevSoak;
            break;
        case 129:
            MenuDevVerifyDips = target.As<MenuFlyoutItem>();
            MenuDevVerifyDips.Click += this.OnMenuDevDipVerify;
            break;
        case 130:
            target.As<MenuFlyoutItem>().Click += this.OnMenuDevCliCommands;
            break;
        case 131:
            MenuDevRomProfileEditor = target.As<MenuFlyoutItem>();
            MenuDevRomProfileEditor.Click += this.OnMenuDevRomProfileEditor;
            break;
        case 132:
            MenuDevLogging = target.As<MenuFlyoutItem>();
            MenuDevLogging.Click += this.OnMenuDevLogging;
            break;
        case 133:
            MenuDevDumpRam = target.As<MenuFlyoutItem>();
            MenuDevDumpRam.Click += this.OnMenuDevDumpRam;
            break;
        // Ids 134 and 181 are two separate toggle items that both call OnMenuViewLampMatrix.
        // Nothing here links their IsChecked, and sender is the only way to tell which one was
        // clicked.
        case 134:
            MenuLampMatrix = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuLampMatrix)).Click += this.OnMenuViewLampMatrix;
            break;
        case 135:
            MenuLearnLampBits = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuLearnLampBits)).Click += this.OnMenuLearnLampBits;
            break;
        case 136:
            MenuSimulateLowCash = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuSimulateLowCash)).Click += this.OnMenuDevSimulateLowCash;
            break;
        case 137:
            MenuEngineerDisplay = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuEngineerDisplay)).Click += this.OnMenuDevEngineerDisplay;
            break;
        case 138:
            MenuDevRestoreShippedLayouts = target.As<MenuFlyoutItem>();
            MenuDevRestoreShippedLayouts.Click += this.OnMenuDevRestoreShippedLayouts;
            break;
        case 139:
            target.As<MenuFlyoutItem>().Click += this.OnMenuDevFactoryResetAll;
            break;
        // Ids 140 to 142 are submenus. A MenuFlyoutSubItem opens its own item list and raises no
        // Click, so only the reference is kept.
        case 140:
            MenuCabinetStyle = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 141:
            MenuRomVariant = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 142:
            MenuManageCabinetStyles = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        // Ids 143 to 153 are the cabinet menu entries. Each one except the key-mapping item, id
        // 151, is stored as well as wired.
        case 143:
            MenuCabinetConfiguration = target.As<MenuFlyoutItem>();
            MenuCabinetConfiguration.Click += this.OnMenuConfiguration;
            break;
        case 144:
            MenuCabinetDevices = target.As<MenuFlyoutItem>();
            MenuCabinetDevices.Click += this.OnMenuCabinetDevices;
            break;
        case 145:
            MenuCabinetDipSwitches = target.As<MenuFlyoutItem>();
            MenuCabinetDipSwitches.Click += this.OnMenuCabinetDipSwitches;
            break;
        case 146:
            MenuCabinetDoorsKeys = target.As<MenuFlyoutItem>();
            MenuCabinetDoorsKeys.Click += this.OnMenuCabinetDoorsKeys;
            break;
        case 147:
            MenuCabinetServiceSwitches = target.As<MenuFlyoutItem>();
            MenuCabinetServiceSwitches.Click += this.OnMenuCabinetServiceSwitches;
            break;
        case 148:
            MenuCabinetPlugsAndSwitches = target.As<MenuFlyoutItem>();
            MenuCabinetPlugsAndSwitches.Click += this.OnMenuCabinetPlugsAndSwitches;
            break;
        case 149:
            MenuCabinetReelAlignment = target.As<MenuFlyoutItem>();
            MenuCabinetReelAlignment.Click += this.OnMenuCabinetReelAlignment;
            break;
        case 150:
            MenuCabinetCircuitEditor = target.As<MenuFlyoutItem>();
            MenuCabinetCircuitEditor.Click += this.OnMenuCabinetCircuitEditor;
            break;
        case 151:
            target.As<MenuFlyoutItem>().Click += this.OnMenuCabinetKeyMapping;
            break;
        case 152:
            MenuCabinetAddSoundRom = target.As<MenuFlyoutItem>();
            MenuCabinetAddSoundRom.Click += this.OnMenuCabinetAddSoundRom;
            break;
        case 153:
            MenuCabinetMachineInfo = target.As<MenuFlyoutItem>();
            MenuCabinetMachineInfo.Click += this.OnMenuCabinetMachineInfo;
            break;
        // The separator ahead of the station entries is stored even though it has no events, so
        // code can reach it through the field.
        case 154:
            MenuCabinetStationsSeparator = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>();
            break;
        case 155:
            MenuCabinetAddStation = target.As<MenuFlyoutItem>();
            MenuCabinetAddStation.Click += this.OnMenuCabinetAddStation;
            break;
        case 156:
            MenuCabinetRemoveStation = target.As<MenuFlyoutItem>();
            MenuCabinetRemoveStation.Click += this.OnMenuCabinetRemoveStation;
            break;
        case 157:
            MenuDuplicateSkin = target.As<MenuFlyoutItem>();
            MenuDuplicateSkin.Click += this.OnMenuDuplicateSkin;
            break;
        case 158:
            MenuRenameSkin = target.As<MenuFlyoutItem>();
            MenuRenameSkin.Click += this.OnMenuRenameSkin;
            break;
        case 159:
            MenuDeleteSkin = target.As<MenuFlyoutItem>();
            MenuDeleteSkin.Click += this.OnMenuDeleteSkin;
            break;
        case 160:
            MenuImportSkin = target.As<MenuFlyoutItem>();
            MenuImportSkin.Click += this.OnMenuImportSkin;
            break;
        // The photo-skin and sprite items are stored in fields but call handlers with Dev in their
        // names. The field names and handler names do not match.
        case 161:
            MenuAddPhotoSkin = target.As<MenuFlyoutItem>();
            MenuAddPhotoSkin.Click += this.OnMenuDevAddPhotoSkin;
            break;
        case 162:
            MenuAddPhotoSkinFromImage = target.As<MenuFlyoutItem>();
            MenuAddPhotoSkinFromImage.Click += this.OnMenuDevAddPhotoSkinFromImage;
            break;
        case 163:
            MenuAddLampFromSprites = target.As<MenuFlyoutItem>();
            MenuAddLampFromSprites.Click += this.OnMenuDevAddLampFromSprites;
            break;
        case 164:
            MenuAddButtonFromSprites = target.As<MenuFlyoutItem>();
            MenuAddButtonFromSprites.Click += this.OnMenuDevAddButtonFromSprites;
            break;
        // The pause and George toggles in the Machine menu use different handlers from the
        // toolbar's pause and George toggles, ids 98 and 107.
        case 165:
            MenuPause = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuPause)).Click += this.OnMenuMachinePause;
            break;
        case 166:
            target.As<MenuFlyoutItem>().Click += this.OnMenuMachineReset;
            break;
        case 167:
            target.As<MenuFlyoutItem>().Click += this.OnMenuMachineClearRam;
            break;
        case 168:
            MenuMachineRestoreSetRam = target.As<MenuFlyoutItem>();
            MenuMachineRestoreSetRam.Click += this.OnMenuMachineRestoreSetRam;
            break;
        case 169:
            MenuGeorge = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuGeorge)).Click += this.OnMenuMachineGeorge;
            break;
        // The autoplay stations submenu is stored only. Any entries in it are added through the
        // field.
        case 170:
            MenuAutoplayStations = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 171:
            MenuSound = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuSound)).Click += this.OnMenuMachineSound;
            break;
        case 172:
            MenuSnapshots = target.As<MenuFlyoutItem>();
            MenuSnapshots.Click += this.OnMenuMachineSnapshots;
            break;
        case 173:
            target.As<MenuFlyoutItem>().Click += this.OnMenuMachineRewind;
            break;
        case 174:
            target.As<MenuFlyoutItem>().Click += this.OnMenuMachineShowSaveFile;
            break;
        case 175:
            MenuMachineSaveSounds = target.As<MenuFlyoutItem>();
            MenuMachineSaveSounds.Click += this.OnMenuMachineSaveSounds;
            break;
        case 176:
            MenuMachineTopUpHopper = target.As<MenuFlyoutItem>();
            MenuMachineTopUpHopper.Click += this.OnMenuMachineTopUpHopper;
            break;
        // Ids 177 to 189 are the View menu toggles and items. Each toggle item subscribes through
        // MenuFlyoutItem.Click, as in the other toggle cases.
        case 177:
            MenuPlayEdit = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuPlayEdit)).Click += this.OnMenuViewPlayEdit;
            break;
        case 178:
            MenuShowToolbar = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuShowToolbar)).Click += this.OnMenuViewShowToolbar;
            break;
        case 179:
            MenuStatsPanel = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuStatsPanel)).Click += this.OnMenuViewStatsPanel;
            break;
        case 180:
            target.As<MenuFlyoutItem>().Click += this.OnMenuViewPunters;
            break;
        case 181:
            MenuViewLampMatrix = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuViewLampMatrix)).Click += this.OnMenuViewLampMatrix;
            break;
        case 182:
            MenuViewButtonMatrix = target.As<MenuFlyoutItem>();
            MenuViewButtonMatrix.Click += this.OnMenuViewButtonMatrix;
            break;
        case 183:
            MenuViewSidePanel = target.As<MenuFlyoutItem>();
            MenuViewSidePanel.Click += this.OnMenuViewSidePanel;
            break;
        case 184:
            MenuStationOutlines = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuStationOutlines)).Click += this.OnMenuViewStationOutlines;
            break;
        case 185:
            MenuStationMarker = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuStationMarker)).Click += this.OnMenuViewStationMarker;
            break;
        case 186:
            MenuZoom = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 187:
            MenuFullscreen = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuFullscreen)).Click += this.OnMenuViewFullscreen;
            break;
        case 188:
            MenuAlwaysOnTop = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuAlwaysOnTop)).Click += this.OnMenuViewAlwaysOnTop;
            break;
        case 189:
            MenuDesktopMachine = target.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>();
            ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)(this.MenuDesktopMachine)).Click += this.OnMenuViewDesktopMachine;
            break;
        case 190:
            target.As<MenuFlyoutItem>().Click += this.OnMenuViewArcade;
            break;
        // The six zoom-level items, ids 191 to 196, share OnMenuZoomLevel and have no fields.
        // Nothing here records a level for each item, so the handler has only sender to tell the
        // six apart.
        case 191:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 192:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 193:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 194:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 195:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 196:
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomLevel;
            break;
        case 197:
            // The menu's zoom reset goes to a different handler from the reset button's, id 110.
            target.As<MenuFlyoutItem>().Click += this.OnMenuZoomReset;
            break;
        // Ids 198 to 215 are the Arrange menu's ordering, merge, chaser, distribute and align
        // items. Every one is kept in a field and wired to its own handler.
        case 198:
            MenuBringToFront = target.As<MenuFlyoutItem>();
            MenuBringToFront.Click += this.OnMenuArrangeBringToFront;
            break;
        case 199:
            MenuBringForward = target.As<MenuFlyoutItem>();
            MenuBringForward.Click += this.OnMenuArrangeBringForward;
            break;
        case 200:
            MenuSendBackward = target.As<MenuFlyoutItem>();
            MenuSendBackward.Click += this.OnMenuArrangeSendBackward;
            break;
        case 201:
            MenuSendToBack = target.As<MenuFlyoutItem>();
            MenuSendToBack.Click += this.OnMenuArrangeSendToBack;
            break;
        case 202:
            MenuAlign = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 203:
            MenuDistribute = target.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>();
            break;
        case 204:
            MenuMergeLamps = target.As<MenuFlyoutItem>();
            MenuMergeLamps.Click += this.OnMenuArrangeMergeLamps;
            break;
        case 205:
            MenuSplitLamp = target.As<MenuFlyoutItem>();
            MenuSplitLamp.Click += this.OnMenuArrangeSplitLamp;
            break;
        case 206:
            MenuMakeChaser = target.As<MenuFlyoutItem>();
            MenuMakeChaser.Click += this.OnMenuArrangeMakeChaser;
            break;
        case 207:
            MenuStopChasing = target.As<MenuFlyoutItem>();
            MenuStopChasing.Click += this.OnMenuArrangeStopChasing;
            break;
        case 208:
            MenuDistributeHorizontally = target.As<MenuFlyoutItem>();
            MenuDistributeHorizontally.Click += this.OnMenuArrangeDistributeHorizontally;
            break;
        case 209:
            MenuDistributeVertically = target.As<MenuFlyoutItem>();
            MenuDistributeVertically.Click += this.OnMenuArrangeDistributeVertically;
            break;
        case 210:
            MenuAlignLeft = target.As<MenuFlyoutItem>();
            MenuAlignLeft.Click += this.OnMenuArrangeAlignLeft;
            break;
        case 211:
            MenuAlignCentre = target.As<MenuFlyoutItem>();
            MenuAlignCentre.Click += this.OnMenuArrangeAlignCentre;
            break;
        case 212:
            MenuAlignRight = target.As<MenuFlyoutItem>();
            MenuAlignRight.Click += this.OnMenuArrangeAlignRight;
            break;
        case 213:
            MenuAlignTop = target.As<MenuFlyoutItem>();
            MenuAlignTop.Click += this.OnMenuArrangeAlignTop;
            break;
        case 214:
            MenuAlignMiddle = target.As<MenuFlyoutItem>();
            MenuAlignMiddle.Click += this.OnMenuArrangeAlignMiddle;
            break;
        case 215:
            MenuAlignBottom = target.As<MenuFlyoutItem>();
            MenuAlignBottom.Click += this.OnMenuArrangeAlignBottom;
            break;
        // Ids 216 to 231 are the Edit menu items. Each is stored and wired, so code can enable or
        // disable them through these fields.
        case 216:
            MenuUndo = target.As<MenuFlyoutItem>();
            MenuUndo.Click += this.OnMenuEditUndo;
            break;
        case 217:
            MenuRedo = target.As<MenuFlyoutItem>();
            MenuRedo.Click += this.OnMenuEditRedo;
            break;
        case 218:
            MenuCut = target.As<MenuFlyoutItem>();
            MenuCut.Click += this.OnMenuEditCut;
            break;
        case 219:
            MenuCopy = target.As<MenuFlyoutItem>();
            MenuCopy.Click += this.OnMenuEditCopy;
            break;
        case 220:
            MenuPaste = target.As<MenuFlyoutItem>();
            MenuPaste.Click += this.OnMenuEditPaste;
            break;
        case 221:
            MenuDuplicate = target.As<MenuFlyoutItem>();
            MenuDuplicate.Click += this.OnMenuEditDuplicate;
            break;
        case 222:
            MenuDelete = target.As<MenuFlyoutItem>();
            MenuDelete.Click += this.OnMenuEditDelete;
            break;
        case 223:
            MenuSelectAll = target.As<MenuFlyoutItem>();
            MenuSelectAll.Click += this.OnMenuEditSelectAll;
            break;
        case 224:
            MenuCopyFormat = target.As<MenuFlyoutItem>();
            MenuCopyFormat.Click += this.OnMenuEditCopyFormat;
            break;
        case 225:
            MenuPasteFormat = target.As<MenuFlyoutItem>();
            MenuPasteFormat.Click += this.OnMenuEditPasteFormat;
            break;
        case 226:
            MenuPasteGlow = target.As<MenuFlyoutItem>();
            MenuPasteGlow.Click += this.OnMenuEditPasteGlow;
            break;
        case 227:
            MenuLock = target.As<MenuFlyoutItem>();
            MenuLock.Click += this.OnMenuEditLock;
            break;
        case 228:
            MenuUnlockAll = target.As<MenuFlyoutItem>();
            MenuUnlockAll.Click += this.OnMenuEditUnlockAll;
            break;
        case 229:
            MenuGroup = target.As<MenuFlyoutItem>();
            MenuGroup.Click += this.OnMenuEditGroup;
            break;
        case 230:
            MenuUngroup = target.As<MenuFlyoutItem>();
            MenuUngroup.Click += this.OnMenuEditUngroup;
            break;
        case 231:
            MenuReelSymbols = target.As<MenuFlyoutItem>();
            MenuReelSymbols.Click += this.OnMenuEditReelSymbols;
            break;
        // Ids 232 to 246 are the File menu. The new, open, save, revert and settings entries reuse
        // the toolbar's handlers. New-from-ROM, linked cabinet, browse, save-as, close and exit
        // have no fields.
        case 232:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileNew;
            break;
        case 233:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileNewFromRom;
            break;
        case 234:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileNewLinkedCabinet;
            break;
        case 235:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileOpen;
            break;
        case 236:
            MenuOpenRecent = target.As<MenuFlyoutSubItem>();
            break;
        case 237:
            target.As<MenuFlyoutItem>().Click += this.OnMenuBrowseMachines;
            break;
        case 238:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileSave;
            break;
        case 239:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileSaveAs;
            break;
        case 240:
            MenuFileRevert = target.As<MenuFlyoutItem>();
            MenuFileRevert.Click += this.OnRevertClick;
            break;
        case 241:
            MenuKeepLayoutFixesInFile = target.As<MenuFlyoutItem>();
            MenuKeepLayoutFixesInFile.Click += this.OnMenuKeepLayoutFixesInFile;
            break;
        case 242:
            MenuFileDuplicateWithRom = target.As<MenuFlyoutItem>();
            MenuFileDuplicateWithRom.Click += this.OnMenuFileDuplicateWithRom;
            break;
        case 243:
            MenuFileSaveArtwork = target.As<MenuFlyoutItem>();
            MenuFileSaveArtwork.Click += this.OnMenuFileSaveArtwork;
            break;
        case 244:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileCloseLayout;
            break;
        case 245:
            target.As<MenuFlyoutItem>().Click += this.OnMenuSettings;
            break;
        case 246:
            target.As<MenuFlyoutItem>().Click += this.OnMenuFileExit;
            break;
        // Id 247 wires the spoilers item with no field.
        case 247:
            target.As<MenuFlyoutItem>().Click += this.OnMenuDevSpoilers;
            break;
        }
        // The flag is set after the switch on every call, including calls for ids with no case. It
        // becomes true on the first call, whichever id that is, and later calls leave it true.
        this._contentLoaded = true;
    }
}
