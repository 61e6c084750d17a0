namespace FentaTec.Rendering;

/// <summary>
/// The temporal anti-aliasing pass's configuration. Defaulted, this is off. A <c>Feedback</c>
/// of 1.0 settles to the plain jittered frame.
/// </summary>
public readonly record struct TemporalAaSettings(
    bool Enabled = false,
    float Feedback = 0.1f,
    float JitterX = 0f,
    float JitterY = 0f,
    float MotionSharpening = 0.25f)
{
    /// <summary>The disabled settings.</summary>
    public static TemporalAaSettings Off { get; }

    /// <summary>
    /// Whether the effect accumulates history: it is enabled and its feedback is below 1.0,
    /// the jittered-frame identity.
    /// </summary>
    public bool Accumulates => Enabled && Feedback < 1f;
}
