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
}
