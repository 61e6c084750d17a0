namespace FentaTec.Rendering;

/// <summary>
/// One stage's GPU time over the last sampled stretch of frames — one of these
/// per <see cref="RenderStage"/>.
/// </summary>
public readonly record struct RenderStageTiming(
    RenderStage Stage,
    double Milliseconds,
    double P95Milliseconds,
    double PeakMilliseconds,
    bool Active,
    int SampleCount);
