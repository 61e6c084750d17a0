/*
 * Typed view of a conditional sound task's declared values, where a missing position falls back to
 * default(Vector3d). Its run step hands the attached live sound state to the cutscene runtime, or
 * returns false when none is attached so the base class runs the children instead.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>Port of `src/level/world/ConditionalSound.cpp` cutscene subclass.</summary>
public sealed class ConditionalSoundTask : CutsceneRuntimeTask
{
    public const string TypeName = "ConditionalSound";

    public string Condition => DeclaredTaskValues.FirstTextNamed(this, "condition");

    public string Sound => DeclaredTaskValues.FirstTextNamed(this, "sound");

    public Vector3d Position => DeclaredTaskValues.Vector(this, "Position", default);

    public bool IsSimple => DeclaredTaskValues.BoolStrict(this, "Simple");

    public bool IsOneShot => DeclaredTaskValues.BoolStrict(this, "OneShot");

    public bool IsRelativeToMicrophone =>
        DeclaredTaskValues.BoolStrict(this, "Relative to microphone");

    internal CutsceneSoundState? Playing { get; set; }

    private protected override bool Run(CutsceneRuntime cutscenes)
    {
        CutsceneSoundState? sound = Playing;
        if (sound is null)
            return false;
        cutscenes.RunSound(sound);
        return true;
    }
}
