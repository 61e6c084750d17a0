namespace GarnoVik.Audio;

/// <summary>
/// A source of decoded signed 16-bit PCM at a declared format.
/// </summary>
public interface ISampleSource : IDisposable
{
    /// <summary>The decoded rate and shape.</summary>
    AudioFormat Format { get; }

    /// <summary>
    /// Whether <see cref="Restart"/> can replay the source.
    /// </summary>
    bool CanRestart { get; }

    /// <summary>
    /// Fills as much of <paramref name="destination"/> as the source can supply
    /// and reports how many samples were written, possibly zero.
    /// </summary>
    int Read(Span<short> destination);

    /// <summary>
    /// Rewinds to the start of the source. Valid only when
    /// <see cref="CanRestart"/>.
    /// </summary>
    void Restart();
}
