namespace FentaTec.Rendering;

/// <summary>The timing of one pass over a window of frames.</summary>
public readonly record struct RenderPassTiming(
    string Label,
    RenderStage Stage,
    double Milliseconds,
    double PeakMilliseconds,
    int FramesRun);

/// <summary>A point-in-time copy of the performance telemetry.</summary>
public sealed record RenderPerformanceSnapshot(
    string Preset,
    int Width,
    int Height,
    bool VSync,
    double FramesPerSecond,
    double FrameMilliseconds,
    double OnePercentLowFramesPerSecond,
    double P95FrameMilliseconds,
    double PeakFrameMilliseconds,
    int FrameSampleCount,
    double GpuTotalMilliseconds,
    double GpuP95Milliseconds,
    double GpuMeasuredMilliseconds,
    IReadOnlyList<RenderStageTiming> GpuStages);
