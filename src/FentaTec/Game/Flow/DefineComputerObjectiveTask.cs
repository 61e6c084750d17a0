using FentaTec.Game.Level;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// The objectives the mission computer lists, as a block of <see cref="Objectives"/> slots. Each
/// time the level runs it, a definition whose <see cref="ValidExpression"/> holds (an empty one
/// always does) refreshes its slots' complete and failed flags and becomes the level's
/// <see cref="LevelRun.CurrentObjectives"/>; when several hold, the last one run wins.
/// </summary>
/// <remarks>Each game's subclass sizes the block and names its slots as script parameters.</remarks>
public abstract class DefineComputerObjectiveTask : TickedTask
{
    private readonly ComputerObjective[] _objectives;
    private LevelExpression? _valid;

    /// <param name="count">How many objective slots the definition holds.</param>
    protected DefineComputerObjectiveTask(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        _objectives = new ComputerObjective[count];
        for (int slot = 0; slot < count; slot++)
        {
            _objectives[slot] = new ComputerObjective();
        }
    }

    /// <summary>The expression that decides whether this definition is the one shown.</summary>
    public virtual string ValidExpression { get; set; } = string.Empty;

    public IReadOnlyList<ComputerObjective> Objectives => _objectives;

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        // A replica takes the objectives from the host and evaluates nothing itself.
        if (!level.EvaluatesExpressions)
        {
            return;
        }

        // Expressions are compiled once on the first run and cached.
        _valid ??= level.Compile(ValidExpression, this);
        if (!_valid.IsEmpty && !LevelExpression.Flag(level.Evaluate(_valid)))
        {
            OnNotValid();
            return;
        }

        // The definition is handed on before its flags are refreshed in this same run.
        OnValid();
        foreach (ComputerObjective objective in _objectives)
        {
            objective.Complete ??= level.Compile(objective.CompleteExpression, this);
            objective.Failed ??= level.Compile(objective.FailedExpression, this);
            // An empty expression never completes or fails its objective.
            objective.IsComplete = !objective.Complete.IsEmpty && LevelExpression.Flag(level.Evaluate(objective.Complete));
            objective.IsFailed = !objective.Failed.IsEmpty && LevelExpression.Flag(level.Evaluate(objective.Failed));
        }

        level.CurrentObjectives = this;
    }

    /// <summary>Called on a run whose <see cref="ValidExpression"/> holds, before the slots are refreshed.</summary>
    protected virtual void OnValid()
    {
    }

    /// <summary>Called on a run whose <see cref="ValidExpression"/> does not hold.</summary>
    protected virtual void OnNotValid()
    {
    }
}
