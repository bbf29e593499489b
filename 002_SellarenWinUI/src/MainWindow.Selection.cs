/*
 * Exposes the window's selection and edit-tool state as members that read and write the shared
 * _designer, and forwards selection, format copy and paste, overlay pointer and toggle handlers to
 * it. The field-like properties keep no state of their own: every get and set goes through to the
 * designer, so the window and the designer always see the same values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

/// <summary>Selection, marquee, and element-creation shims forwarding to <see cref="EditModeDesigner"/>.</summary>
public sealed partial class MainWindow
{
    List<EditorElement> _selected => _designer.Selected;

    /// <summary>
    /// May be null when nothing is selected; UpdateLearnPanel and BindLearnedLamp check for that
    /// before using it.
    /// </summary>
    EditorElement? Primary => _designer.Primary;

    bool _gridSnap { get => _designer.GridSnap; set => _designer.GridSnap = value; }

    bool _maintainAspect { get => _designer.MaintainAspect; set => _designer.MaintainAspect = value; }

    bool _marqueeActive { get => _designer.MarqueeActive; set => _designer.MarqueeActive = value; }

    Rectangle _marquee { get => _designer.Marquee; set => _designer.Marquee = value; }

    Microsoft.UI.Xaml.Media.Brush _adornerSelected => _designer.AdornerSelected;

    bool _suppressPropertyPanel { get => _designer.SuppressPropertyPanel; set => _designer.SuppressPropertyPanel = value; }

    /// <summary>Wires the edit-mode tools.</summary>
    void InitialiseEditTools() => _designer.InitialiseEditTools();

    /// <summary>Registers a control rendered from a LayoutElement as editable and returns its view
    /// model, so callers can hook its PropertyChanged.</summary>
    EditorElement RegisterEditable(LayoutElement element, FrameworkElement control) =>
        _designer.RegisterEditable(element, control);

    /// <summary>
    /// RevertToBaseline calls this before it rebuilds the cabinet.
    /// </summary>
    void ClearSelection() => _designer.ClearSelection();

    /// <summary>Syncs the property panel to the current selection.</summary>
    void UpdatePropertyPanel() => _designer.UpdatePropertyPanel();

    void DeleteSelected() => _designer.DeleteSelected();

    void CopyFormat() => _designer.CopyFormat();

    void PasteFormat() => _designer.PasteFormat();

    void PasteGlow() => _designer.PasteGlow();

    void OnEditorElementChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        _designer.OnEditorElementChanged(sender, e);

    /// <summary>
    /// Press, move and release go to the designer, which also owns the marquee state exposed above.
    /// </summary>
    void OnOverlayPressed(object sender, PointerRoutedEventArgs e) => _designer.OnOverlayPressed(sender, e);

    void OnOverlayMoved(object sender, PointerRoutedEventArgs e) => _designer.OnOverlayMoved(sender, e);

    void OnOverlayReleased(object sender, PointerRoutedEventArgs e) => _designer.OnOverlayReleased(sender, e);

    void OnLayersSelectionChanged(object sender, SelectionChangedEventArgs e) => _designer.OnLayersSelectionChanged(sender, e);

    void OnGridSnapToggled(object sender, RoutedEventArgs e) => _designer.OnGridSnapToggled(sender, e);

    void OnMaintainAspectToggled(object sender, RoutedEventArgs e) => _designer.OnMaintainAspectToggled(sender, e);

    /// <summary>
    /// BindLearnedLamp calls this with a record copy that swaps in a new lamp binding, picking T
    /// from the selected element's source type.
    /// </summary>
    void CommitIf<T>(EditorElement vm, Func<T, T> transform) where T : LayoutElement => _designer.CommitIf(vm, transform);
}
