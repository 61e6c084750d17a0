using System.Globalization;
using GarnoVik.Engine.Titles;

namespace GarnoVik.Engine.Tasks;

/// <summary>
/// One task in the leveldata tree — the subclass built for every node, with the messages as
/// virtual member calls. The parent, child and sibling links live here.
/// </summary>
/// <remarks>
/// Held as a class: tasks are shared by reference between the tree arrays, pointer-chain replay,
/// and variable bindings.
/// </remarks>
public abstract class GameTask
{
    /// <summary>The type this instance was created through; its name and registry.</summary>
    private TaskType? _type;

    /// <summary>The owning tree; child links and start ordering live there.</summary>
    private TaskTree? _tree;

    /// <summary>
    /// The task's type. Every task that reaches a script arrives through a <see cref="TaskTree"/>,
    /// and this is what <c>QTask::GetTypeName</c> returns. A task that has none has no type
    /// identity at all.
    /// </summary>
    public TaskType Type => _type
        ?? throw new InvalidOperationException(
            $"The task of CLR type '{GetType().Name}' was not created through a {nameof(TaskTree)} and has no task type.");

    /// <summary>The owning tree.</summary>
    public TaskTree Tree => _tree
        ?? throw new InvalidOperationException(
            $"The task of CLR type '{GetType().Name}' was not created through a {nameof(TaskTree)}.");

    /// <summary>True when this task was created by a <see cref="TaskTree"/>.</summary>
    public bool HasTree => _tree is not null;

    /// <summary>
    /// The identifier the tree hands out when the task is registered; <see cref="NoId"/> before that.
    /// </summary>
    public int Id { get; internal set; } = NoId;

    public const int NoId = -1;

    /// <summary>The tree's own label under this node's parent; empty by default.</summary>
    public string Label { get; internal set; } = string.Empty;

    /// <summary>Set while the task is being deleted.</summary>
    public bool IsDeleted { get; internal set; }

    /// <summary>The export channel's private-task relocation marker.</summary>
    public bool IsExported { get; internal set; }

    public GameTask? Parent { get; private set; }

    public GameTask? FirstChild { get; private set; }

    public GameTask? LastChild { get; private set; }

    public GameTask? NextSibling { get; private set; }

    public GameTask? PreviousSibling { get; private set; }

    /// <summary>
    /// The node's name as the editor's HUD and its hierarchy text shows it, `"%s_%d"` of
    /// the registry type name and the registry id; the CLR type name stands in when there is no type.
    /// </summary>
    public virtual string Name => _type is null
        ? string.Create(CultureInfo.InvariantCulture, $"{GetType().Name}_{Id}")
        : string.Create(CultureInfo.InvariantCulture, $"{_type.Name}_{Id}");

