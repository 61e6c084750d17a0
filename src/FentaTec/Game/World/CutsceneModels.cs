/*
 * Holds a camera shot with its start time, and a declared sound task's settings plus settable
 * IsRun and HasPlayed flags.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

internal sealed record CutsceneTimedShot(EditCameraShot Shot, double Start);

internal sealed record CutsceneSoundState(
    DeclaredTask Task,
    string Condition,
    string Sound,
    Vector3d Position,
    bool Simple,
    bool OneShot,
    bool RelativeToMicrophone)
{
    public bool IsRun { get; set; }

    public bool HasPlayed { get; set; }
}
