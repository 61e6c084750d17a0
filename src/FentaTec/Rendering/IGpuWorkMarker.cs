namespace FentaTec.Rendering;

/// <summary>
/// Opaque, non-blocking handle for deferred GPU work registered by a renderer owner. Final release
/// waits until <see cref="IsComplete"/> has returned true at least once.
/// </summary>
public interface IGpuWorkMarker
{
    /// <summary>
    /// Polled without blocking; once true it is expected to stay true.
    /// </summary>
    bool IsComplete { get; }
}
