using System;

namespace FentaTec.Audio;

/// <summary>
/// The common machinery for the voices a backend owns.
/// </summary>
public static class VoicePool
{
    /// <summary>An empty pool, for a backend with nowhere to put one.</summary>
    public static VoicePool<TVoice> Empty<TVoice>() where TVoice : VoiceSlot =>
        new(0, _ => throw new InvalidOperationException("An empty pool makes no voices."), _ => { });
}

/// <summary>
/// A fixed set of <see cref="VoiceSlot" />s, with the allocation policy both backends share.
/// </summary>
public sealed class VoicePool<TVoice> where TVoice : VoiceSlot
{
    readonly TVoice[] _voices;
    readonly Action<TVoice> _silence;

    // One scratch buffer for every streaming voice in the pool, grown to the largest ask and never
    // shrunk — a pool's voices are the same size as one another, so after the first refill this
    // allocates nothing.
    short[] _streamScratch = [];

    /// <summary>Creates <paramref name="count" /> voices from <paramref name="create" />, in index order.</summary>
    /// <param name="count">How many voices to create; non-positive leaves the pool empty.</param>
    /// <param name="create">Receives each voice's <see cref="VoiceSlot.Index" />.</param>
    /// <param name="silence">Called with a voice being recycled, BEFORE it is reset.</param>
    /// <exception cref="ArgumentNullException"><paramref name="create" /> or <paramref name="silence" /> is <see langword="null"/>.</exception>
    public VoicePool(int count, Func<int, TVoice> create, Action<TVoice> silence)
    {
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(silence);

        _silence = silence;
        // A negative count becomes an empty pool rather than an exception.
        _voices = new TVoice[Math.Max(0, count)];

        for (var index = 0; index < _voices.Length; index++) _voices[index] = create(index);
    }

    /// <summary>How many voices the pool owns.</summary>
    public int Count => _voices.Length;

    /// <summary>How many voices are currently going.</summary>
    public int ActiveCount
    {
        get
        {
            var active = 0;
            foreach (var voice in _voices) if (voice.IsActive) active++;
            return active;
        }
    }

    /// <summary>Every voice in the pool, for a backend that re-spatialises the whole set.</summary>
    public ReadOnlySpan<TVoice> Voices => _voices;

    /// <summary>
    /// Returns a free voice, or retires the quietest one and takes that.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A voice this method returns is already active: claiming it and taking it have to be one
    /// step, or a caller racing another would be handed the same slot twice.
    /// </para>
    /// <para>
    /// The quietest candidate is the lowest <see cref="VoiceParameters.Priority" />, first wins on
    /// ties.
    /// </para>
    ///
    /// <example>
    /// <code>
    /// if (pool.Acquire(parameters.Priority) is not { } voice) return default; // at cap, and nothing yielded
    ///
    /// voice.Parameters = parameters with { Gain = gain, Pitch = pitch, Pan = pan };
    /// // ...derive the native object's parameters and hand them over...
    /// </code>
    /// </example>
    /// </remarks>
    public TVoice? Acquire(int priority)
    {
        TVoice? quietest = null;

        foreach (var voice in _voices)
        {
            if (!voice.IsActive)
            {
                // The voice is marked active inside the same scan that found it, so a second call
                // cannot return the same slot.
                voice.IsActive = true;
                return voice;
            }

            // The strict less-than keeps the earliest of equally low priorities.
            if (quietest is not null && voice.Parameters.Priority >= quietest.Parameters.Priority) continue;

            quietest = voice;
        }

        // With every voice busy, only a voice of lower priority than the new one yields its slot.
        if (quietest is null || quietest.Parameters.Priority >= priority) return null;

        // Retire bumps the generation, so the old owner's handle stops resolving before the slot
        // is handed out again.
        Retire(quietest);
        quietest.IsActive = true;
        return quietest;
    }

    /// <summary>Resolves a handle to its voice, or returns false when it names no active voice of this pool.</summary>
    public bool TryResolve(AudioVoiceHandle handle, out TVoice voice)
    {
        voice = null!;
        if (!handle.IsValidHandle) return false;

        // The low 16 bits hold the index plus 1, and the high bits hold the generation. A slot
        // count past 65 535 could not be addressed.
        var index = (handle.Value & 0xFFFF) - 1;
        if (index < 0 || index >= _voices.Length) return false;

        var slot = _voices[index];
        // The generation check is what makes a handle stale once its slot has been reused.
        if (!slot.IsActive || slot.Generation != handle.Value >> 16) return false;

        voice = slot;
        return true;
    }

    /// <summary>Silences a voice and returns it to the free pool. A retired voice's handle no longer resolves.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="voice" /> is <see langword="null"/>.</exception>
    public void Retire(TVoice voice)
    {
        ArgumentNullException.ThrowIfNull(voice);

        // The backend is silenced before Reset disposes the stream, so the mixer is not left
        // pulling a disposed source.
        _silence(voice);
        voice.Reset();
    }

    /// <summary>Retires every active voice.</summary>
    public void RetireAll()
    {
        foreach (var voice in _voices) if (voice.IsActive) Retire(voice);
    }

    /// <summary>Refills a streaming voice's buffer from its source, and returns the samples read.</summary>
    public ReadOnlySpan<short> FillStreamBuffer(TVoice voice)
    {
        ArgumentNullException.ThrowIfNull(voice);

        if (voice.Stream is not { } source) return [];

        // The buffer is sized in samples, not frames. 3 072 frames of stereo gives 6 144 shorts.
        var samples = source.FramesPerBuffer * source.Format.Channels;
        if (_streamScratch.Length < samples) _streamScratch = new short[samples];

        // The fill can be shorter than the buffer when the source drains. Only the filled part is
        // returned.
        var read = voice.FillFromStream(_streamScratch.AsSpan(0, samples));

        // The caller keeps the scratch-aliased span, so it must consume it before the next refill.
        return _streamScratch.AsSpan(0, read);
    }
}
