namespace FentaTec.Game.World;

// One declared sound slot for the active cutscene, with its run and played flags.
internal sealed record CutsceneSoundState(
    FentaTec.Engine.Tasks.DeclaredTask Task,
    string Condition,
    string Sound,
    FentaTec.Core.Numerics.Vector3d Position,
    bool Simple,
    bool OneShot,
    bool RelativeToMicrophone)
{
    /// <summary>
    /// Set once the slot's task has been run, independent of whether the sound has played yet.
    /// </summary>
    public bool IsRun { get; set; }
    public bool HasPlayed { get; set; }
}
