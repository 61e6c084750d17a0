namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Event-channel pool already filtered by caller.
/// </summary>
public sealed class AiEventQueues
{
    /// <summary>Number of declarable event channels.</summary>
    public const int TypeCount = 24;

    /// <summary>Priority cap that lets every declared channel respond.</summary>
    public const int UnboundedPriorityCap = 24;

    /// <summary>Fixed record pool (sound2.cpp:1405).</summary>
    public const int RecordPool = 32;

    /// <summary>
    /// One list per channel, indexed by the event's numeric value, so the enum values must stay
    /// below TypeCount.
    /// </summary>
    private readonly System.Collections.Generic.List<AiEventRecord>[] _queues =
        new System.Collections.Generic.List<AiEventRecord>[TypeCount];

    /// <summary>
    /// Counts from the last Pump, kept per channel after the queues are cleared.
    /// </summary>
    private readonly int[] _drained = new int[TypeCount];
    private readonly bool[] _enabled = new bool[TypeCount];
    private readonly System.Collections.Generic.List<Game.Ai.AiEvent> _order = [];
    /// <summary>
    /// Records held across all channels; Post refuses once this reaches RecordPool and Pump
    /// subtracts whatever it clears.
    /// </summary>
    private int _pending;

    /// <summary>
    /// Initialises a new instance of the <see cref="AiEventQueues"/> class.
    /// </summary>
    public AiEventQueues()
    {
        for (int index = 0; index < TypeCount; index++)
        {
            _queues[index] = [];
        }
    }

    /// <summary>Gets or sets the <c>AIDeclareEvents</c> init guard.</summary>
    public bool IsInitialised { get; set; }

    /// <summary>Gets or sets the character-record-destroy gate.</summary>
    public bool IsDead { get; set; }

    /// <summary>Gets the first-declaration order the priority walk follows.</summary>
    public System.Collections.Generic.IReadOnlyList<Game.Ai.AiEvent> PriorityOrder => _order;

    /// <summary>Gets the number of pending records of a type.</summary>
    public int PendingCount(Game.Ai.AiEvent type) => _queues[Index(type)].Count;

