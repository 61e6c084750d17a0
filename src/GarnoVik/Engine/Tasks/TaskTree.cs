using GarnoVik.Core.Diagnostics;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Engine.Tasks;

/// <summary>
/// Owns the level's task tree: the id table scripts refer to instances by, the depth-first message walk,
/// and the <see cref="GameTask.IsDeleted"/> guard against deletion during the walk.
/// Parent/child wiring lives in <see cref="GameTask"/>.
/// </summary>
public sealed class TaskTree : ILevelTaskTable
{
    private const string LogCategory = "Tasks";
    /// <summary>The size of the script id space; unbound tasks have id -1.</summary>
    public const int IdCapacity = 4096;
    /// <summary>The root task's registered type name.</summary>
    public const string RootTypeName = "QTask";

    private readonly GarnoVik.Core.Diagnostics.IGarnoVikLogger _logger;
    /// <summary>
    /// The table is indexed directly by id and sized to the id space, so FromId needs only a range
    /// check.
    /// </summary>
    private readonly GameTask?[] _idTable = new GameTask?[IdCapacity];
    /// <summary>
    /// The reverse map lets a task's id be found and released without scanning the table.
    /// </summary>
    private readonly Dictionary<GameTask, int> _idsByTask = new();

    /// <summary>Creates a tree around a type registry and an optional root; the root defaults to a fresh "QTask" root instance.</summary>
    /// <param name="types">Type registry.</param>
    /// <param name="root">Explicit root; when null, a fresh "QTask" root instance is created.</param>
    /// <param name="logger">Optional logger.</param>
    public TaskTree(TaskTypeRegistry types, GameTask? root = null, GarnoVik.Core.Diagnostics.IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        Types = types;
        _logger = logger ?? NullLogger.Instance;
        if (root is null)
        {
            // An existing QTask registration is reused; otherwise it is registered as a RootTask.
            root = (types.TryGet(RootTypeName, out TaskType? rootType)
                ? rootType
                : types.Register<RootTask>(RootTypeName)).CreateInstance();
        }

        Root = root;
        // The root is not counted by New, which is why Count starts at 1.
        Root.SetTree(this);
    }

    /// <summary>The walker that dispatches messages through the tree.</summary>
    public TaskTreeWalker Walker { get; } = new();

    /// <summary>The live task count; it starts at 1 for the root alone.</summary>
    public int Count { get; private set; } = 1;

    /// <summary>The type registry.</summary>
    public TaskTypeRegistry Types { get; }

    /// <summary>The root task.</summary>
    public GameTask Root { get; }

    /// <summary>Creates a task of the given type and appends it as the last child of <paramref name="parent"/>.</summary>
    /// <param name="parent">Parent; null leaves the task unattached.</param>
    /// <param name="type">The instance's task type.</param>
    public GameTask New(GameTask? parent, TaskType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        GameTask task = type.CreateInstance();
        task.SetTree(this);
        parent?.AppendChild(task);
        Count++;
        task.Receive(TaskMessage.Create);
        return task;
    }

    /// <summary>Creates a task of the given type and inserts it as the first child of <paramref name="parent"/>.</summary>
    /// <param name="parent">Parent; null leaves the task unattached.</param>
    /// <param name="type">Type.</param>
    public GameTask NewSibling(GameTask? parent, TaskType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        GameTask task = type.CreateInstance();
        task.SetTree(this);
        parent?.PrependChild(task);
        Count++;
        task.Receive(TaskMessage.Create);
        return task;
    }

    /// <summary>
    /// Destroys a task: mark deleted, move the walker's cursors past it, notify PreDestroy, destroy children
    /// last-first, then send Destroy, release the id and unlink the task from its parent.
    /// </summary>
    public void Delete(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A second Delete is a no-op, so a child deleted during its parent's messages is not
        // counted or notified twice.
        if (task.IsDeleted)
        {
            return;
        }

        // The task is marked and the cursors moved first, so a walk running now skips the task
        // even while PreDestroy and Destroy run.
        task.IsDeleted = true;
        Count--;
        Walker.NotifyDeleted(task);
        task.Receive(TaskMessage.PreDestroy);
        // The previous sibling is saved before Delete, because Delete unlinks the child and clears
        // its sibling links.
        for (GameTask? child = task.LastChild, previous; child is not null; child = previous)
        {
            previous = child.PreviousSibling;
            Delete(child);
        }

        // Destroy arrives once all children are gone, and the id is released only after that, so
        // Destroy handlers can still resolve the task by id.
        task.Receive(TaskMessage.Destroy);
        ReleaseId(task);
        task.Unlink();
    }

    /// <summary>
    /// Destroys the children only, leaving the task itself alive.
    /// </summary>
    public void DeleteChildren(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The same last-first walk as in Delete, but the task keeps its own id, link and count.
        for (GameTask? child = task.LastChild, previous; child is not null; child = previous)
        {
            previous = child.PreviousSibling;
            Delete(child);
        }
    }

