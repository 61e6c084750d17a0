/*
 * Features that IRhiStreamline methods take as their selector, for example in Support, Evaluate
 * and FreeResources.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiStreamlineFeature
{
    SuperResolution,
    RayReconstruction,
    FrameGeneration,

    LowLatency,
    LatencyMarkers
}
