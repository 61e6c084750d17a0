namespace FentaTec.Game.World;

/// <summary>Live AnimTask state. Task composition and scheduling belong to the cutscene runtime.</summary>
internal sealed record CutsceneAnimationState(Engine.Tasks.DeclaredTask Task, int TargetId, int Order,
    string Run, bool InitialRun, Engine.Tasks.AnimDataProgram Program)
{
    /// <summary>
    /// Run and InitialRun are redeclared as settable, each initialised from the positional
    /// parameter.
    /// </summary>
    public string Run { get; set; } = Run;

    public bool InitialRun { get; set; } = InitialRun;

    public int Tick { get; set; }

    public bool RanThisTick { get; set; }

    /// <summary>
    /// Starts equal to the initial-run flag given at construction.
    /// </summary>
    public bool IsRun { get; set; } = InitialRun;
}
