using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Level;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>The level's tick, IGI 2's variation: the world traversal of the shared run, and the compiled level scripting.</summary>
public sealed class Igi2LevelRun : LevelRun, IConditionalContainerRules
{
    public Igi2LevelRun(GameTask root, NativeRegistry natives, Igi2ScriptFunctions functions) : base(root)
    {
        Natives = natives ?? throw new ArgumentNullException(nameof(natives));
        Functions = functions ?? throw new ArgumentNullException(nameof(functions));
        // Only the first flow task among the root's direct children is taken; deeper ones are not
        // searched.
        LevelFlow = root.Children.OfType<Igi2LevelFlowTask>().FirstOrDefault();

        // The level scripting resolves level-relative names through the level's own tree.
        functions.Level = root.Tree;
    }

    /// <summary>The level's flow tickable among the root's children, when it declared one; its time of day drives the level lights.</summary>
    public Igi2LevelFlowTask? LevelFlow { get; }

    /// <summary>The level's native registry; the identity other compiled sources must share at run time.</summary>
    public NativeRegistry Natives { get; }

    /// <summary>The level's script-function registry.</summary>
    public Igi2ScriptFunctions Functions { get; }

    /// <summary>The level's dynamically added tasks (CScriptTaskTadd), swept after the hierarchy each tick.</summary>
    public DynamicTasks? Dynamic { get; set; }

    /// <summary>
    /// Whether a cutscene played this tick (CUpdateTask::IsCutsceneRunning). Reset at every tick start and set by
    /// <see cref="MarkCutsceneRunning"/>.
    /// </summary>
    public bool IsCutsceneRunning { get; private set; }

    /// <summary>
    /// Whether the player holds the cutscene skip keys (CUpdateTask::m_isBreakKeyDown). Input sets it per tick.
    /// </summary>
    public bool IsBreakKeyDown { get; set; }

    /// <summary>Defers engine work to the end of the level tick in hand (CUpdateTask::m_endOfTickTasks).</summary>
    public void Delay(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);

