namespace FentaTec.Platform;

/// <summary>
/// Cooperative frame-retarder. The legacy <c>OS_limitFPS(int fps)</c>
/// (WIN/OSWindow.cpp:790) retargeted a high-resolution waitable timer to
/// deliver the next tick. The pacer is the fallback for VSync-off paths
/// and for headless tests.
/// </summary>
public interface IFramePacer
{
    /// <summary>
    /// Pace so that the next frame begins at <c>1 / targetHertz</c> seconds
    /// after the previous frame started. 0 disables pacing.
    /// </summary>
    void Pace(int targetHertz);

    /// <summary>
    /// Reset internal clock baseline (e.g. after a long suspend).
    /// </summary>
    void Reset();
}
