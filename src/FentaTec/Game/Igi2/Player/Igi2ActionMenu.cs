/*
 * Keeps up to six item and context pairs in a display order that the player can rotate. Callers
 * must offer each pair anew before every Update. Register marks a pair as offered. Update turns
 * the offers into the next order and frees the slots that were not offered. Items and IsFirst read
 * the order that Update last installed. Each order is built one Update ahead in _newOrder, so a
 * pair offered before one Update shows up only after the next.
 */
namespace FentaTec.Game.Igi2.Player;

public sealed class Igi2ActionMenu
{
    public const int Capacity = 6;

    private readonly Slot[] _slots = [new(), new(), new(), new(), new(), new()];
    private readonly int[] _order = new int[Capacity];
    /// <summary>
    /// Holds the order built by the latest Update from the offers it saw; the following Update
    /// copies it into _order.
    /// </summary>
    private readonly int[] _newOrder = new int[Capacity];

    private int _count;
    private int _newCount;

    private int _scroll;

    public Func<int> FlowTicks { get; set; } = () => 0;
    /// <summary>
    /// Decides whether a used slot may be taken over by a new pair; by default, no used slot that
    /// holds an item is reclaimed.
    /// </summary>
    public Func<object, bool> IsAlive { get; set; } = _ => true;

    public int NoDrawTimeout { get; private set; }

    public IEnumerable<(object Item, object? Context)> Items
    {
        get
        {
            for (int i = 0; i < _count; i++)
            {
                Slot slot = _slots[_order[i]];
                object? item = slot.Item;
                if (item is not null)
                {
                    yield return (item, slot.Context);
                }
            }
        }
    }

    public void Register(object item, object? context)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Item and context are compared by reference, so an equal but distinct object counts as a
        // new pair.
        foreach (Slot slot in _slots)
        {
            if (slot.IsUsed && slot.Item == item && slot.Context == context)
            {
                slot.IsOffered = true;
                return;
            }
        }

        // Takes the first slot that is unused, holds a null item or holds an item that IsAlive
        // rejects; when all six hold live items, the offer is dropped without notice.
        for (int i = 0; i < Capacity; i++)
        {
            Slot slot = _slots[i];
            if (slot.IsUsed && slot.Item is not null && IsAlive(slot.Item))
            {
                continue;
            }
            slot.IsUsed = true;
            slot.IsOffered = true;
            slot.Item = item;
            slot.Context = context;
            slot.Tick = FlowTicks();
            return;
        }
    }

    public bool IsOffered(Func<object, object?, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);

        foreach (Slot slot in _slots)
        {
            if (slot.IsUsed && slot.IsOffered && slot.Item is { } item && match(item, slot.Context))
            {
                return true;
            }
        }

        return false;
    }

    public void Update()
    {
        Array.Copy(_newOrder, _order, _newCount);
        _count = _newCount;
        _newCount = 0;

        if (_scroll != 0)
        {
            Scroll(_scroll);
        }
        _scroll = 0;

        // Pairs that are still offered keep their relative place, and pairs offered for the first
        // time are appended after them in slot index order. Example: order [3, 1] with slots 1, 3
        // and 4 offered gives [3, 1, 4].
        for (int i = 0; i < _count; i++)
        {
            Slot slot = _slots[_order[i]];
            if (slot.IsOffered)
            {
                _newOrder[_newCount++] = _order[i];
                slot.IsListed = true;
            }
        }
        for (int i = 0; i < Capacity; i++)
        {
            Slot slot = _slots[i];
            if (slot.IsOffered)
            {
                if (!slot.IsListed)
                {
                    _newOrder[_newCount++] = i;
                    slot.IsListed = true;
                }
            }
            else
            {
                // A slot that was not offered since the last Update is freed, so a pair must be
                // offered before every Update to stay listed.
                slot.IsUsed = false;
            }
        }

        foreach (Slot slot in _slots)
        {
            slot.IsOffered = false;
            slot.IsListed = false;
        }

        // Counts down by one per Update and stops at 0; IsFirst reports false until it reaches 0.
        NoDrawTimeout = NoDrawTimeout - 1 < 0 ? 0 : NoDrawTimeout - 1;
    }

    public bool IsFirst(object item, object? context)
    {
        if (_count == 0 || NoDrawTimeout != 0)
        {
            return false;
        }

        Slot slot = _slots[_order[0]];
        return slot.Item == item && slot.Context == context;
    }

    public void RequestScroll(int direction)
    {
        _scroll = direction;
    }

    public void SetNoDrawTimeout(int ticks)
    {
        NoDrawTimeout = ticks;
    }

    public void ClearHistory()
    {
        // Empties both orders and every slot's item but leaves the flags as they are; Register
        // treats a slot with a null item as free.
        _newCount = 0;
        _count = 0;
        _scroll = 0;
        NoDrawTimeout = 0;
        foreach (Slot slot in _slots)
        {
            slot.Item = null;
            slot.Context = null;
        }
    }

    private void Scroll(int direction)
    {
        if (_count == 0)
        {
            return;
        }

        // A positive direction moves the first entry to the end, and any other direction moves the
        // last entry to the front: [2, 0, 5] becomes [0, 5, 2] or [5, 2, 0].
        if (direction > 0)
        {
            int first = _order[0];
            Array.Copy(_order, 1, _order, 0, _count - 1);
            _order[_count - 1] = first;
        }
        else
        {
            int last = _order[_count - 1];
            Array.Copy(_order, 0, _order, 1, _count - 1);
            _order[0] = last;
        }
    }

    private sealed class Slot
    {
        public object? Item { get; set; }
        public object? Context { get; set; }
        public bool IsUsed { get; set; }
        public bool IsOffered { get; set; }
        public bool IsListed { get; set; }
        public int Tick { get; set; }
    }
}
