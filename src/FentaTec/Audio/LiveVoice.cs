namespace FentaTec.Audio;

/// <summary>
/// Audio the caller invents a buffer at a time, played through the ordinary voice path.
/// </summary>
/// <remarks>
/// <para>
/// The producer is the <b>game thread</b>, through <see cref="Push"/>; the consumer is the device's
/// mixer thread, through <see cref="Read"/>. Between them sits a queue and a lock, so the producer
/// can stop at any moment — a pause, a stopped sample — and the consumer simply reads silence.
/// </para>
/// <para>
/// <see cref="Read"/> always returns a full buffer, padding with silence, so the device never sees
/// this voice drain.
/// </para>
/// </remarks>
public sealed class LiveVoice : ISampleSource
{
    /// <summary>
    /// This is fixed at construction. A device sizes its buffer from FramesPerBuffer, so changing
    /// it later would disagree with buffers already allocated.
    /// </summary>
    readonly int _framesPerBuffer;
    readonly Queue<short> _waiting = new();
    readonly SmoothedLowPass _muffle;
    readonly Lock _gate = new();

    /// <summary>
    /// Streams PCM supplied through <see cref="Push"/>; the device pulls it into the shared mix.
    /// </summary>
    /// <param name="sampleRate">The rate of the buffers the provider offers through <see cref="Push"/>.</param>
    /// <param name="framesPerBuffer">How many frames the device pulls per <see cref="Read"/> call. Small values (e.g. 512) keep the latency between <see cref="Push"/> and the mix low — worth it for a live microphone monitor, where the delay is what you hear.</param>
    public LiveVoice(int sampleRate, int framesPerBuffer)
    {
        _framesPerBuffer = framesPerBuffer;
        // The filter starts open, at 24 000 Hz, so the first buffer is unfiltered until CutoffHz
        // is set.
        _muffle = new(sampleRate);
        // The voice is always mono with 16-bit samples. Push takes one sample per frame.
        Format = new(sampleRate, 1, 16);
    }

    /// <inheritdoc />
    public AudioFormat Format { get; }

    /// <inheritdoc />
    public bool CanRestart => false;

    /// <inheritdoc />
    public int FramesPerBuffer => _framesPerBuffer;

    /// <summary>
    /// Where the muffle low-pass is cutting: 24 000 Hz (or more) is open, 60 Hz is as muffled as
    /// the smoother allows.
    /// </summary>
    public float CutoffHz
    {
        // Reads back the cutoff being approached, not the one currently applied.
        get => _muffle.CutoffHz;
        set => _muffle.CutoffHz = value;
    }

    /// <summary>
    /// Queues mono audio to be mixed, at this voice's rate.
    /// </summary>
    public void Push(ReadOnlySpan<short> samples)
    {
        using var _ = _gate.EnterScope();
        // Samples are appended under the same gate Read takes, so a push is never half-seen by the
        // mixer.
        foreach (var sample in samples) _waiting.Enqueue(sample);

        // If the game stops, the mix must not slip seconds behind. A fifth of a second is far more
        // latency than anything in this project wants, so the oldest audio is what goes when the
        // device falls behind.
        while (_waiting.Count > Format.SampleRate / 5) _waiting.Dequeue();
    }

    /// <inheritdoc />
    public int Read(Span<short> destination)
    {
        using (_gate.EnterScope())
        {
            var count = 0;
            while (count < destination.Length && _waiting.Count > 0) destination[count++] = _waiting.Dequeue();
            // Clearing the tail also silences stale data left in the device's buffer from the
            // previous pull.
            destination[count..].Clear();
        }

        // The gate is NOT held over the filter: the smoother is mutated on this mixer thread only.
        for (var index = 0; index < destination.Length; index++)
            destination[index] = (short)Math.Clamp(_muffle.Process(destination[index]), short.MinValue, short.MaxValue);

        // A full count is always returned, so the voice never reports drained and is never retired
        // for running dry.
        return destination.Length;
    }

    /// <inheritdoc />
    public void Restart()
    {
        // CanRestart is false, so the device never asks; this has nothing to seek.
    }

    /// <summary>Holds no resources; nothing to release.</summary>
    public void Dispose()
    {
    }
}
