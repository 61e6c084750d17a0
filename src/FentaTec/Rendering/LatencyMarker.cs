namespace FentaTec.Rendering;

/// <summary>The frame boundaries a latency marker may record.</summary>
public enum LatencyMarker
{
    /// <summary>
    /// Markers are recorded in pairs around the simulation and render-submit spans.
    /// </summary>
    SimulationStart = 0,
    SimulationEnd = 1,
    RenderSubmitStart = 2,
    RenderSubmitEnd = 3,
}
