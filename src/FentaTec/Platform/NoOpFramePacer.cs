namespace FentaTec.Platform;

/// <summary>
/// <see cref="IFramePacer"/> implementation that reports the requested rate
/// without actually sleeping. Used when VSync is on (let the GPU pace the
/// frame instead) or in headless test paths.
/// </summary>
public sealed class NoOpFramePacer : IFramePacer
{
    /// <summary>
    /// Returns at once whatever the rate, including 0, so callers must not rely on this call to
    /// limit frame time.
    /// </summary>
    public void Pace(int targetHertz)
    {
        // Intentionally empty.
    }

    public void Reset()
    {
        // Intentionally empty.
    }

    /// <summary>
    /// Shared instance; the class keeps no state, so one object serves every caller.
    /// </summary>
    public static NoOpFramePacer Instance { get; } = new();
}