    /// <summary>The children in order.</summary>
    public IEnumerable<GameTask> Children
    {
        get
        {
            for (GameTask? child = FirstChild; child is not null; child = child.NextSibling)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// The classic depth-first descendants-only traversal: visit child, then that child's subtree,
    /// then the next sibling.
    /// </summary>
    public IEnumerable<GameTask> Descendants()
    {
        GameTask? current = FirstChild;
        while (current is not null)
        {
            yield return current;
            // Descends first; NextAfter climbs back toward this task for the next sibling.
            current = current.FirstChild ?? NextAfter(current);
        }
    }

    /// <summary>Pre-order traversal for render order, starting with this task.</summary>
    public IEnumerable<GameTask> DescendantsAndSelf()
    {
        yield return this;
        foreach (GameTask descendant in Descendants())
        {
            yield return descendant;
        }
    }

    /// <summary>Whether this task is <paramref name="ancestor"/> or lies below it in the task tree.</summary>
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

    /// <summary>All ancestors, nearest parent first, excluding this task itself.</summary>
    public IEnumerable<GameTask> Ancestors()
    {
        for (GameTask? parent = Parent; parent is not null; parent = parent.Parent)
        {
            yield return parent;
        }
    }

    private GameTask? NextAfter(GameTask task)
    {
        // The walk stops at this task, so siblings of the traversal root are never visited.
        for (GameTask? current = task; current is not null && !ReferenceEquals(current, this); current = current.Parent)
        {
            if (current.NextSibling is { } sibling)
            {
                return sibling;
            }
        }

        return null;
    }

    /// <summary>The count of children, by following the chain like the native code does.</summary>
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

    /// <summary>The engine's per-node message dispatcher, collapsed to virtual methods.</summary>
    public void Receive(TaskMessage message)
    {
        switch (message)
        {
            case TaskMessage.Create:
                OnCreate();
                break;
            case TaskMessage.Update:
                OnUpdate();
                break;
            case TaskMessage.Destroy:
                OnDestroy();
                break;
            case TaskMessage.PreDestroy:
                OnPreDestroy();
                break;
            case TaskMessage.Render:
                OnRender();
                break;
            case TaskMessage.Parsed:
                OnParsed();
                break;
            case TaskMessage.PostLoad:
                OnPostLoad();
                break;
            default:
                // Messages without a dedicated handler fall through to OnMessage.
                OnMessage(message);
                break;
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
    /// Throws InvalidOperationException for a task with no tree.
    /// </summary>
    protected void ForwardToChildren(TaskMessage message) => Tree.Walker.SendToChildren(this, message);

    /// <summary>Exports the task's variables.</summary>
    protected virtual void OnExportVars(ScriptVarRegistry variables)
    {
    }

    /// <summary>Unexports the task's variables.</summary>
    protected virtual void OnUnexportVars(ScriptVarRegistry variables)
    {
    }

    /// <summary>
    /// The task's script parameter schema, in script order — what an editor offers under this node.
    /// Empty by default.
    /// </summary>
    protected virtual IReadOnlyList<TaskParameter> ScriptParameters => [];

    /// <summary>
    /// Lets a class bring its larger services down to the level catalog.
    /// </summary>
    protected virtual void BindLevelServices(IServiceCatalog services)
    {
    }

    /// <summary>Reads this task's script parameters from their source channel; see <see cref="GameTask.ScriptParameters"/>.</summary>
    /// <remarks>
    /// The default reads nothing.
    /// </remarks>
    protected virtual void BindScriptParameters(ScriptArgumentReader reader)
    {
    }

    /// <summary>
    /// The task's value under its parameter name, as the script declares it. The default has none.
    /// </summary>
    public virtual bool TryGetScriptValue(string name, out object? value)
    {
        value = null;
        return false;
    }

    /// <summary>
    /// Sets the task's value under its parameter name, returning whether it handled the write.
    /// The default handles none.
    /// </summary>
    public virtual bool TrySetScriptValue(string name, object value) => false;

    internal void InvokeBindScriptParameters(ScriptArgumentReader reader) => BindScriptParameters(reader);

    internal void InvokeBindLevelServices(IServiceCatalog services) => BindLevelServices(services);

    internal void InvokeExportVars(ScriptVarRegistry variables) => OnExportVars(variables);

    internal void InvokeUnexportVars(ScriptVarRegistry variables) => OnUnexportVars(variables);

    internal IReadOnlyList<TaskParameter> GetDeclaredScriptParameters() => ScriptParameters;

    /// <summary>Seals the task's type at instantiation. Not a property: the type is a reference to a value the engine may share, and an implementation must not be able to swap it.</summary>
    internal void SetType(TaskType type) => _type = type;

    internal void SetTree(TaskTree tree) => _tree = tree;

    internal void AppendChild(GameTask child)
    {
        // The child is not unlinked from a previous parent first; callers must call Unlink before
        // re-parenting, or the old parent's chain is corrupted.
        child.Parent = this;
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

    internal void PrependChild(GameTask child)
    {
        child.Parent = this;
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

    internal void Unlink()
    {
        // A task with no parent is left unchanged.
        if (Parent is null)
        {
            return;
        }

        if (PreviousSibling is null)
        {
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

        // Clearing the links lets the task be appended elsewhere without stale sibling pointers.
        NextSibling = null;
        PreviousSibling = null;
        Parent = null;
    }

    public override string ToString() => _type is not null
        ? Name
        : GetType().Name;
}
