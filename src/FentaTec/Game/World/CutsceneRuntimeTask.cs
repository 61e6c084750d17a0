/*
 * Level runs hand off to the subclass only when an attached runtime runs in that level; otherwise,
 * or when the subclass returns false, the children run.
 */
using System;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>Cutscene-only declared tasks whose bodies run as ordered level-loop children.</summary>
public abstract class CutsceneRuntimeTask : DeclaredLevelTask
{
    internal CutsceneRuntime? Cutscenes { get; set; }

    public sealed override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Cutscenes is null || !Cutscenes.RunsIn(level) || !Run(Cutscenes))
            level.RunChildren(this);
    }

    private protected abstract bool Run(CutsceneRuntime cutscenes);
}
