namespace FentaTec.Audio;

/// <summary>
/// A producer of interleaved PCM that the device pulls one buffer at a time.
/// </summary>
/// <remarks>
/// A device calls <see cref="Read"/> from its mixer thread to fill one buffer of
/// <see cref="FramesPerBuffer"/> frames.
/// </remarks>
public interface ISampleSource : IDisposable
{
    /// <summary>
    /// The sample rate, channel count, and sample width of what <see cref="Read"/> produces.
    /// </summary>
    AudioFormat Format { get; }

    /// <summary>
    /// How many frames a device pulls per call to <see cref="Read"/>; <c>3 * 1024</c> unless
    /// overridden.
    /// </summary>
    int FramesPerBuffer => 3 * 1024;

    /// <summary>
    /// True if <see cref="Restart"/> is supported, which a device checks before looping the source.
    /// False for decoders that cannot seek back to the start.
    /// </summary>
    bool CanRestart { get; }

    /// <summary>
    /// Writes interleaved samples into <paramref name="destination"/> and returns how many were
    /// written; zero means the source has drained.
    /// </summary>
    int Read(Span<short> destination);

    /// <summary>Seeks back to the start. Paired with <see cref="CanRestart"/> for looping.</summary>
    /// <exception cref="InvalidOperationException"><see cref="CanRestart" /> is <see langword="false"/>.</exception>
    void Restart();
}
