using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// Base of every node in the task tree. Children are held as an intrusive doubly linked list
/// (first/last child, next/previous sibling), so linking and unlinking never allocate and the
/// parent pointers always agree with the sibling chain.
/// </summary>
public abstract class GameTask
{
    /// <summary>
    /// The identifier a task carries until it is given one; a real task's identifier is non-negative.
    /// </summary>
    public const int NoId = -1;

    /// <summary>
    /// The catalog entry a task was placed from — the source of its <see cref="Name"/>.
    /// <see langword="null"/> until the task is given a type.
    /// </summary>
    private TaskType? _type;

    /// <summary>
    /// The catalog entry this task was placed from. Throws when the task was not given one.
    /// </summary>
    public TaskType Type => _type
        ?? throw new InvalidOperationException($"The task of CLR type '{GetType().Name}' was not created through a {nameof(TaskTree)} and has no task type.");

    /// <summary>Whether this task was placed from a catalog entry — i.e. whether <see cref="Type"/> is defined.</summary>
    public bool HasType => _type is not null;

    /// <summary>The tree this task is placed in.</summary>
    private TaskTree? _tree;

    /// <summary>
    /// The tree this task is placed in. Throws when the task is in no tree.
    /// </summary>
    public TaskTree Tree => _tree
        ?? throw new InvalidOperationException($"The task of CLR type '{GetType().Name}' was not created through a {nameof(TaskTree)}.");

    /// <summary>Whether this task has been placed in a tree — i.e. whether <see cref="Tree"/> is defined.</summary>
    public bool HasTree => _tree is not null;

    /// <summary>
    /// Records that a placement changed: a subtree was re-pointed, or a batch of tasks was linked
    /// straight in without going through <see cref="AppendChild"/> or <see cref="PrependChild"/>.
    /// A no-op while this task is in no tree.
    /// </summary>
    public void PlacementsChanged()
    {
        _tree?.PlacementsChanged();
    }

    /// <summary>
    /// The tree's placement epoch — the stamp a cached, placement-derived scan is keyed on. Zero while
    /// this task is in no tree.
    /// </summary>
    public int PlacementEpoch => _tree?.PlacementEpoch ?? 0;
    /// <summary>
    /// Stays NoId until the tree assigns one; Name embeds it, so symbols bound before an id is set
    /// carry the suffix "_-1".
    /// </summary>
    public int Id { get; internal set; } = NoId;
    public string Label { get; internal set; } = string.Empty;
    public GameTask? Parent { get; private set; }
    public GameTask? FirstChild { get; private set; }
    public GameTask? LastChild { get; private set; }
    public GameTask? NextSibling { get; private set; }
    public GameTask? PreviousSibling { get; private set; }
    public bool IsDeleted { get; internal set; }
    public bool IsExported { get; internal set; }
    /// <summary>
    /// The name is "&lt;type name&gt;_&lt;id&gt;", e.g. a type named "Door" with Id 12 gives
    /// "Door_12". ScriptVarRegistry keys member symbols on it, so changing Id or type after export
    /// orphans the bound symbols.
    /// </summary>
    public virtual string Name => _type is not null
        ? string.Create(CultureInfo.InvariantCulture, $"{_type.Name}_{Id}")
        : string.Create(CultureInfo.InvariantCulture, $"{GetType().Name}_{Id}");

    /// <summary>The tasks parented directly under this one, in order.</summary>
    public IEnumerable<GameTask> Children
    {
        get
        {
            GameTask? child = FirstChild;
            while (child is not null)
            {
                yield return child;
                child = child.NextSibling;
            }
        }
    }

    /// <summary>Every task beneath this one at any depth, in pre-order.</summary>
    /// <remarks>
    /// Iterates rather than recursing, so a deeply nested tree cannot exhaust the stack.
    /// </remarks>
    public IEnumerable<GameTask> Descendants()
    {
        GameTask? next = FirstChild;
        while (next is not null)
        {
            GameTask current = next;
            yield return current;

            // Pre-order without a stack: descend if there is a child, otherwise move on to the next
            // sibling, or climb until there is one — which is exactly the next task that can be reached.
            next = current.FirstChild ?? NextAfter(current);
        }
    }

    /// <summary>This task followed by <see cref="Descendants"/>.</summary>
    public IEnumerable<GameTask> DescendantsAndSelf()
    {
        yield return this;
        foreach (GameTask descendant in Descendants())
        {
            yield return descendant;
        }
    }

