namespace FentaTec.Rendering;

/// <summary>What one resolve needs from the frame around it.</summary>
public readonly record struct ResolveFrameState(
    float AdaptedExposure = 1f,
    float Aspect = 1f,
    bool BloomRan = false,
    float GrainPhase = 0f,
    float GradeSize = 0f,
    int PresentWidth = 1,
    int PresentHeight = 1,
    bool MaskView = false);