    /// <summary>Sends a message to a task and walks it down its subtree.</summary>
    /// <param name="task">Target task.</param>
    /// <param name="message">Message to send.</param>
    public void Send(GameTask task, TaskMessage message) => Walker.Send(task, message);

    /// <summary>
    /// One gameplay update of the whole tree: sends <see cref="TaskMessage.Update"/> to the root's children;
    /// the root itself does not receive the message.
    /// </summary>
    public void Update() => Walker.SendToChildren(Root, TaskMessage.Update);

    /// <summary>
    /// One frame of the tree: sends <see cref="TaskMessage.Render"/> to the root's children; the root itself does
    /// not receive the message.
    /// </summary>
    public void Render() => Walker.SendToChildren(Root, TaskMessage.Render);

    /// <summary>
    /// One level-load pass: sends <see cref="TaskMessage.PostLoad"/> through the whole tree, root included.
    /// </summary>
    public void PostLoad() => Walker.Send(Root, TaskMessage.PostLoad);

    /// <summary>Whether the creation of dynamic tasks is frozen.</summary>
    public bool AreDynamicTasksFrozen { get; set; }

    /// <summary>
    /// Binds script id <paramref name="id"/> to the task unless another task already holds it; the task's previous id,
    /// if any, is released.
    /// </summary>
    /// <param name="id">The script id.</param>
    /// <param name="task">The task to bind.</param>
    /// <returns>True when the id was bound to the task.</returns>
    public bool TryBindId(int id, GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, IdCapacity);
        // An id held by another task, or already held by this same task, is refused and nothing
        // changes.
        if (_idTable[id] is not null)
        {
            return false;
        }

        // The old id is released only after the new one is known to be free, so a refused bind
        // keeps the old binding.
        ReleaseId(task);
        _idTable[id] = task;
        _idsByTask[task] = id;
        task.Id = id;
        return true;
    }

    /// <summary>Looks an instance up by id; null for unbound or out-of-range ids.</summary>
    /// <param name="id">The id to resolve.</param>
    public GameTask? FromId(int id) => (uint)id < IdCapacity ? _idTable[id] : null;

    object? ILevelTaskTable.FindTask(int id) => FromId(id);

    bool ILevelTaskTable.IsLive(object task) => task is GameTask { IsDeleted: false };

    /// <summary>Id currently bound to a task, or -1.</summary>
    /// <param name="task">Task.</param>
    public int GetId(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return _idsByTask.TryGetValue(task, out int id) ? id : -1;
    }

    /// <summary>Drops every id at level teardown.</summary>
    public void ClearIds()
    {
        Array.Clear(_idTable);
        // Each task's Id is reset so that none keeps pointing at a slot already cleared.
        foreach (GameTask task in _idsByTask.Keys)
        {
            task.Id = -1;
        }

        _idsByTask.Clear();
        _logger.Debug(LogCategory, "Released all script ids.");
    }

    private void ReleaseId(GameTask task)
    {
        if (_idsByTask.Remove(task, out int id))
        {
            _idTable[id] = null;
            task.Id = -1;
        }
    }
}

/// <summary>
/// The depth-first message walk over the task tree, kept in an explicit cursor stack so a task deleted during the
/// walk can be skipped: each level's cursor holds the next task to visit, and deleting that task moves the cursor past it.
/// </summary>
public sealed class TaskTreeWalker
{
    /// <summary>The original walk depth cap.</summary>
    public const int OriginalMaxDepth = 64;

    private readonly List<GameTask?> _cursors = [];

    /// <summary>Current traversal depth.</summary>
    public int Depth { get; private set; }

    /// <summary>True while any walk is active.</summary>
    public bool IsWalking => Depth > 0;

    /// <summary>Sends a message to one task and then walks it down the task's children.</summary>
    /// <param name="task">Target.</param>
    /// <param name="message">Message.</param>
    public void Send(GameTask task, TaskMessage message)
    {
        ArgumentNullException.ThrowIfNull(task);
        Dispatch(task, message);
    }

    /// <summary>
    /// Sends a message to each direct child of <paramref name="parent"/>, following the cursor so that a deleted next
    /// sibling is skipped.
    /// </summary>
    public void SendToChildren(GameTask parent, TaskMessage message)
    {
        ArgumentNullException.ThrowIfNull(parent);
        int depth = Depth;
        for (GameTask? child = parent.FirstChild; child is not null;)
        {
            // The cursor holds the next sibling before the child runs, so a deletion of that
            // sibling in the handler moves the cursor on.
            SetCursor(depth, child.NextSibling);
            Depth = depth + 1;
            child.Receive(message);
            depth = Depth - 1;
            Depth = depth;
            // The next child comes from the cursor rather than from child.NextSibling, since the
            // child may have been deleted and unlinked.
            child = _cursors[depth];
        }
    }

