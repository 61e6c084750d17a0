namespace FentaTec.Rendering;

/// <summary>
/// What the frame-generation setting resolved to, for the console line.
/// <c>r_framegen</c> can say <c>x123</c> and still come out <c>x2</c>; this is the difference between what was
/// asked for and what the hardware is doing, with the reason so that an off is intelligible rather than a support
/// bit to latch after reading the log.
/// </summary>
public readonly record struct FrameGenerationStatus(FrameGenerationMode Requested, bool Active, int Multiplier, string Reason)
{
    /// <summary>Nothing requested, nothing active.</summary>
    public static FrameGenerationStatus Off { get; } = new(FrameGenerationMode.Off, false, 1, string.Empty);
}
