namespace FentaTec.Editor.Core.Projects;

/// <summary>Where a project's scripts run, depending on whether original IGI 2 is installed.</summary>
public enum MissionTarget
{
    /// <summary>Runs in IGI 2 itself, for the original campaigns and anyone who has the game.</summary>
    Retail,

    /// <summary>
    /// Runs in the bundled FentaTec 2 engine, the native functions reimplemented; for a
    /// player without the game, and a mission that needs what retail lacks.
    /// </summary>
    FentaTec,
}
