using System.Collections.ObjectModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Linked;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.System;

namespace Sellaren.WinUI;

// What the layout designer reads from the window that hosts it; MainWindow
// implements it.
internal interface ILayoutDesignerHost
{
    // The open layout's editing state, owned by the window's current node.
    EditHistory<MainWindow.IEditAction> History { get; }
    ObservableCollection<EditorElement> EditorElements { get; }
    Dictionary<string, FrameworkElement> ControlById { get; }
    Dictionary<string, Rectangle> AdornerById { get; }
    Dictionary<string, List<Action<CabinetFrame>>> UpdatersById { get; }
    Dictionary<string, (ReelView View, int Index)> ReelViewById { get; }
    List<Action<CabinetFrame>> PendingUpdaters { get; set; }
    ReelView PendingReelView { get; set; }
    LayoutDocument Document { get; set; }
    bool AutosaveDirty { get; set; }
    Microsoft.UI.Dispatching.DispatcherQueueTimer AutosaveTimer { get; set; }
    string CurrentFilePath { get; }
    LayoutManifest BaselineManifest { get; set; }
    bool Dirty { get; set; }
    bool EditMode { get; }
    bool MachinesOverlayOpen { get; }
    EditorSettings Settings { get; }
    LayoutManifest WorkingManifest { get; set; }
    string ActiveSkinId { get; set; }
    bool LayoutOpen { get; }
    bool LearnModeActive { get; }
    double HiddenInPlayOpacity { get; }
    CabinetEffects CabinetEffects { get; }
    LinePreview LinePreview { get; }
    ReelBands ReelBands { get; }

    // The window and the named parts of its markup the designer works in.
    AppWindow AppWindow { get; }
    IntPtr Hwnd { get; }
    Microsoft.UI.Dispatching.DispatcherQueue DispatcherQueue { get; }
    Grid RootGrid { get; }
    Canvas EditOverlay { get; }
    Canvas CabinetCanvas { get; }
    CabinetView ActiveView { get; }
    CabinetView BodyView { get; }
    Border LeftDockPanel { get; }
    Border RightDockPanel { get; }
    UIElement LeftDockSplitter { get; }
    UIElement RightDockSplitter { get; }
    ItemsControl ToolboxItems { get; }
    Slider ZoomSlider { get; }
    NumberBox ZoomNumberBox { get; }
    DropDownButton ZoomDropDown { get; }
    ListView LayersList { get; }
    StackPanel PropertyHost { get; }
    TextBlock StatusText { get; }
    ComboBox MachineFilter { get; }
    ComboBox SkinSelector { get; }
    ToggleMenuFlyoutItem MenuGeorge { get; }
    Control MenuGroup { get; }
    Control MenuUngroup { get; }
    Control MenuCut { get; }
    Control MenuCopy { get; }
    Control MenuPaste { get; }
    Control MenuDuplicate { get; }
    Control MenuDelete { get; }
    Control MenuCopyFormat { get; }
    Control MenuPasteFormat { get; }
    Control MenuPasteGlow { get; }
    Control MenuLock { get; }
    Control MenuUnlockAll { get; }
    Control MenuBringToFront { get; }
    Control MenuBringForward { get; }
    Control MenuSendBackward { get; }
    Control MenuSendToBack { get; }
    Control MenuAlign { get; }
    Control MenuDistribute { get; }
    Control MenuMergeLamps { get; }
    Control MenuSplitLamp { get; }
    Control MenuMakeChaser { get; }
    Control MenuStopChasing { get; }
    MenuFlyoutSubItem MenuCabinetStyle { get; }
    MenuFlyoutItem MenuRenameSkin { get; }
    MenuFlyoutItem MenuDeleteSkin { get; }
    MenuFlyoutItem MenuDuplicateSkin { get; }
    MenuFlyoutItem MenuImportSkin { get; }
    MenuFlyoutItem MenuAddPhotoSkin { get; }
    MenuFlyoutItem MenuAddPhotoSkinFromImage { get; }
    MenuFlyoutItem MenuAddLampFromSprites { get; }
    MenuFlyoutItem MenuAddButtonFromSprites { get; }

    /// <summary>The window itself, for dialogs and pickers that need an owner.</summary>
    MainWindow OwnerWindow { get; }

    /// <summary>
    /// Offers the notes that came with an import: the note to show, a title (null for the usual
    /// one), the notes' name and whether copying them is offered. True when the user takes them.
    /// </summary>
    Func<string, string?, string, bool, Task<bool>> OfferManual { get; }

    // What the window does for the designer.
    void AddAppKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action);
    void MarkDirty();
    EditorElement BuildElement(LayoutElement element);
    void RebuildElementControl(EditorElement vm);
    void SetGeorge(bool enabled);
    void SaveSettings();
    void CreatePlayGrip();
    void RegisterFileAccelerators();
    void UpdateLearnPanel();
    void AddKeyCaptureRow(EditorElement vm, KeyChord? current, Action<KeyChord?> commit);
    void AddLampPickerRow(EditorElement vm, LampElement current);
    void AddButtonLampPickerRow(EditorElement vm, ButtonElement current);
    void AddLampBindingRow(EditorElement vm, string label, LampBinding? current, Action<LampBinding?> pick);
    void AddReelThemeEditor();
    void AddRow(string label, FrameworkElement control);
    string LayoutsFolder();
    void FocusKeySink();
    void ParkKeyFocusWhileEditing();
    LayoutManifest BuildCurrentManifest();
    void CloseKeyMappingWindow();
    void ResetCabinet();
    void BuildCabinetFrom(LayoutManifest manifest, bool wireWindowChrome);
    void UpdateTitle();
    void RebuildRomVariantMenu();
    bool IsKioskRequested();
    Task<bool> ConfirmDiscardAsync();
    Task ValidateAndOpenBundleAsync(string path);
    Task NewFromRomAsync(string? droppedRomPath);
    Task ShowErrorDialogAsync(string title, string message);
    Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog);

    // What the running board says about itself.
    /// <summary>
    /// MainWindow returns an empty list, not null, for club sessions and boards without a link
    /// seam.
    /// </summary>
    IReadOnlyList<LinkedSeat> EditorSeats(LayoutManifest manifest);
    double? BoardReelSymbolAspect { get; }
    double? BoardReelSymbolOffsetLimit { get; }
    bool BoardStylesReelWindows { get; }
    void RefreshReelWindows();
    IReadOnlyDictionary<string, double> BoardNamedLamps(int board);
    string? BoardBindableLamp(int board, string text);
    /// <summary>The board's switches and inputs by their own names; empty when it names none.</summary>
    IReadOnlyDictionary<string, bool> BoardNamedInputs(int board);
    /// <summary>The board's input names that contain the text, in the board's order.</summary>
    IReadOnlyList<string> BoardNamedInputs(int board, string text);
    /// <summary>The latest frame of the board, or null while nothing runs.</summary>
    CabinetFrame? BoardFrame(int board);
    /// <summary>Whether the running board takes coins and notes through its own channels.</summary>
    bool BoardTakesMoneyItself { get; }
    /// <summary>
    /// The current digit channel and the digits each channel holds, while the board streams its
    /// digits; null otherwise.
    /// </summary>
    Func<(int Channel, Func<int, int> Digits)>? SegmentDigitStreamFor { get; }
}
