namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// A human's bounded stack of remembered patrol controls.
/// </summary>
public sealed class Igi2PatrolList
{
    /// <summary>
    /// The list's capacity.
    /// </summary>
    public const int Capacity = 7;

    /// <summary>
    /// The list is bottom-first, so its last element is the top of the stack.
    /// </summary>
    private readonly List<Igi2PatrolControl> _items = [];

    /// <summary>
    /// Gets the top control, or <see langword="null"/> when the list is empty.
    /// </summary>
    public Igi2PatrolControl? Top => _items.Count > 0 ? _items[^1] : null;

    /// <summary>
    /// Gets the number of controls in the list.
    /// </summary>
    public int Count => _items.Count;

    /// <summary>
    /// Gets the controls, the bottom first.
    /// </summary>
    public IReadOnlyList<Igi2PatrolControl> Items => _items;

    /// <summary>
    /// Stores a control, dropping it when the list is already full.
    /// </summary>
    /// <param name="control">The control to remember.</param>
    public void Push(Igi2PatrolControl control)
    {
        // Once seven controls are held, any further pushes are dropped, and the ones already
        // stored stay.
        if (_items.Count >= Capacity)
        {
            return;
        }

        _items.Add(control);
    }

    /// <summary>
    /// Drops the top control.
    /// </summary>
    public void Pop()
    {
        // Popping an empty list does nothing.
        if (_items.Count <= 0)
        {
            return;
        }

        _items.RemoveAt(_items.Count - 1);
    }

    /// <summary>
    /// Empties the list.
    /// </summary>
    public void Clear() => _items.Clear();
}
