using System.Diagnostics.CodeAnalysis;
using GarnoVik.Game.Igi2.Interaction;

namespace GarnoVik.Game.Igi2;

/// <summary>
/// The notify registry: members kept in insertion order (object.addNotifier +4C); removal is by identity, with the
/// last entry taking the removed one's place (object.removeNotifier).
/// </summary>
public sealed class Igi2NotifyList
{
    private readonly List<IIgi2Notified> _items = [];

    /// <summary>The current entry snapshot, in order.</summary>
    public IReadOnlyList<IIgi2Notified> Items => _items;

    /// <summary>Appends a member (object.addNotifier).</summary>
    [SuppressMessage("Maintainability", "CA1510:Use ArgumentNullException throw helper",
        Justification = "Port keeps its explicit null check/throw.")]
    public void Add(IIgi2Notified item)
    {
        // Null members are rejected so notify passes never meet a null entry.
        if (item is null) throw new ArgumentNullException(nameof(item));
        _items.Add(item);
    }

    /// <summary>Removes the member by identity, compacting with the exe's swap-last order.</summary>
    public void Remove(IIgi2Notified item)
    {
        // IndexOf uses the member's equality, and only the first match is removed when a member
        // was added twice.
        var index = _items.IndexOf(item);
        if (index < 0)
            return;
        // exe compaction (object.removeNotifier): the last entry replaces the removed one
        var last = _items.Count - 1;
        // Swapping in the last entry makes removal O(1) but reorders members: removing B from A,
        // B, C, D leaves A, D, C.
        _items[index] = _items[last];
        _items.RemoveAt(last);
    }
}
