using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// A human AI's action stack (<c>sub_4E95F0</c>): a fixed-capacity (32) LIFO list of
/// <see cref="Igi2AiActionItem"/>s with a parallel, separately counted 32-slot context pool.
/// Exceeding either fixed capacity terminates the engine (<c>exit(1)</c>).
/// </summary>
public sealed class Igi2AiActionList
{
    public const int Capacity = 32;
    public const int ContextCapacity = 32;

    /// <summary>
    /// AddTop inserts at the head, so the first node is always the top of the LIFO stack.
    /// </summary>
    private readonly LinkedList<Igi2AiActionItem> _items = new();
    /// <summary>
    /// Counts taken items, not linked ones: Take raises it before any push and Remove lowers it
    /// only for items still in the list.
    /// </summary>
    private int _taken;
    private int _contexts;

    /// <summary>Items from top (first/proper action) to bottom (last/core action).</summary>
    public IEnumerable<Igi2AiActionItem> Items => _items;

    public Igi2AiActionItem? Top => _items.First?.Value;

    public bool IsEmpty => _items.Count == 0;

    /// <summary><c>Take</c> (<c>sub_4E93F0</c>).</summary>
    public Igi2AiActionItem Take()
    {
        // At 32 outstanding items Take throws a fatal engine exception rather than growing the
        // stack.
        if (_taken >= Capacity)
            throw new EngineFatalException("ActionStack full");
        _taken++;
        return new Igi2AiActionItem();
    }

    /// <summary><c>TakeCtx</c> (<c>sub_4E9440</c>): false when the context pool is exhausted.</summary>
    public bool TakeContext()
    {
        // Unlike Take, context exhaustion returns false so the caller can go without a context.
        if (_contexts >= ContextCapacity)
            return false;
        _contexts++;
        return true;
    }

    /// <summary><c>ReleaseCtx</c> (<c>sub_4E9520</c>).</summary>
    public void ReleaseContext() => _contexts--;

    /// <summary>Dispose a taken item (and its context) without running init or pushing it.</summary>
    public void Discard(Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only for items never pushed; discarding a pushed item leaves it linked and skews the
        // count.
        _taken--;
        if (item.Context != null)
        {
            // The context slot is returned only if the caller set Context after a successful
            // TakeContext.
            _contexts--;
            item.Context = null;
        }
    }

    /// <summary><c>Add</c> (<c>sub_4E9290</c>).</summary>
    public void AddTop(Igi2AiActionItem item) => _items.AddFirst(item);

    /// <summary><c>Pop</c> (<c>sub_4E9630</c>): run the delete callback, then discard the item.</summary>
    public void Pop(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Delete runs while the item is still linked, so the callback still sees it in Items.
        item.Delete?.Invoke(ai, item);
        Remove(item);
    }

    /// <summary>
    /// <c>Remove</c> (<c>sub_4E9220</c>): discard an item without running its delete callback;
    /// the owning link and the item's context are freed.
    /// </summary>
    public void Remove(Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An item not in the list is not counted again, yet its context slot is still released.
        if (_items.Remove(item))
            _taken--;
        if (item.Context != null)
        {
            _contexts--;
            item.Context = null;
        }
    }

    /// <summary>
    /// <c>AbortDemandTop</c>/<c>PopNotPushableAction</c> (<c>sub_4E8DE0</c>/<c>sub_4E8E30</c>):
    /// pop top items until one is pushable or the stack is empty.
    /// </summary>
    public void PopUntilPushable(Igi2HumanAi ai)
    {
        // Each Pop removes the head, so the loop ends on a pushable item or an empty stack.
        while (Top is { } top && (top.Flags & 1) == 0)
            Pop(ai, top);
    }

    /// <summary>
    /// <c>DeleteAllActions</c> (<c>sub_4E8BB0</c>): pop everything with delete callbacks — used when
    /// the AI gives up or its core action must switch.
    /// </summary>
    public void Clear(Igi2HumanAi ai)
    {
        while (Top is { } top)
            Pop(ai, top);
    }

    /// <summary>
    /// <c>AbortAllActions</c> (<c>sub_4E8BF0</c>): discard everything without delete callbacks —
    /// used when the nature is being reset.
    /// </summary>
    public void Abandon()
    {
        // Unlike Clear, no Delete callbacks run, though contexts and taken counts are still
        // released.
        while (Top is { } top)
            Remove(top);
    }
}
