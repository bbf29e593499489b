using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from SnapshotsWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class SnapshotsWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private Grid RootGrid;
    private TextBlock HeaderText;
    private TextBlock StatusLine;
    private ListView SaveStateList;
    private TextBlock SaveStateEmptyText;
    private Button SaveStateSaveButton;
    private Button SaveStateRenameButton;
    private Button SaveStateDeleteButton;
    private Button SaveStateRestoreButton;
    private ListView SnapshotList;
    private TextBlock EmptyText;
    private Button SaveButton;
    private Button RenameButton;
    private Button DeleteButton;
    private Button RestoreButton;

    private bool _contentLoaded;

    /// <summary>Loads SnapshotsWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///SnapshotsWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            RootGrid = target.As<Grid>();
            break;
        case 3:
            HeaderText = target.As<TextBlock>();
            break;
        case 4:
            StatusLine = target.As<TextBlock>();
            break;
        case 5:
            SaveStateList = target.As<ListView>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.SaveStateList)).DoubleTapped += this.OnSaveStateListDoubleTapped;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.SaveStateList)).SelectionChanged += this.OnSaveStateSelectionChanged;
            break;
        case 6:
            SaveStateEmptyText = target.As<TextBlock>();
            break;
        case 11:
            SaveStateSaveButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveStateSaveButton)).Click += this.OnSaveStateSaveCurrent;
            break;
        case 12:
            SaveStateRenameButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveStateRenameButton)).Click += this.OnSaveStateRename;
            break;
        case 13:
            SaveStateDeleteButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveStateDeleteButton)).Click += this.OnSaveStateDelete;
            break;
        case 14:
            SaveStateRestoreButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveStateRestoreButton)).Click += this.OnSaveStateRestore;
            break;
        case 15:
            SnapshotList = target.As<ListView>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.SnapshotList)).DoubleTapped += this.OnListDoubleTapped;
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.SnapshotList)).SelectionChanged += this.OnSelectionChanged;
            break;
        case 16:
            EmptyText = target.As<TextBlock>();
            break;
        case 20:
            SaveButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.SaveButton)).Click += this.OnSaveCurrent;
            break;
        case 21:
            RenameButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.RenameButton)).Click += this.OnRename;
            break;
        case 22:
            DeleteButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DeleteButton)).Click += this.OnDelete;
            break;
        case 23:
            RestoreButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.RestoreButton)).Click += this.OnRestore;
            break;
        }
        this._contentLoaded = true;
    }

    /// <summary>
    /// Each x:Bind data template root gets its own bindings object, which the list asks to fill in
    /// the row for each item it shows.
    /// </summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 7:
            return TemplateBindings<SaveStateRow>.Attach(target.As<FrameworkElement>(), connectionId, SaveStateRowBindings);
        case 17:
            return TemplateBindings<SnapshotRow>.Attach(target.As<FrameworkElement>(), connectionId, SnapshotRowBindings);
        }
        return null;
    }

    private static readonly (int Id, System.Action<FrameworkElement, SaveStateRow> Apply)[] SaveStateRowBindings =
    [
        (8, (element, row) => ((TextBlock)element).Text = row.Captured),
        (9, (element, row) => ((TextBlock)element).Text = row.Name),
        (10, (element, row) => ((TextBlock)element).Text = row.Detail),
    ];

    private static readonly (int Id, System.Action<FrameworkElement, SnapshotRow> Apply)[] SnapshotRowBindings =
    [
        (18, (element, row) => ((TextBlock)element).Text = row.Name),
        (19, (element, row) => ((TextBlock)element).Text = row.Captured),
    ];
}
