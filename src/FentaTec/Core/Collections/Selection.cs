/*
 * Holds an ordered selection of distinct objects whose last entry is the primary. Each call raises
 * Changed only if it alters the list, except Add, which raises it on every call; Toggle routes to
 * Add or Remove.
 */
namespace FentaTec.Core.Collections;

public sealed class Selection<T> where T : class
{
    private readonly List<T> _items = new();

    public event Action? Changed;

    public IReadOnlyList<T> Items => _items;

    public T? Primary => _items.Count > 0 ? _items[^1] : null;

    public int Count => _items.Count;

    public bool Contains(T item) => _items.Contains(item);

    public void Clear() => Set(Array.Empty<T>());

    public void Set(T? item) => Set(item is null ? Array.Empty<T>() : [item]);

    public void Set(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Distinct keeps each item where it first appears, so [a, b, a] becomes [a, b]. A result
        // equal to the current list returns without raising Changed.
        T[] next = items.Distinct().ToArray();
        if (next.SequenceEqual(_items))
        {
            return;
        }

        _items.Clear();
        _items.AddRange(next);
        Changed?.Invoke();
    }

    public void Add(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Removing first moves an item that is already selected to the end, making it primary:
        // Add(a) on [a, b] gives [b, a].
        _items.Remove(item);
        _items.Add(item);
        Changed?.Invoke();
    }

    public void Remove(T item)
    {
        if (_items.Remove(item))
        {
            Changed?.Invoke();
        }
    }

    public void Toggle(T item)
    {
        if (Contains(item))
        {
            Remove(item);
        }
        else
        {
            Add(item);
        }
    }

    public void Prune(Func<T, bool> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        if (_items.RemoveAll(item => !keep(item)) > 0)
        {
            Changed?.Invoke();
        }
    }
}
