using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// The inspectors' one way of changing a record: each row hands in how the record changes, and the
/// change lands as one undoable step.
/// </summary>
internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Applies <paramref name="transform"/> to the element's record when the record is a
    /// <typeparamref name="T"/>, and commits the result as an undoable source edit.
    /// </summary>
    /// <remarks>
    /// A record of another kind is left alone: a row built for one kind can still fire after the
    /// element was replaced by another. A result equal to the record makes no undo step.
    /// </remarks>
    internal void CommitIf<T>(EditorElement vm, Func<T, T> transform) where T : LayoutElement
    {
        if (vm.Source is not T source) return;
        var after = transform(source);
        if (after.Equals(source)) return;
        CommitSource(vm, after);
    }

    /// <summary>Commits a change that applies to a record of any kind.</summary>
    private void Commit(EditorElement vm, Func<LayoutElement, LayoutElement> transform) =>
        CommitIf(vm, transform);

    /// <summary>The property panel, as the rows that place their own controls name it.</summary>
    private StackPanel _propPanel => PropertyHost;

    /// <summary>
    /// Builds one row through its Add form and hands it back unplaced, for callers that place the
    /// row themselves.
    /// </summary>
    private UIElement Detached(Action add)
    {
        add();
        var row = PropertyHost.Children[PropertyHost.Children.Count - 1];
        PropertyHost.Children.RemoveAt(PropertyHost.Children.Count - 1);
        return row;
    }

    private UIElement NumberField(string header, int value, Action<int> commit) =>
        Detached(() => AddIntEditor(header, value, commit));

    private UIElement NumberField(string header, double value, Action<double> commit) =>
        Detached(() => AddDoubleEditor(header, value, 1, commit));

    private UIElement TextField(string header, string value, Action<string> commit) =>
        Detached(() => AddTextEditor(header, value, commit));

    private UIElement EnumField<T>(string header, T value, Action<T> commit) where T : struct, Enum =>
        Detached(() => AddCombo(header, Enum.GetValues<T>(), value, commit));

    private UIElement CheckField(string header, bool value, Action<bool> commit) =>
        Detached(() => AddCheckEditor(header, value, commit));

    private UIElement FontChooser(string? family, Action<string> commit) =>
        Detached(() => AddFontFamilyEditor(family, commit));

    /// <summary>The element and its frame from before the first keystroke of the edit being typed.</summary>
    private (EditorElement Vm, MainWindow.Geom Before)? _typedEdit;

    /// <summary>
    /// Applies one keystroke of a typed frame edit (the name) straight to the element; the whole
    /// run of keystrokes becomes one undo step at <see cref="EndUndoCoalesce"/>.
    /// </summary>
    private void ApplyStringPropertyChange(EditorElement vm, Action<EditorElement> apply)
    {
        // Typing into another element's box closes the edit before it.
        if (_typedEdit is { } open && !ReferenceEquals(open.Vm, vm)) EndUndoCoalesce();
        _typedEdit ??= (vm, Capture(vm));
        apply(vm);
    }

    /// <summary>Closes the edit being typed as one undo step; nothing when none is open.</summary>
    private void EndUndoCoalesce()
    {
        if (_typedEdit is not { } open) return;
        _typedEdit = null;
        PushGeometryChange([(open.Vm, open.Before)]);
    }

    /// <summary>
    /// Sets one bounds property from its box. The box records the undo step around the call, so
    /// this only writes the value.
    /// </summary>
    private static void ApplyDouble(EditorElement vm, string property, double value, Action<EditorElement, double> set) =>
        set(vm, value);

    /// <summary>Alpha displays hold 1 to 64 cells.</summary>
    private static int ClampCells(int cells) => Math.Clamp(cells, 1, 64);

    /// <summary>Meters count from 0; a negative meter is 0.</summary>
    private static int ClampMeter(int meter) => Math.Max(0, meter);

    /// <summary>A meter shows 1 to 12 digit wheels.</summary>
    private static int ClampMeterDigits(int digits) => Math.Clamp(digits, 1, 12);

    /// <summary>
    /// The family a font combo's text stands for: "(default)" or an empty box is no family. Typed
    /// text is trimmed, and takes an installed family's own spelling where one matches.
    /// </summary>
    private static string? FontFamilyFromSelection(string text, bool fromList)
    {
        var name = NullIfEmpty(text)?.Trim();
        if (name is null || string.Equals(name, "(default)", StringComparison.OrdinalIgnoreCase)) return null;
        return fromList ? name : InstalledFontFamilies.Names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
    }
}