        _delayed.Add(work);
    }

    /// <summary>Marks a cutscene as played this tick.</summary>
    public void MarkCutsceneRunning() => IsCutsceneRunning = true;

    /// <summary>The cutscene view playing now (CUpdateTask::m_cutsceneTask), the world drawing at its camera; null when none plays.</summary>
    public Igi2CutsceneView? CutsceneView { get; private set; }

    /// <summary>The level's sector-portal set (CSimTask::m_sectorPortals); null until the level instances one.</summary>
    public Igi2SectorPortals? SectorPortals { get; set; }

    /// <summary>The film's screen shake (CExplosionTask::m_shakeTask); null between films.</summary>
    public Igi2CutsceneShake? CutsceneShake { get; set; }

    /// <summary>The playing cutscene film set the run records as the cutscene runs.</summary>
    public void SetCutsceneView(Igi2CutsceneView view) => CutsceneView = view ?? throw new ArgumentNullException(nameof(view));

    /// <summary>
    /// The presence traversal over the world members (CSimTask::m_presenceTask), synced after each tick;
    /// null until the level builds one.
    /// </summary>
    public Igi2WorldPresence? WorldPresence { get; set; }

    /// <summary>
    /// Runs one level tick (CUpdateTask::Run): the cutscene flag and view reset, the traversal, then the presence sync.
    /// </summary>
    public void Tick()
    {
        // The flag and view are cleared before the traversal so that only a cutscene that marks
        // itself during this tick shows as running.
        IsCutsceneRunning = false;
        CutsceneView = null;
        Run(Root);
        // Presence syncs after the traversal so it sees the positions this tick produced.
        WorldPresence?.Sync();
    }

    /// <summary>
    /// Ends a hosted frame's tick (CUpdateTask::Run's tail): the dynamically added tasks (<see cref="DynamicTasks.Run"/>),
    /// the deferred engine work, and the engine's tick counter; then the cutscene flag and view clear.
    /// </summary>
    public void EndHostedTick()
    {
        // Tasks added this tick run before the deferred work, which then runs against the full
        // task set; the tick count goes up only after both.
        Dynamic?.Run();
        RunDelayed();
        CountTick();
        IsCutsceneRunning = false;
        CutsceneView = null;
    }

    /// <summary>The level's traversal: a level task's children then the tick count; a dynamic task's children, then the dynamically added tasks and the deferred work.</summary>
    protected override void RunUntyped(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        switch (task)
        {
            case LevelTask:
                RunChildren(task);
                // The count goes up after the children run, so during the traversal the tasks
                // still read the tick that began.
                CountTick(); // the engine's level tick counter, which CUpdateTask::GetCurrentTick reads.
                break;

            case DynamicTask:
                RunChildren(task);
                // Here the dynamically added tasks and deferred work run inside the traversal,
                // after the dynamic task's own children.
                Dynamic?.Run();
                RunDelayed();
                break;
        }
    }

    /// <summary>Compiles a condition or script against the level's registry (<see cref="Igi2LevelExpressions"/>).</summary>
    public override LevelExpression Compile(string source, GameTask owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        return Igi2LevelExpressions.Create(source, owner.Name, Natives);
    }

    /// <summary>Evaluates a console line against the level's registry.</summary>
    public override double EvaluateLine(string source) => Evaluate(Igi2LevelExpressions.Create(source, string.Empty, Natives));

    /// <summary>Runs compiled level source against the level's functions.</summary>
    public override double Evaluate(LevelExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        return Igi2LevelExpressions.Run(expression, Natives, Functions);
    }

    /// <summary>
    /// A container that stops this tick does not run its children on that tick.
    /// </summary>
    bool IConditionalContainerRules.RunsChildrenTheTickItStops => false;

    // The container's expressions, compiled once per source against the level; an empty source drops out.
    bool? IConditionalContainerRules.Condition(ConditionalContainerTask container)
    {
        LevelExpression expression = ContainerScript(container, container.Condition);

        // A null answer means the container has no condition to evaluate; any other result is
        // turned into a flag.
        return expression.IsEmpty ? null : LevelExpression.Flag(Evaluate(expression));
    }

    void IConditionalContainerRules.RunScript(ConditionalContainerTask container, string script)
    {
        LevelExpression expression = ContainerScript(container, script);

        if (!expression.IsEmpty) Evaluate(expression);
    }

    void IConditionalContainerRules.PutChildrenInWorld(ConditionalContainerTask container)
    {
        // CVisibilityContainerTask::PutTaskChildrenInWorld: a no-op.
    }

    void IConditionalContainerRules.TakeChildrenOutOfWorld(ConditionalContainerTask container) => RemoveFromWorld(container);

    // CVisibilityContainerTask::TakeTaskChildrenOutOfWorld: the subtree's world members leave the world.
    private static void RemoveFromWorld(GameTask task)
    {
        foreach (var child in task.Children)
        {
            // The walk recurses into every child, whether or not that child is a world member, so
            // members nested under plain tasks leave the world too.
            if (child is Igi2.World.IIgi2WorldMember member) member.RemoveFromWorld();
            RemoveFromWorld(child);
        }
    }

    private LevelExpression ContainerScript(ConditionalContainerTask container, string source)
    {
        // The key pairs the container with its source, so one container's condition and script are
        // each compiled once and kept apart.
        if (!_containerScripts.TryGetValue((container, source), out LevelExpression? expression))
        {
            expression = Igi2LevelExpressions.Create(source, container.Name, Natives);
            _containerScripts[(container, source)] = expression;
        }

        return expression;
    }

    // The deferred engine work, run oldest first once the tick's traversal is clear of it.
    private void RunDelayed()
    {
        // An index loop over the live count means work that Delay adds while the list runs also
        // runs in this pass before the Clear.
        for (int i = 0; i < _delayed.Count; i++) _delayed[i]();

        _delayed.Clear();
    }

    private readonly List<Action> _delayed = [];

    /// <summary>Each container's scripts, keyed by its task and source: compiled once.</summary>
    private readonly Dictionary<(GameTask Task, string Source), LevelExpression> _containerScripts = [];

    /// <summary>The level's joiner state.</summary>
    public LevelJoiners Joined { get; } = new();
}
