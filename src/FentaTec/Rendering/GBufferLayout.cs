namespace FentaTec.Rendering;

/// <summary>Which optional attachments the G-buffer carries.</summary>
[Flags]
public enum GBufferLayout
{
    /// <summary>
    /// Compact is the no-flag layout; Full is both optional attachments combined.
    /// </summary>
    Compact = 0,
    BakedLighting = 1 << 0,
    MotionVectors = 1 << 1,
    Full = BakedLighting | MotionVectors,
}