    /// <summary>
    /// Moves the first active cursor that points at <paramref name="task"/> to the task's next sibling.
    /// </summary>
    public void NotifyDeleted(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        for (int index = 0; index < Depth; index++)
        {
            if (ReferenceEquals(_cursors[index], task))
            {
                // Only the first matching cursor moves; moving it to the next sibling keeps the
                // walk going at the same level.
                _cursors[index] = task.NextSibling;
                return;
            }
        }
    }

    private void Dispatch(GameTask task, TaskMessage message)
    {
        int depth = Depth;
        // The task's own cursor lets a check after Receive tell whether the handler deleted it.
        SetCursor(depth, task);
        Depth = depth + 1;
        task.Receive(message);
        int top = Depth;
        // If the task was deleted while handling the message, its cursor has moved and its
        // children are not walked.
        if (ReferenceEquals(task, _cursors[top - 1]))
        {
            for (GameTask? child = task.FirstChild; child is not null;)
            {
                SetCursor(top, child.NextSibling);
                Depth = top + 1;
                Dispatch(child, message);
                // A nested Dispatch leaves Depth one above where it began, so top is taken back
                // from Depth.
                top = Depth - 1;
                Depth = top;
                child = _cursors[top];
            }
        }

        Depth = top - 1;
    }

    private void SetCursor(int depth, GameTask? task)
    {
        // The list grows as needed, so depth is not capped at OriginalMaxDepth.
        while (_cursors.Count <= depth)
        {
            _cursors.Add(null);
        }

        _cursors[depth] = task;
    }
}

/// <summary>A task type: its script type name, base type, parameter list and instance factory.</summary>
public sealed class TaskType
{
    private Func<GameTask> _factory;

    /// <summary>Constructs a task type.</summary>
    /// <param name="id">Numeric type id.</param>
    /// <param name="name">Script type name.</param>
    /// <param name="parent">Base type, or null for roots.</param>
    /// <param name="factory">Factory for new instances.</param>
    /// <param name="isDeclarationOnly">True for the script type declarations.</param>
    internal TaskType(int id, string name, TaskType? parent, Func<GameTask> factory, bool isDeclarationOnly)
    {
        Id = id;
        Name = name;
        Parent = parent;
        _factory = factory;
        IsDeclarationOnly = isDeclarationOnly;
        Parameters = [];
    }

    /// <summary>Numeric type id.</summary>
    public int Id { get; }

    /// <summary>Script type name.</summary>
    public string Name { get; }

    /// <summary>Base type; null for the root type.</summary>
    public TaskType? Parent { get; }

    /// <summary>True for the root type.</summary>
    public bool IsRoot => Parent is null;

    /// <summary>
    /// True for a name declared by the script's type declarations only.
    /// </summary>
    public bool IsDeclarationOnly { get; }

    /// <summary>
    /// Ordered parameter list of the type; empty for a task that takes no parameters.
    /// </summary>
    public IReadOnlyList<TaskParameter> Parameters { get; internal set; }

    /// <summary>True once the type's parameters have been declared.</summary>
    public bool IsDeclared { get; internal set; }

    /// <summary>
    /// True when any declared parameter is variable-length.
    /// </summary>
    public bool HasVariableArgumentCount
    {
        get
        {
            foreach (TaskParameter parameter in Parameters)
            {
                if (ScriptParamTypeInfo.IsVariableLength(parameter.Type))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Total script argument slots the parameter list marshals, summed over the parameters.</summary>
    public int ArgumentCount
    {
        get
        {
            int count = 0;
            foreach (TaskParameter parameter in Parameters)
            {
                count += parameter.ArgumentCount;
            }

            return count;
        }
    }

    /// <summary>True when this type is <paramref name="other"/> or derives from it.</summary>
    /// <param name="other">Candidate ancestor or self.</param>
    public bool IsSubtypeOf(TaskType other)
    {
        ArgumentNullException.ThrowIfNull(other);
        for (TaskType? current = this; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, other))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns the type name.</summary>
    public override string ToString() => Name;

    /// <summary>The type's parameter binder, or null for a type whose instances bind their own parameters.</summary>
    public ITaskParameterAdapter? ParameterAdapter { get; private set; }

    /// <summary>
    /// Redirects the type to a task implementation: <paramref name="factory"/> creates the instances and
    /// <paramref name="adapter"/>, when given, binds their parameters.
    /// </summary>
    internal void Reimplement(Func<GameTask> factory, ITaskParameterAdapter? adapter = null) { _factory = factory; ParameterAdapter = adapter; }

    internal GameTask CreateInstance()
    {
        GameTask task = _factory();
        // The type is set on every instance after the factory runs, so one factory can serve
        // several types after Reimplement.
        task.SetType(this);
        return task;
    }
}
