using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>
/// A guard's detection state: one entry per offered position, linked into the enemy or friend list
/// when the flags admit that kind of human.
/// <para>
/// Entries reference their key directly so target changes between ticks do not need any index
/// remapping: when a position holds a different key, the entry is released and linked again for the
/// current key.</para>
/// <para>
/// Task: IgICharacterController::SearchForEnemiesInView</para>
/// </summary>
public sealed class AiDetectionRecord
{
    /// <summary>
    /// Bit flags combined in the constructor's flags; a human is linked only when the bit for its
    /// team relation and alive state is set.
    /// </summary>
    public const int LiveFriends = 1;
    public const int DeadFriends = 2;
    public const int LiveEnemies = 4;
    public const int DeadEnemies = 8;

    /// <summary>
    /// Holds its key and list node so a position can be relinked without remapping indices; Node is
    /// null exactly when the entry is in no list.
    /// </summary>
    private sealed class Entry
    {
        public object? Key { get; set; }
        public LinkedListNode<Entry>? Node { get; set; }
        public AiDetectionSlot Slot { get; } = new();
    }

    private readonly int _flags;
    private readonly int _coneInterval;
    private readonly int _rayInterval;
    private AiDetectionSchedule _schedule;

    // Stable slot per offered position.
    private readonly List<Entry> _slots = [];
    private readonly LinkedList<Entry> _enemies = [];
    private readonly LinkedList<Entry> _friends = [];

    public AiDetectionRecord(int flags, int phase, int coneTicks, int rayTicks)
    {
        _flags = flags;
        // Tick counts are divided by the phase count because a record sweeps only one tick in
        // four; for example, 10 cone ticks give an interval of 2 sweeps.
        _coneInterval = coneTicks / AiDetectionSchedule.PhaseCount;
        _rayInterval = rayTicks / AiDetectionSchedule.PhaseCount;
        // Masking with PhaseCount - 1 keeps any phase in 0 to 3, negatives included, which relies
        // on PhaseCount being a power of two.
        _schedule = new AiDetectionSchedule(phase & (AiDetectionSchedule.PhaseCount - 1),
            _coneInterval, _rayInterval);
    }

    public int Phase => _schedule.Phase;

    /// <summary>
    /// Enemy detections in the order their entries were linked.
    /// </summary>
    public IEnumerable<(object Key, bool IsVisible)> Enemies
    {
        get
        {
            foreach (var entry in _enemies)
            {
                yield return (entry.Key!, entry.Slot.IsVisible);
            }
        }
    }

    /// <summary>
    /// Restarts the cycle at <paramref name="phase"/> and unregisters every entry.
    /// <para>
    /// Task: IgICharacterController::SearchForEnemiesInView.</para>
    /// </summary>
    public void Reset(int phase)
    {
        // Entries stay in the slot list after unlinking, so positions keep their slots across a
        // reset.
        foreach (var entry in _slots)
        {
            Unlink(entry);
        }

        _schedule = new AiDetectionSchedule(phase & (AiDetectionSchedule.PhaseCount - 1),
            _coneInterval, _rayInterval);
    }

    /// <summary>
    /// One pass of <c>SearchForEnemiesInView</c>: on the record's phase, every admitted position is
    /// swept against the eye snapshot.
    /// <para>
    /// <paramref name="lineOfSight"/> is the game's ray test; it receives the human rather than a
    /// ray.</para>
    /// <para>
    /// Task: IgICharacterController::SearchForEnemiesInView.</para>
    /// </summary>
    public void Update(int tick, in AiEyeSnapshot eye, int team,
        IReadOnlyList<AiDetectable> offered, Func<AiDetectable, bool> lineOfSight)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(lineOfSight);

        // On off-phase ticks nothing changes: no slots grow, no entries relink and no cooldowns
        // drop.
        if (!_schedule.SweepsOn(tick))
        {
            return;
        }

        // The in parameter is copied to a local because lambdas cannot capture an in parameter.
        var snapshot = eye;
        for (var i = 0; i < offered.Count; i++)
        {
            // Slots grow to match the offered count but never shrink; slots past a shorter list
            // keep their state untouched.
            while (_slots.Count <= i)
            {
                _slots.Add(new Entry());
            }

            var entry = _slots[i];

            var human = offered[i];
            // A human whose relation and alive state is not admitted by the flags is released, so
            // it drops out of Enemies and FirstSeenEnemy.
            if (ListFor(human, team) is not { } list)
            {
                Unlink(entry);
                continue;
            }

            if (entry.Node is null)
            {
                // Keys compare by reference, so a new key object at the same position counts as a
                // different human and restarts its cooldowns.
                Link(entry, list, human.Key, tick);
            }
            else if (entry.Key != human.Key)
            {
                // A position now holds a different human.
                Unlink(entry);
                Link(entry, list, human.Key, tick);
            }

            // The range measured is from the eye to the human's mark.
            var mark = human.Mark;
            // The tests are passed lazily so the cone and ray checks run only when their cooldowns
            // allow.
            _schedule.Sweep(entry.Slot, () => snapshot.IsVisible(mark),
                () => lineOfSight(human), (mark - snapshot.Position).Length);
        }
    }

    /// <summary>
    /// Returns the earliest-linked enemy that is still visible and still offered; a visible entry
    /// whose key is no longer offered is skipped.
    /// </summary>
    public AiDetectable? FirstSeenEnemy(IReadOnlyList<AiDetectable> offered)
    {
        ArgumentNullException.ThrowIfNull(offered);

        foreach (var entry in _enemies)
        {
            if (!entry.Slot.IsVisible)
            {
                continue;
            }

            for (var i = 0; i < offered.Count; i++)
            {
                var human = offered[i];
                if (human.Key == entry.Key)
                {
                    return offered[i];
                }
            }
        }

        return null;
    }

    private LinkedList<Entry>? ListFor(in AiDetectable human, int team)
    {
        if (human.Team == team)
        {
            var friendFlag = human.Alive ? LiveFriends : DeadFriends;
            return (_flags & friendFlag) == 0 ? null : _friends;
        }

        var enemyFlag = human.Alive ? LiveEnemies : DeadEnemies;
        return (_flags & enemyFlag) == 0 ? null : _enemies;
    }

    private static void Link(Entry entry, LinkedList<Entry> list, object key, int tick)
    {
        entry.Key = key;
        entry.Slot.Register(tick);
        entry.Node = list.AddLast(entry);
    }

    private static void Unlink(Entry entry)
    {
        if (entry.Node is not { } node)
        {
            return;
        }

        // The node's own list is used, so the entry is removed whether it sits in the enemy or
        // friend list.
        node.List?.Remove(node);
        entry.Node = null;
        entry.Key = null;
        entry.Slot.Unregister();
    }
}
