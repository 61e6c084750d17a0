/*
 * Typed view of an animation task's declared values, with a run step that hands the attached live
 * animation state to the cutscene runtime or returns false when none is attached.
 */
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>Port of `src/level/world/AnimTask.cpp`.</summary>
public sealed class AnimTaskTask : CutsceneRuntimeTask
{
    public const string TypeName = "AnimTask";

    /// <summary>
    /// Prefers the "TargetID" key, then falls back to "Target ID", and gives -1 when neither is
    /// declared; the fallback lookup runs on every read.
    /// </summary>
    public int TargetId => DeclaredTaskValues.IntStrict(this, "TargetID", DeclaredTaskValues.IntStrict(this, "Target ID", -1));

    public string RunExpression => DeclaredTaskValues.TextOrEmpty(this, "Run");

    public bool InitialRun => DeclaredTaskValues.BoolStrict(this, "Initial run");

    public IReadOnlyList<AnimDataEntry>? AnimData =>
        TryGetValue("AnimData", out object? value) ? value as IReadOnlyList<AnimDataEntry> : null;

    internal CutsceneAnimationState? Playing { get; set; }

    private protected override bool Run(CutsceneRuntime cutscenes)
    {
        CutsceneAnimationState? animation = Playing;
        if (animation is null)
            return false;
        cutscenes.RunAnimation(animation);
        return true;
    }
}
