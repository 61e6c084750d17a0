using System.Collections;

namespace FentaTec.Game.Physics;

/// <summary>
/// A fixed array of points handed to the hull builder: the items are copied once, in order, and
/// read by index from then on.
/// </summary>
public sealed class QArray<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public QArray(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items.ToArray();
    }

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
