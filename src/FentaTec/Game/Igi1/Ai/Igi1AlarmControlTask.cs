using FentaTec.Game.Level;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// LWO type <c>AlarmControl</c>. Each tick it runs its children, then the attached explosion
/// update, then the alarm registry for this task. Its trigger, alarm and on expressions are
/// read from the declared properties.
/// </summary>
public sealed class Igi1AlarmControlTask : DeclaredLevelTask, IExplodeObjectTask
{
    public const string TypeName = "AlarmControl";

    /// <summary>
    /// The alarm registry driven after this task's children and explosion; <b>null</b> when
    /// none is attached.
    /// </summary>
    internal AiAlarmControlRegistry? Alarms
    {
        get;
        set;
    }

    /// <summary>
    /// The explode-object update run each tick after the children; <b>null</b> when none is
    /// attached.
    /// </summary>
    public ExplodeObjectUpdate? Explosion
    {
        get;
        set;
    }

    /// <summary>
    /// The declared <c>Trigger Expression</c>, empty when not declared.
    /// </summary>
    public string TriggerExpression => Declared("Trigger Expression", string.Empty);

    /// <summary>
    /// The declared <c>Alarm Expression</c>, empty when not declared.
    /// </summary>
    public string AlarmExpression => Declared("Alarm Expression", string.Empty);

    /// <summary>
    /// The declared <c>On Expression</c>, empty when not declared.
    /// </summary>
    public string OnExpression => Declared("On Expression", string.Empty);

    /// <summary>
    /// Steps run in a fixed order: children, then the explosion, then the alarm registry.
    /// Reordering changes what each later step sees in the same tick.
    /// </summary>
    public override void Run(LevelRun level)
    {
        // A null level throws here, before any child, explosion or alarm step has run.
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        // A missing explosion or registry is skipped; the other steps still run.
        Explosion?.Run();
        Alarms?.RunFromWalk(this);
    }
}