    /// <summary>Gets whether any record is pending.</summary>
    public bool HasAnyPending
    {
        get
        {
            foreach (System.Collections.Generic.List<AiEventRecord> queue in _queues)
            {
                if (queue.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Gets the pending records of a type.</summary>
    public System.Collections.Generic.IReadOnlyList<AiEventRecord> RecordsOf(Game.Ai.AiEvent type) =>
        _queues[Index(type)];

    /// <summary>Gets the head record of a non-empty queue.</summary>
    public AiEventRecord? HeadOf(Game.Ai.AiEvent type)
    {
        System.Collections.Generic.List<AiEventRecord> queue = _queues[Index(type)];
        return queue.Count > 0 ? queue[0] : null;
    }

    /// <summary>Gets how many records of a type survived the last pump.</summary>
    public int DrainedCount(Game.Ai.AiEvent type) => _drained[Index(type)];

    /// <summary>Sets whether a channel posts.</summary>
    public void SetEnabled(Game.Ai.AiEvent type, bool enabled) => _enabled[Index(type)] = enabled;

    /// <summary>Gets whether a channel posts.</summary>
    public bool IsEnabled(Game.Ai.AiEvent type) => _enabled[Index(type)];

    /// <summary>Adds a channel to the pump order.</summary>
    public void Declare(Game.Ai.AiEvent type)
    {
        int index = Index(type);

        // Redeclaring keeps the first position in the walk order and does not re-enable a channel
        // that was disabled since.
        if (_order.Contains(type))
        {
            return;
        }

        _enabled[index] = true;
        _order.Add(type);
    }

    /// <summary>
    /// <c>AIDeclareEvents</c>: fires the creation broadcast, then frees the batch.
    /// </summary>
    public bool DispatchCreate(System.Func<Game.Ai.AiEvent, int, bool> dispatch)
    {
        System.ArgumentNullException.ThrowIfNull(dispatch);

        System.Collections.Generic.List<AiEventRecord> create =
            _queues[Index(Game.Ai.AiEvent.Create)];

        // The create record is in the queue during dispatch, so the handler can see it through
        // RecordsOf or HeadOf.
        create.Add(AiEventRecord.Simple(Game.Ai.AiEvent.Create));
        bool interrupted = dispatch(Game.Ai.AiEvent.Create, -1);
        // Cleared straight away; only records that went through Post are taken off the pending
        // count, since the broadcast record itself never went through Post.
        _pending -= create.Count - 1;
        create.Clear();
        // Set after the broadcast, so posts made during dispatch still face the pre-initialisation
        // gate.
        IsInitialised = true;
        return interrupted;
    }

    /// <summary>
    /// Gate chain (sound2.cpp:1520 → 1603 → 1635): declare flag, propagation
    /// veto, pool room — else the record becomes pending.
    /// </summary>
    public bool Post(
        AiEventRecord record,
        int owner,
        System.Func<AiEventFilter, bool>? worldTests = null)
    {
        if (IsDead)
        {
            return false;
        }

        // Owner 0 means no owner; otherwise events about or caused by the owner itself are
        // dropped.
        if (owner != 0 && (owner == record.Subject || owner == record.Source))
        {
            return false;
        }

        // Before initialisation only Create may pass, and the enabled flags are not consulted.
        if (!IsInitialised)
        {
            if (record.Type != Game.Ai.AiEvent.Create)
            {
                return false;
            }
        }
        else if (!_enabled[Index(record.Type)])
        {
            return false;
        }

        // A filtered record with no world test supplied is accepted.
        if (record.Filter != AiEventFilter.None
            && worldTests is not null
            && !worldTests(record.Filter))
        {
            return false;
        }

        // The pool limit is shared by all channels, so a busy channel can starve the others until
        // the next pump.
        if (_pending >= RecordPool)
        {
            return false;
        }

        _pending++;
        // Indexed directly rather than through Index, so an out-of-range type throws from the
        // array instead of the range check.
        _queues[(int)record.Type].Add(record);
        Queued?.Invoke(record);
        return true;
    }

    /// <summary>
    /// Observer of every queued record (debug validation hook).
    /// </summary>
    public System.Action<AiEventRecord>? Queued { get; set; }

    /// <summary>
    /// Priority walk (sound2.cpp:1815): declaration order, capped at
    /// <paramref name="priorityCap" />; stops at the first responder; every
    /// walked queue is counted and freed — skipped or not.
    /// </summary>
    public Game.Ai.AiEvent? Pump(int priorityCap, System.Func<Game.Ai.AiEvent, int, bool> dispatch)
    {
        System.ArgumentNullException.ThrowIfNull(dispatch);

        Game.Ai.AiEvent? responded = null;
        for (int index = 0; index < _order.Count; index++)
        {
            Game.Ai.AiEvent type = _order[index];
            int queueIndex = (int)type;

            // After the first responder, and for positions at or past the cap, queues are still
            // walked but not dispatched.
            if (responded is null && index < priorityCap && _queues[queueIndex].Count != 0)
            {
                if (dispatch(type, index))
                {
                    responded = type;
                }
            }

            // Every walked channel is counted and emptied whether dispatched, skipped or empty, so
            // nothing carries over to the next pump.
            _drained[queueIndex] = _queues[queueIndex].Count;
            _pending -= _queues[queueIndex].Count;
            _queues[queueIndex].Clear();
        }

        return responded;
    }

    private static int Index(Game.Ai.AiEvent type)
    {
        int index = (int)type;
        System.ArgumentOutOfRangeException.ThrowIfNegative(index);
        System.ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, TypeCount);
        return index;
    }
}
