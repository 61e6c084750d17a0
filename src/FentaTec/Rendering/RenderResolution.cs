namespace FentaTec.Rendering;

/// <summary>
/// The geometry of one frame. These four numbers have to agree at every render
/// target, every viewport, the G-buffer and the reconstruction inputs — which
/// is why they are decided once.
/// </summary>
public readonly record struct RenderResolution(
    int RenderWidth,
    int RenderHeight,
    int OutputWidth,
    int OutputHeight,
    int JitterPhases,
    float MipBias);
