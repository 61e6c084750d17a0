/*
 * Keeps pending AI events in one FIFO queue per event kind (0 to 46), with a quota on how many
 * records Create may hand out and an ordered list of kinds flagged for priority. Callers get a
 * record from Create, fill it, and queue it with Add. Flush, RemoveKind and Clear drain queues and
 * subtract the drained count from the quota; Flush also keeps that count for CountLastTick.
 * PushTransient and PopTransient queue and unqueue records without touching the quota.
 */
using System.Linq;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// Event selects the queue in Igi2AiEventList, so it must lie in 0 to 46 before Add or
/// PushTransient.
/// </summary>
public sealed class Igi2AiEventRecord
{
    public int Event { get; set; }
    public int Team { get; set; }
    public FentaTec.Core.Numerics.Vector3d Position { get; set; }
    public FentaTec.Core.Numerics.Vector3f Direction { get; set; }
    public object? Reference { get; set; }
    public object? Originator { get; set; }
    public object? Specific { get; set; }
}

public sealed class Igi2AiEventList
{
    public const int EventTypes = 47;
    public const int Capacity = 32;

    /// <summary>
    /// Only Create raises this, and each drain lowers it by the queue's count, so every queued
    /// record lowers it when drained, including one pushed with PushTransient.
    /// </summary>
    public int Used { get; private set; }
    public int PriorityCount { get; private set; }

    private readonly System.Collections.Generic.Queue<Igi2AiEventRecord>[] _byType = new System.Collections.Generic.Queue<Igi2AiEventRecord>[EventTypes];
    private readonly bool[] _prioritized = new bool[EventTypes];
    private readonly int[] _priorityList = new int[EventTypes];
    private readonly int[] _countLastTick = new int[EventTypes];

    public Igi2AiEventList()
    {
        for (int i = 0; i < EventTypes; i++)
        {
            _byType[i] = new System.Collections.Generic.Queue<Igi2AiEventRecord>();
        }
    }

    public int KindAt(int rank) => _priorityList[rank];
    public bool IsPrioritized(int kind) => (uint)kind < EventTypes && _prioritized[kind];
    public int CountLastTick(int kind) => _countLastTick[kind];

    public System.Collections.Generic.IReadOnlyCollection<Igi2AiEventRecord> Of(int kind) => _byType[kind];
    public Igi2AiEventRecord? Head(int kind) => _byType[kind].Count == 0 ? null : _byType[kind].Peek();

    /// <summary>
    /// Out-of-range kinds and already flagged kinds are ignored, so each kind enters the rank list
    /// at most once, in call order.
    /// </summary>
    public void Prioritize(int kind)
    {
        if ((uint)kind >= EventTypes || _prioritized[kind]) return;
        _prioritized[kind] = true;
        _priorityList[PriorityCount++] = kind;
    }

    public void ClearPriorities() => PriorityCount = 0;

    public int RankOf(int kind)
    {
        for (int i = 0; i < PriorityCount; i++)
        {
            if (_priorityList[i] == kind) return i;
        }

        return -1;
    }

    /// <summary>
    /// Returns null once 32 records have been handed out and not yet given back through a drain.
    /// </summary>
    public Igi2AiEventRecord? Create()
    {
        if (Used >= Capacity) return null;
        Used++;
        return new Igi2AiEventRecord();
    }

    public void Add(Igi2AiEventRecord record)
    {
        System.ArgumentNullException.ThrowIfNull(record);
        _byType[record.Event].Enqueue(record);
    }

    /// <summary>
    /// The count is taken before clearing: a queue of 3 gives CountLastTick 3 and lowers Used by 3.
    /// </summary>
    public void Flush(int kind)
    {
        _countLastTick[kind] = _byType[kind].Count;
        Used -= _byType[kind].Count;
        _byType[kind].Clear();
    }

    public void RemoveKind(int kind)
    {
        if ((uint)kind < EventTypes)
        {
            Used -= _byType[kind].Count;
            _byType[kind].Clear();
        }
    }

    public void Clear()
    {
        foreach (System.Collections.Generic.Queue<Igi2AiEventRecord> queue in _byType)
        {
            Used -= queue.Count;
            queue.Clear();
        }
    }

    internal void PushTransient(Igi2AiEventRecord record) => _byType[record.Event].Enqueue(record);

    /// <summary>Removes the specific record and preserves the order of every survivor.</summary>
    internal void PopTransient(Igi2AiEventRecord record)
    {
        System.Collections.Generic.Queue<Igi2AiEventRecord> queue = _byType[record.Event];
        Igi2AiEventRecord[] survivors = queue.Where(e => !ReferenceEquals(e, record)).ToArray();
        queue.Clear();
        foreach (Igi2AiEventRecord r in survivors)
        {
            queue.Enqueue(r);
        }
    }
}
