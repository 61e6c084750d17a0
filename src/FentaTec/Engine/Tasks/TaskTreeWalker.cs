namespace FentaTec.Engine.Tasks;

/// <summary>
/// Traverses the task tree keeping each level's next sibling in an explicit
/// cursor list rather than reading it from the task after its visit, so a
/// visitor may delete the task it is handed (or a sibling still to come)
/// without the walk following a dead task's links.
/// </summary>
public sealed class TaskTreeWalker {
    /// <summary>A nominal depth limit; the walk itself does not enforce it.</summary>
    public const int OriginalMaxDepth = 64;

    /// <summary>
    /// How many cursor slots the walk in progress occupies; 0 outside a walk.
    /// The cursor list grows on its own as the walk goes deeper.
    /// </summary>
    public int Depth { get; private set; }

    /// <summary>True exactly while a walk is in progress.</summary>
    public bool IsWalking => Depth > 0;

    /// <summary>
    /// Slot i holds the next sibling to visit at walk level i, or null when that level is finished.
    /// </summary>
    readonly List<GameTask> _cursors = [];

    /// <summary>Sends a message to task and every descendant, depth-first -- the
    /// common "broadcast this lifecycle/frame event" case.</summary>
    public void Send(GameTask task, TaskMessage message) {
        var visitor = new MessageVisitor(message);
        Visit(task, ref visitor);
    }

    /// <summary>Sends a message to each of parent's direct children, but not
    /// to parent itself nor deeper descendants.</summary>
    public void SendToChildren(GameTask parent, TaskMessage message) {
        var visitor = new MessageVisitor(message);
        VisitChildren(parent, ref visitor);
    }

    /// <summary>
    /// Visits task and all of its descendants once each, in depth-first order.
    /// <paramref name="visitor"/> is passed by reference so a mutable struct
    /// can accumulate state across a walk.
    /// </summary>
    public void Visit<TVisitor>(GameTask task, ref TVisitor visitor)
            where TVisitor : ITaskVisitor, allows ref struct {
        ArgumentNullException.ThrowIfNull(task);
        // Walks can nest, as when a visitor calls Send, so this one starts at the current depth
        // instead of 0.
        var slot = Depth;
        SetCursor(slot, task);
        Depth = slot + 1;

        visitor.Visit(task);

        // The visitor may delete the node it was handed, which moves it out of
        // this slot. A changed slot means its subtree is not walked.
        var slotAfterVisit = Depth;
        // NotifyDeleted replaces the slot with the next sibling, so a mismatch means this task was
        // deleted during its visit.
        if (!ReferenceEquals(task, _cursors[slotAfterVisit - 1])) {
            Depth = slotAfterVisit - 1;
            return;
        }

        for (var child = task.FirstChild; child is not null; ) {
            // The next sibling is stored before descending, so deleting the child cannot lose the
            // way forward.
            SetCursor(slotAfterVisit, child.NextSibling);
            Depth = slotAfterVisit + 1;
            Visit(child, ref visitor);
            // Depth is read again because nested walks must have returned it to this level.
            slotAfterVisit = Depth - 1;
            Depth = slotAfterVisit;
            // The cursor is followed rather than child.NextSibling, so siblings deleted meanwhile
            // are skipped.
            child = _cursors[slotAfterVisit];
        }

        Depth = slotAfterVisit - 1;
    }

    /// <summary>
    /// Visits each of parent's direct children once, but not parent itself nor
    /// the children's descendants.
    /// </summary>
    public void VisitChildren<TVisitor>(GameTask parent, ref TVisitor visitor)
            where TVisitor : ITaskVisitor, allows ref struct {
        ArgumentNullException.ThrowIfNull(parent);
        var slot = Depth;

        for (var child = parent.FirstChild; child is not null; ) {
            SetCursor(slot, child.NextSibling);
            Depth = slot + 1;
            visitor.Visit(child);
            slot = Depth - 1;
            Depth = slot;
            child = _cursors[slot];
        }
    }

    /// <summary>Like <see cref="Visit{TVisitor}"/> but starting at each of
    /// <paramref name="parent"/>'s children, skipping parent itself.</summary>
    public void VisitDescendants<TVisitor>(GameTask parent, ref TVisitor visitor)
            where TVisitor : ITaskVisitor, allows ref struct {
        ArgumentNullException.ThrowIfNull(parent);
        var slot = Depth;

        for (var child = parent.FirstChild; child is not null; ) {
            SetCursor(slot, child.NextSibling);
            Depth = slot + 1;
            Visit(child, ref visitor);
            slot = Depth - 1;
            Depth = slot;
            child = _cursors[slot];
        }
    }

    /// <summary>Moves a suspended cursor pointing at a task being deleted on to
    /// that task's next sibling, before the task is unlinked.</summary>
    public void NotifyDeleted(GameTask task) {
        ArgumentNullException.ThrowIfNull(task);
        // Only the first matching slot is moved. The scan covers active slots only, so stale
        // entries above Depth are ignored.
        for (var i = 0; i < Depth; i++) {
            if (ReferenceEquals(_cursors[i], task)) {
                _cursors[i] = task.NextSibling;
                return;
            }
        }
    }

    void SetCursor(int slot, GameTask? task) {
        // Filled with nulls up to the slot, so walks deeper than OriginalMaxDepth still work.
        while (_cursors.Count <= slot) {
            _cursors.Add(null);
        }
        _cursors[slot] = task;
    }

    readonly struct MessageVisitor : ITaskVisitor {
        readonly TaskMessage _message;
        public MessageVisitor(TaskMessage message) => _message = message;
        public void Visit(GameTask task) => task.Receive(_message);
    }
}
