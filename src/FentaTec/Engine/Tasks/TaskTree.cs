namespace FentaTec.Engine.Tasks;

using FentaTec.Core.Diagnostics;
using FentaTec.Scripting.Expressions;

public sealed class TaskTree : ILevelTaskTable {
    /// <summary>The size of the script id table; valid ids are below it.</summary>
    public const int IdCapacity = 4096;
    /// <summary>
    /// Category under which ClearIds logs.
    /// </summary>
    const string LogCategory = "Tasks";
    readonly IFentaTecLogger _logger;
    /// <summary>
    /// Only incremented, and through Interlocked, so other threads can compare the epochs they read
    /// to detect placement changes.
    /// </summary>
    int _placementEpoch;

    public int PlacementEpoch => Volatile.Read(ref _placementEpoch);

    public void PlacementsChanged() {
        Interlocked.Increment(ref _placementEpoch);
    }

    public const string RootTypeName = "QTask";

    public TaskTreeWalker Walker { get; } = new();
    /// <summary>
    /// Starts at 1 to count the root, which is never created through New.
    /// </summary>
    public int Count { get; private set; } = 1;

    readonly GameTask[] _idTable = new GameTask[IdCapacity];
    /// <summary>
    /// Reverse map from task to id, so that releasing or finding a task's id needs no scan of the
    /// table.
    /// </summary>
    readonly Dictionary<GameTask, int> _idsByTask = new();

    public TaskTree(
        TaskTypeRegistry types,
        GameTask? root = null,
        IFentaTecLogger? logger = null) {
        ArgumentNullException.ThrowIfNull(types);
        Types = types;
        _logger = logger ?? NullLogger.Instance;
        if (root is null) {
            // Reuses a registered root type rather than registering the name a second time.
            var rootType = types.TryGet(RootTypeName, out var existing)
                ? existing
                : types.Register<RootTask>(RootTypeName);
            root = rootType.CreateInstance();
        }
        Root = root;
        Root.SetTree(this);
    }

    public TaskTypeRegistry Types { get; }
    public GameTask Root { get; }

    /// <summary>
    /// Creates a task of the given type under parent, then assigns it the
    /// declared parameter values.
    /// </summary>
    public GameTask New(GameTask parent, TaskType type, IReadOnlyDictionary<string, object> values) {
        ArgumentNullException.ThrowIfNull(values);
        // The task is already created, counted and sent Create when this throws, so it stays in
        // the tree.
        if (New(parent, type) is not DeclaredTask task) {
            throw new ArgumentException($"A '{type.Name}' task keeps no declared parameters.", nameof(type));
        }
        task.Assign(values);
        return task;
    }

    /// <summary>
    /// Creates a task and appends it to parent, then sends Create to the new
    /// task alone.
    /// </summary>
    public GameTask New(GameTask parent, TaskType type) {
        ArgumentNullException.ThrowIfNull(type);
        var task = type.CreateInstance();
        task.SetTree(this);
        // With a null parent the task is counted but not linked anywhere.
        parent?.AppendChild(task);
        Count++;
        // Create is sent after linking and after SetTree, so the handler can see its parent and
        // its tree.
        task.Receive(TaskMessage.Create);
        return task;
    }

    /// <summary>
    /// Splices a new task in as the first child of its parent rather than the last.
    /// </summary>
    public GameTask NewSibling(GameTask parent, TaskType type) {
        ArgumentNullException.ThrowIfNull(type);
        var task = type.CreateInstance();
        task.SetTree(this);
        parent?.PrependChild(task);
        Count++;
        task.Receive(TaskMessage.Create);
        return task;
    }

    /// <summary>
    /// Removes task and its whole subtree: marks it deleted, sends PreDestroy,
    /// deletes its children last first, then sends Destroy, releases its
    /// script id and unlinks it from its parent.
    /// </summary>
    public void Delete(GameTask task) {
        ArgumentNullException.ThrowIfNull(task);
        // Guards against a second delete from a message handler further down the cascade, which
        // would lower Count twice.
        if (task.IsDeleted) {
            return;
        }

        // The task is flagged first so that IsLive reports it dead while PreDestroy and the child
        // deletions run.
        task.IsDeleted = true;
        Count--;
        // Walker cursors must move off this task while its NextSibling is still linked.
        Walker.NotifyDeleted(task);
        task.Receive(TaskMessage.PreDestroy);

        // The previous sibling is read before Delete, which unlinks the child.
        for (var child = task.LastChild; child is not null; ) {
            var previous = child.PreviousSibling;
            Delete(child);
            child = previous;
        }

        task.Receive(TaskMessage.Destroy);
        // The id is released only after Destroy, so its handler can still be found by FromId.
        ReleaseId(task);
        task.Unlink();
    }

    /// <summary>Deletes every child and its subtree, leaving task itself alive.</summary>
    public void DeleteChildren(GameTask task) {
        ArgumentNullException.ThrowIfNull(task);

        for (var child = task.LastChild; child is not null; ) {
            var previous = child.PreviousSibling;
            Delete(child);
            child = previous;
        }
    }

    /// <summary>Sends a message to task and every descendant, depth-first.</summary>
    public void Send(GameTask task, TaskMessage message) => Walker.Send(task, message);

    /// <summary>Sends Update to each of the root's direct children.</summary>
    public void Update() => Walker.SendToChildren(Root, TaskMessage.Update);

    /// <summary>Sends Render to each of the root's direct children.</summary>
    public void Render() => Walker.SendToChildren(Root, TaskMessage.Render);

    /// <summary>Sends PostLoad to the whole tree, root included, depth-first.</summary>
    public void PostLoad() => Walker.Send(Root, TaskMessage.PostLoad);

    /// <summary>
    /// Whether dynamic tasks are frozen.
    /// </summary>
    public bool AreDynamicTasksFrozen { get; set; }

    /// <summary>
    /// The task bound to a script id, or null when the id is out of range or unbound.
    /// </summary>
    public GameTask FromId(int id) {
        // Ids outside 0 to 4095 give null instead of throwing, unlike TryBindId.
        return id is < 0 or >= IdCapacity ? null : _idTable[id];
    }

    object ILevelTaskTable.FindTask(int id) => FromId(id);

    bool ILevelTaskTable.IsLive(object task) => task is GameTask g && !g.IsDeleted;

    /// <summary>
    /// Binds a script id to task, releasing any id it held before. Returns
    /// false without changing anything when the id is already taken.
    /// </summary>
    public bool TryBindId(int id, GameTask task) {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, IdCapacity);
        // Also returns false when the task already holds this very id.
        if (_idTable[id] is not null) {
            return false;
        }
        // A task holds at most one id, so rebinding frees its old slot.
        ReleaseId(task);
        _idTable[id] = task;
        _idsByTask[task] = id;
        task.Id = id;
        return true;
    }

    /// <summary>The script id bound to task, or -1 when it has none.</summary>
    public int GetId(GameTask task) {
        ArgumentNullException.ThrowIfNull(task);
        return _idsByTask.TryGetValue(task, out var id) ? id : -1;
    }

    public void ClearIds() {
        Array.Clear(_idTable);
        // Only the tasks that have ids are reset; the table is cleared on its own.
        foreach (var task in _idsByTask.Keys) {
            task.Id = -1;
        }
        _idsByTask.Clear();
        _logger.Debug(LogCategory, "Released all script ids.");
    }

    void ReleaseId(GameTask task) {
        if (_idsByTask.Remove(task, out var id)) {
            _idTable[id] = null;
            task.Id = -1;
        }
    }
}
