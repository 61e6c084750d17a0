/*
 * Points within a frame passed to IRhiStreamline.Mark, plus a flash trigger.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiLatencyMarker
{
    SimulationStart,

    SimulationEnd,

    RenderSubmitStart,

    RenderSubmitEnd,

    TriggerFlash
}