    /// <summary>
    /// Whether this task is <paramref name="ancestor"/> or is nested beneath it.
    /// </summary>
    public bool IsSelfOrDescendantOf(GameTask ancestor)
    {
        for (GameTask? task = this; task is not null; task = task.Parent)
        {
            if (ReferenceEquals(task, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>This task's parent, then that task's, and so on to the root.</summary>
    public IEnumerable<GameTask> Ancestors()
    {
        GameTask? parent = Parent;
        while (parent is not null)
        {
            yield return parent;
            parent = parent.Parent;
        }
    }

    /// <summary>
    /// The task the pre-order walk reaches after <paramref name="task"/>: the next sibling of
    /// <paramref name="task"/> or of the nearest ancestor that has one, within this task's subtree.
    /// </summary>
    private GameTask? NextAfter(GameTask task)
    {
        // Stops on reaching this task, so the walk never leaves the subtree into this task's own
        // siblings.
        for (GameTask? ancestor = task; ancestor is not null && !ReferenceEquals(ancestor, this); ancestor = ancestor.Parent)
        {
            GameTask? sibling = ancestor.NextSibling;
            if (sibling is not null)
            {
                return sibling;
            }
        }

        return null;
    }

    /// <summary>How many tasks are linked directly beneath this one, in O(children).</summary>
    public int ChildCount
    {
        get
        {
            int count = 0;
            for (GameTask? child = FirstChild; child is not null; child = child.NextSibling)
            {
                count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Dispatches one lifecycle message to its hook. Messages with no dedicated hook fall through
    /// to OnMessage rather than being dropped.
    /// </summary>
    public void Receive(TaskMessage message)
    {
        switch (message)
        {
            case TaskMessage.Create:
                OnCreate();
                return;

            case TaskMessage.Update:
                OnUpdate();
                return;

            case TaskMessage.Destroy:
                OnDestroy();
                return;

            case TaskMessage.PreDestroy:
                OnPreDestroy();
                return;

            case TaskMessage.Render:
                OnRender();
                return;

            case TaskMessage.Parsed:
                OnParsed();
                return;

            case TaskMessage.PostLoad:
                OnPostLoad();
                return;

            default:
                OnMessage(message);
                return;
        }
    }

    protected virtual void OnCreate()
    {
    }

    protected virtual void OnUpdate()
    {
    }

    protected virtual void OnRender()
    {
    }

    protected virtual void OnPreDestroy()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    protected virtual void OnParsed()
    {
    }

    protected virtual void OnPostLoad()
    {
    }

    protected virtual void OnMessage(TaskMessage message)
    {
    }

    /// <summary>
    /// Needs a tree; Tree throws for a task that was never placed in one.
    /// </summary>
    protected void ForwardToChildren(TaskMessage message)
    {
        Tree.Walker.SendToChildren(this, message);
    }

    protected virtual void OnExportVars(ScriptVarRegistry variables)
    {
    }

    protected virtual void OnUnexportVars(ScriptVarRegistry variables)
    {
    }

    protected virtual void BindScriptParameters(ScriptArgumentReader reader)
    {
    }

    /// <summary>Reads a script-visible member by name.</summary>
    public virtual bool TryGetScriptValue(string name, out object value)
    {
        // The null! only satisfies the out parameter; callers must trust the false return, not the
        // value.
        value = null!;
        return false;
    }

    /// <inheritdoc cref="TryGetScriptValue(string,out object)"/>
    public bool TryGetScriptValue<T>(string name, [MaybeNullWhen(false)] out T value)
    {
        // A value of the wrong type reports false exactly like a missing name.
        if (TryGetScriptValue(name, out object? raw) && raw is T typed)
        {
            value = typed;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Writes a script-visible member by name.</summary>
    public virtual bool TrySetScriptValue(string name, object value)
    {
        return false;
    }

    /// <summary>
    /// The script parameters this task's created-task argument list declares. Overridden by concrete
    /// task classes that interpret a script-built argument list.
    /// </summary>
    protected virtual IReadOnlyList<TaskParameter> ScriptParameters => [];

    protected virtual void BindLevelServices(FentaTec.Engine.Titles.IServiceCatalog services)
    {
    }

    public override string ToString()
    {
        return _type is not null ? Name : GetType().Name;
    }

    internal IReadOnlyList<TaskParameter> GetDeclaredScriptParameters()
    {
        return ScriptParameters;
    }

    internal void InvokeBindScriptParameters(ScriptArgumentReader reader)
    {
        BindScriptParameters(reader);
    }

    internal void InvokeBindLevelServices(FentaTec.Engine.Titles.IServiceCatalog services)
    {
        BindLevelServices(services);
    }

    internal void InvokeExportVars(ScriptVarRegistry variables)
    {
        OnExportVars(variables);
    }

    internal void InvokeUnexportVars(ScriptVarRegistry variables)
    {
        OnUnexportVars(variables);
    }

    internal void SetType(TaskType type)
    {
        _type = type;
    }

    internal void SetTree(TaskTree tree)
    {
        _tree = tree;
    }

    /// <summary>Links <paramref name="child"/> as the last task beneath this one.</summary>
    internal void AppendChild(GameTask child)
    {
        // The child is not unlinked from any previous parent here; callers must Unlink it first or
        // the old parent's sibling chain keeps pointing at it.
        child.Parent = this;
        // Bumps the placement epoch before relinking so cached placement scans are invalidated
        // even for a single append.
        _tree?.PlacementsChanged();
        child.PreviousSibling = LastChild;
        child.NextSibling = null;
        if (LastChild is null)
        {
            FirstChild = child;
        }
        else
        {
            LastChild.NextSibling = child;
        }

        LastChild = child;
    }

    /// <summary>Links <paramref name="child"/> as the first task beneath this one.</summary>
    internal void PrependChild(GameTask child)
    {
        child.Parent = this;
        _tree?.PlacementsChanged();
        child.NextSibling = FirstChild;
        child.PreviousSibling = null;
        if (FirstChild is null)
        {
            LastChild = child;
        }
        else
        {
            FirstChild.PreviousSibling = child;
        }

        FirstChild = child;
    }

    /// <summary>Detaches this task from its parent and siblings. A no-op for a task with no parent.</summary>
    internal void Unlink()
    {
        // Also covers a root, which has no siblings to patch.
        if (Parent is null)
        {
            return;
        }

        if (PreviousSibling is null)
        {
            // A first child passes its next sibling up as the parent's new FirstChild; the
            // LastChild case below is symmetric.
            Parent.FirstChild = NextSibling;
        }
        else
        {
            PreviousSibling.NextSibling = NextSibling;
        }

        if (NextSibling is null)
        {
            Parent.LastChild = PreviousSibling;
        }
        else
        {
            NextSibling.PreviousSibling = PreviousSibling;
        }

        NextSibling = null;
        PreviousSibling = null;
        Parent = null;
        // Uses this task's tree, which remains set after unlinking; only the parent link is
        // cleared.
        _tree?.PlacementsChanged();
    }
}
