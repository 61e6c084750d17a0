namespace FentaTec.Engine.Tasks;

/// <summary>
/// Extension methods that deliver an event struct to tasks by reference, so a handler's writes to
/// the context are seen by the caller and by every later recipient.
/// </summary>
public static class TaskEvents
{
    /// <summary>
    /// Delivers a context to this task when it implements
    /// <see cref="ITaskEventTarget{TContext}"/>; a no-op otherwise. Returns
    /// whether one was implemented.
    /// </summary>
    public static bool Trigger<TEvent>(this GameTask task, ref TEvent context) where TEvent : struct, ITaskEvent
    {
        ArgumentNullException.ThrowIfNull(task);

        if (task is not ITaskEventTarget<TEvent> recipient)
            return false;

        recipient.Handle(ref context);
        return true;
    }

    /// <summary>
    /// Delivers the context to this task and then to its descendants, through the tree's walker;
    /// tasks that do not implement the target interface are passed over.
    /// </summary>
    public static void TriggerRecursively<TEvent>(this GameTask task, ref TEvent context)
        where TEvent : struct, ITaskEvent
    {
        ArgumentNullException.ThrowIfNull(task);

        // The visitor holds a ref to the caller's context rather than a copy, which is why it must
        // be a ref struct and cannot outlive this call.
        EventVisitor<TEvent> visitor = new(ref context);
        task.Tree.Walker.Visit(task, ref visitor);
    }

    /// <summary>
    /// Like <see cref="TriggerRecursively"/>, but skips <paramref name="task"/>
    /// itself: only its descendants receive the context.
    /// </summary>
    public static void TriggerDescendants<TEvent>(this GameTask task, ref TEvent context)
        where TEvent : struct, ITaskEvent
    {
        ArgumentNullException.ThrowIfNull(task);

        EventVisitor<TEvent> visitor = new(ref context);
        task.Tree.Walker.VisitDescendants(task, ref visitor);
    }

    /// <summary>
    /// Delivers <paramref name="context"/> to every task of a type, recursively
    /// from <paramref name="task"/>.
    /// </summary>
    public static void TriggerRecursively<TEvent>(
        this GameTask task,
        TaskType type,
        ref TEvent context
    ) where TEvent : struct, ITaskEvent
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(type);

        // Only tasks of this type receive the context, but the walk still starts at the task
        // itself, so it receives the context when it is of that type.
        TypedEventVisitor<TEvent> visitor = new(type, ref context);
        task.Tree.Walker.Visit(task, ref visitor);
    }

    private ref partial struct EventVisitor<TEvent> : ITaskVisitor
        where TEvent : struct, ITaskEvent
    {
        /// <summary>
        /// A ref field: every task visited writes into the same caller-owned context.
        /// </summary>
        private readonly ref TEvent _context;

        public EventVisitor(ref TEvent context) => _context = ref context;

        public void Visit(GameTask task) => task.Trigger(ref _context);
    }

    private ref partial struct TypedEventVisitor<TEvent> : ITaskVisitor
        where TEvent : struct, ITaskEvent
    {
        private readonly TaskType _type;
        private readonly ref TEvent _context;

        public TypedEventVisitor(TaskType type, ref TEvent context)
        {
            _type = type;
            _context = ref context;
        }

        public void Visit(GameTask task)
        {
            // Tasks not placed from a catalog entry have no type, so they are of none.
            if (task.HasType && task.Type.IsSubtypeOf(_type))
                task.Trigger(ref _context);
        }
    }
}
