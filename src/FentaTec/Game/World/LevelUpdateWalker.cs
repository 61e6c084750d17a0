using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// The per-frame walk: start at the root, visit each child once in order, and move
/// to the next sibling regardless of what the child returned, with Static and Idle
/// tasks and everything beneath them never visited. Conditional containers bring
/// their children into and out of the world as their condition changes.
/// The walk's `CountTick` call counts each completed frame.
/// </summary>
public sealed class LevelUpdateWalker : LevelRun, IConditionalContainerRules
{
    /// <summary>Runs a conditional container's compiled script when its condition fires.</summary>
    public Action<ConditionalContainerTask, string>? ContainerScript { get; set; }

    /// <summary>Keeps a container's children out of the tick until its own script has run.</summary>
    public Func<ConditionalContainerTask, bool>? HoldContainer { get; set; }

    /// <summary>
    /// Evaluated in terms of the level's variables rather than the engine's. Without
    /// one, evaluating an expression or a line of script throws.
    /// </summary>
    public LevelExpressionRuntime? Expressions { get; set; }

    public override bool EvaluatesExpressions => Expressions is not null;

    public override FentaTec.Scripting.Expressions.LevelExpression Compile(string source, GameTask owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return LevelExpressionRuntime.Create(source, owner);
    }

    public override double Evaluate(FentaTec.Scripting.Expressions.LevelExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var expressions = Expressions ?? throw new InvalidOperationException("The level's walk was given no variables to evaluate an expression against.");
        return expressions.Evaluate(expression);
    }

    public override double EvaluateLine(string source)
    {
        var expressions = Expressions ?? throw new InvalidOperationException("The level's walk was given no variables to evaluate a line of script against.");
        return expressions.EvaluateLine(source);
    }

    private readonly Dictionary<GameTask, Action<GameTask>> _deactivations = new();

    /// <summary>
    /// Wires the hook called for a task when its container takes it out of the world.
    /// A later registration for the same task replaces the earlier one.
    /// </summary>
    public void RegisterDeactivation(GameTask task, Action<GameTask> deactivate)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(deactivate);
        _deactivations[task] = deactivate;
    }

    public LevelUpdateWalker(GameTask root)
        : base(root)
    {
    }

    /// <summary>Runs the root's children one frame in full.</summary>
    public void Tick()
    {
        RunChildren(Root);
        CountTick();
    }

    bool IConditionalContainerRules.RunsChildrenTheTickItStops => true;

    bool? IConditionalContainerRules.Condition(ConditionalContainerTask container)
    {
        // Null means undecided, so the container neither starts nor stops while it is held.
        if (HoldContainer?.Invoke(container) == true)
            return null;
        var resolver = container.ConditionResolver;
        // A container with no resolver is always true.
        return resolver is null ? true : resolver(container);
    }

    void IConditionalContainerRules.RunScript(ConditionalContainerTask container, string script) =>
        ContainerScript?.Invoke(container, script);

    void IConditionalContainerRules.PutChildrenInWorld(ConditionalContainerTask container) => Activate(container);

    void IConditionalContainerRules.TakeChildrenOutOfWorld(ConditionalContainerTask container) => Deactivate(container);

    /// <summary>
    /// Static and Idle tasks run nothing and are skipped with everything beneath them.
    /// Other non-dynamic tasks have their children walked; a dynamic task runs each
    /// child in turn, reading the next sibling before the child runs.
    /// </summary>
    protected override void RunUntyped(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task is StaticTask or IdleTask)
            return;

        // Only a dynamic task runs its children itself; any other task just has its
        // children walked.
        if (task is not DynamicTask)
        {
            RunChildren(task);
            return;
        }

        var sibling = task.FirstChild;
        while (sibling != null)
        {
            // The next sibling is read before the child runs, so a child that unlinks itself does
            // not end the walk early.
            var next = sibling.NextSibling;
            Run(sibling);
            AfterDynamicChild?.Invoke(sibling);
            sibling = next;
        }

        DynamicTail?.Invoke();
    }

    /// <summary>
    /// Called after each child of a dynamic task has run, before the walk moves on to
    /// the sibling read ahead of it.
    /// </summary>
    public Action<GameTask>? AfterDynamicChild { get; set; }

    /// <summary>
    /// Runs once all children of a dynamic task have run.
    /// </summary>
    public Action? DynamicTail { get; set; }

    protected override bool Skips(GameTask child)
        => false;

    internal void Deactivate(GameTask parent)
    {
        for (var child = parent.FirstChild; child != null; child = child.NextSibling)
        {
            if (child is ConditionalContainerTask container)
            {
                // An inactive container's subtree was already taken out and is not walked again,
                // so no deactivation hook fires twice.
                if (!container.IsActive)
                    continue;

                container.IsActive = false;
                Deactivate(container);
                continue;
            }

            // The hook runs before the child's own children are deactivated, so a parent's hook
            // comes before its descendants'.
            if (_deactivations.TryGetValue(child, out var deactivate))
                deactivate(child);

            Deactivate(child);
        }
    }

    internal static void Activate(GameTask parent)
    {
        for (var child = parent.FirstChild; child != null; child = child.NextSibling)
        {
            if (child is ConditionalContainerTask container)
            {
                // A container that has never run, or is already active, is passed over with
                // everything under it, which keeps an outer false in force.
                if (!container.IsRun || container.IsActive)
                    continue;

                container.IsActive = true;

                // Containers are the engine's explicit presence boundary. A true
                // nested condition changes presence but never bypasses an outer false.
                Activate(container);
                continue;
            }

            Activate(child);
        }
    }
}
