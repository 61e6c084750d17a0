namespace FentaTec.Rendering;

/// <summary>GPU frame-time statistics over the recent frames, in milliseconds.</summary>
/// <param name="Milliseconds">Most recent frame's GPU time.</param>
/// <param name="P95Milliseconds">95th percentile GPU time.</param>
/// <param name="PeakMilliseconds">Slowest GPU frame in the window.</param>
/// <param name="SampleCount">Frames the statistics are computed over.</param>
public readonly record struct GpuFrameTiming(
    double Milliseconds,
    double P95Milliseconds,
    double PeakMilliseconds,
    int SampleCount);
