namespace FentaTec.Rendering;

/// <summary>
/// Fixed-time-step schedule for the non-interactive benchmark mode.
/// Presentation is pinned to a fixed rate and simulation to exactly one
/// quarter of it. Frame times are integer multiples of 1/120 s.
/// </summary>
public static class BenchmarkSchedule
{
    public const int PresentationRate = 120;
    public const int SimulationRate = 30;
    public const int WarmUpFrames = 120;
    public const int MeasuredFrames = 600;
    /// <summary>
    /// The extra one makes the measured window start the frame after warm-up, ending at frame 721.
    /// </summary>
    public const int MeasurementEndFrame = WarmUpFrames + 1 + MeasuredFrames;
    public const int QueryDrainFrames = 6;
    /// <summary>
    /// Six more frames after measurement let pending queries finish; total is 727.
    /// </summary>
    public const int TotalFrames = MeasurementEndFrame + QueryDrainFrames;

    /// <summary>
    /// Time at the end of the frame, truncated: frame 0 gives 8 ms, frame 119 gives 1000 ms.
    /// </summary>
    public static int MillisecondsForFrame(long frame) =>
        (int)((frame + 1) * 1000 / PresentationRate);
}
