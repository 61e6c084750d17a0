namespace FentaTec.Rendering;

/// <summary>Which reconstruction implementation a frame uses.</summary>
public enum ReconstructionKind { Engine, Dlss, RayReconstruction }

/// <summary>
/// Why temporal history was discarded.
/// </summary>
[Flags]
public enum HistoryResetReason
{
    /// <summary>
    /// Flags, so several reasons can be reported at once for one reset.
    /// </summary>
    None = 0,
    CameraCut = 1 << 0,
    LevelLoad = 1 << 1,
    Resize = 1 << 2,
    ReconstructionChanged = 1 << 3,
    Teleport = 1 << 4,
    ProjectionChanged = 1 << 5,
    Resume = 1 << 6,
    Discontinuity = 1 << 7,
}
