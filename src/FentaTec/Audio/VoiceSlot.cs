using System;

namespace FentaTec.Audio;

/// <summary>
/// The cross-platform half of a voice.
/// </summary>
/// <remarks>
/// A backend's voice object extends this rather than reaching around it, so both backends share
/// one streaming mechanism.
/// </remarks>
public class VoiceSlot
{
    /// <summary>Four buffers per streaming source: enough to refill without a gap.</summary>
    public const int StreamBufferCount = 4;

    /// <summary>Frames per streaming buffer.</summary>
    public const int StreamFramesPerBuffer = 3 * 1024;

    /// <param name="index">This voice's fixed position in the pool; <see cref="Handle" /> derives from it.</param>
    public VoiceSlot(int index)
    {
        Index = index;
    }

    /// <summary>Where this voice sits in its pool, fixed for the pool's lifetime.</summary>
    public int Index { get; }

    /// <summary>
    /// Bumped each time the voice is recycled, so a stale handle stops resolving.
    /// </summary>
    public int Generation { get; internal set; }

    /// <summary>False once the voice has been recycled; its slot index is then free for reuse.</summary>
    public bool IsActive { get; internal set; }

    /// <summary>The handle naming this voice right now; stops resolving the moment it is recycled.</summary>
    public AudioVoiceHandle Handle => new((Generation << 16) | (Index + 1));

    /// <summary>The parameters this voice plays with.</summary>
    public VoiceParameters Parameters { get; set; }

    /// <summary>
    /// Non-null for a streaming voice: the decoder each refill reads from.
    /// </summary>
    public ISampleSource? Stream { get; set; }

    /// <summary>True for a streaming voice; a one-shot has no <see cref="Stream" />.</summary>
    public bool IsStreaming => Stream is not null;

    /// <summary>Latched the first time the source drains for good; a backend retires the voice at its next serviced interval.</summary>
    public bool StreamDrained { get; set; }

    /// <summary>The buffer a one-shot plays; <see cref="AudioBufferHandle.None"/> after a reset.</summary>
    public AudioBufferHandle Buffer { get; set; }

    /// <summary>Fills a buffer from this voice's decoder, and says when the decoder is spent.</summary>
    /// <remarks>
    /// A looping source is only declared spent when it cannot come back — either the decoder
    /// cannot restart, or it just has. A restart followed by another empty read means an empty
    /// source, so this stops rather than spinning.
    /// </remarks>
    public int FillFromStream(Span<short> destination)
    {
        // Once drained, the voice never calls Read again, so a finished decoder is not polled
        // every interval.
        if (Stream is not { } source || StreamDrained) return 0;

        var filled = 0;
        var restarted = false;

        while (filled < destination.Length)
        {
            var read = source.Read(destination[filled..]);
            if (read > 0)
            {
                filled += read;
                restarted = false;
                continue;
            }

            // Only one restart is allowed between reads that return data. If the source is still
            // empty after restarting, it is latched as drained instead of looping forever.
            if (Parameters.Looping && source.CanRestart && !restarted)
            {
                restarted = true;
                source.Restart();
                continue;
            }

            // The latch is set even when some samples were read in this fill, so the partial fill
            // still plays but is the last one.
            StreamDrained = true;
            break;
        }

        return filled;
    }

    internal void Reset()
    {
        // The slot owns its stream, so resetting it disposes the source. Callers must not dispose
        // a source that is still attached.
        Stream?.Dispose();
        Stream = null;
        StreamDrained = false;
        Buffer = AudioBufferHandle.None;
        IsActive = false;
        // The generation is bumped last so that handles issued before the reset no longer match.
        // It wraps at 32 768, so the shifted handle stays positive and still resolves; a handle
        // that many resets old can match again.
        Generation = (Generation + 1) & 0x7FFF;
    }
}
