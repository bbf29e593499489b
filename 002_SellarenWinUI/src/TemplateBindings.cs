using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// The bindings object the XAML compiler makes for a data template whose elements use x:Bind: the
/// loader connects the template's bound elements to it, and the list hands it each item to show,
/// whose members it writes into those elements.
/// </summary>
internal sealed class TemplateBindings<T> : IComponentConnector, IDataTemplateComponent, IDataTemplateExtension
    where T : class
{
    private readonly (int Id, Action<FrameworkElement, T> Apply)[] _bindings;
    private readonly Dictionary<int, FrameworkElement> _elements = new();
    private T? _item;

    private TemplateBindings((int Id, Action<FrameworkElement, T> Apply)[] bindings) => _bindings = bindings;

    /// <summary>
    /// Makes the bindings for one realised template root, following its data context until the
    /// list takes over through <see cref="IDataTemplateComponent"/>.
    /// </summary>
    public static TemplateBindings<T> Attach(FrameworkElement root, int rootId, (int Id, Action<FrameworkElement, T> Apply)[] bindings)
    {
        TemplateBindings<T> result = new(bindings);
        // The root may be bound itself, as when the whole template is one bound element.
        result._elements[rootId] = root;
        result.Show(root.DataContext);
        root.DataContextChanged += (_, args) => result.Show(args.NewValue);
        DataTemplate.SetExtensionInstance(root, result);
        XamlBindingHelper.SetDataTemplateComponent(root, result);
        return result;
    }

    public void Connect(int connectionId, object target) => _elements[connectionId] = target.As<FrameworkElement>();

    public IComponentConnector GetBindingConnector(int connectionId, object target) => null;

    public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
    {
        Show(item);
        nextPhase = -1;
    }

    public int ProcessBindings(ContainerContentChangingEventArgs args)
    {
        Show(args.Item);
        return -1;
    }

    public bool ProcessBinding(uint phase)
    {
        Update();
        return true;
    }

    public void Recycle() => _item = null;

    public void ResetTemplate() => _item = null;

    private void Show(object? item)
    {
        if (item is not T row || ReferenceEquals(row, _item)) return;
        _item = row;
        Update();
    }

    private void Update()
    {
        if (_item is null) return;
        foreach (var (id, apply) in _bindings)
        {
            if (_elements.TryGetValue(id, out FrameworkElement? element)) apply(element, _item);
        }
    }
}
