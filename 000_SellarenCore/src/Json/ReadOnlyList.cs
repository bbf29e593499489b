using System.Collections;

namespace Sellaren.Core.Json;

/// <summary>A read-only copy of a list, handed out where the caller must not change the original.</summary>
public sealed class ReadOnlyList<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public ReadOnlyList(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = [.. items];
    }

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
