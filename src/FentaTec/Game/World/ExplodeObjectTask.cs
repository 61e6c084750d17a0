namespace FentaTec.Game.World;

using FentaTec.Game.Level;
using System;

/// <summary>
/// A live ExplodeObject declared task. Each tick the walk runs the task's children and then settles its
/// bound detonation, if one is wired.
/// </summary>
public sealed class ExplodeObjectTask : DeclaredLevelTask, IExplodeObjectTask
{
    /// <summary>The declared type name - <c>ExplodeObject</c>.</summary>
    public const string TypeName = "ExplodeObject";

    /// <summary>The settle closure run each tick; null until the level store wires it.</summary>
    public ExplodeObjectUpdate? Explosion { get; set; }

    /// <inheritdoc/>
    public override void Run(LevelRun level)
    {
        // Children run before the bound detonation settles, so any state they change this tick is
        // seen by the same tick's explosion.
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        // Explosion is null until the level store wires it; until then the task only walks its
        // children.
        Explosion?.Run();
    }
}
