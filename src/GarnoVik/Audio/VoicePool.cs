namespace GarnoVik.Audio;

/// <summary>
/// <see cref="VoiceSlot"/> construction helpers.
/// </summary>
public static class VoicePool
{
    /// <summary>
    /// A pool with no voices, which refuses every play request.
    /// </summary>
    public static VoicePool<TVoice> Empty<TVoice>()
        where TVoice : VoiceSlot
    {
        // Count is 0, so the throwing factory is never called.
        return new VoicePool<TVoice>(
            0,
            index => throw new InvalidOperationException("An empty pool makes no voices."),
            _ => { });
    }
}

/// <summary>
/// A fixed set of mixer voices with handle reuse and voice stealing.
/// </summary>
/// <typeparam name="TVoice">The backend's voice state.</typeparam>
public sealed class VoicePool<TVoice>
    where TVoice : VoiceSlot
{
    private readonly TVoice[] _voices;
    private readonly Action<TVoice> _silence;
    private short[] _streamScratch = [];

    /// <summary>
    /// Creates <paramref name="count"/> voices.
    /// </summary>
    public VoicePool(int count, Func<int, TVoice> create, Action<TVoice> silence)
    {
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(silence);

        _silence = silence;
        // A negative count gives an empty pool.
        _voices = new TVoice[Math.Max(0, count)];

        for (int index = 0; index < _voices.Length; index++)
        {
            _voices[index] = create(index);
        }
    }

    /// <summary>Total voices.</summary>
    public int Count => _voices.Length;

    /// <summary>Voices in use.</summary>
    public int ActiveCount
    {
        get
        {
            int count = 0;
            foreach (TVoice voice in _voices)
            {
                if (voice.IsActive)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>Every voice, for the tick to drain.</summary>
    public ReadOnlySpan<TVoice> Voices => _voices;

    /// <summary>
    /// Acquires a free voice, stealing the lowest-priority active one if none
    /// is free. Returns null when no active voice has a lower priority than
    /// <paramref name="priority"/>.
    /// </summary>
    public TVoice? Acquire(int priority)
    {
        TVoice? candidate = null;

        foreach (TVoice voice in _voices)
        {
            if (!voice.IsActive)
            {
                // Marked active at once so the next Acquire skips it; its generation stays as
                // Reset left it.
                voice.IsActive = true;

                return voice;
            }

            // Track the lowest-priority active voice; among equals the first wins.
            if (candidate is null || voice.Parameters.Priority < candidate.Parameters.Priority)
            {
                candidate = voice;
            }
        }

        // Only a strictly lower priority is stolen, so a request never displaces an equal one. The
        // candidate is null only when the pool has no voices.
        if (candidate is null || candidate.Parameters.Priority >= priority)
        {
            return null;
        }

        // Retire bumps the generation, so handles to the stolen sound stop resolving before the
        // slot is reused.
        Retire(candidate);
        candidate.IsActive = true;

        return candidate;
    }

    /// <summary>
    /// Resolves a handle to its voice if it still names one, or reports false
    /// for null, recycled, and stale handles.
    /// </summary>
    public bool TryResolve(AudioVoiceHandle handle, out TVoice? voice)
    {
        voice = null;

        if (!handle.IsValidHandle)
        {
            return false;
        }

        // Low 16 bits hold index + 1 and the bits above hold the generation. Slot 2 at generation
        // 3 is (3 << 16) | 3 = 196611.
        int slot = (handle.Value & 0xFFFF) - 1;
        if (slot < 0 || slot >= _voices.Length)
        {
            return false;
        }

        TVoice candidate = _voices[slot];
        // A retired slot, or one reacquired since, rejects handles from an earlier generation.
        if (!candidate.IsActive || candidate.Generation != (handle.Value >> 16))
        {
            return false;
        }

        voice = candidate;

        return true;
    }

    /// <summary>
    /// Retires a voice, releasing its stream and invalidating its handles.
    /// </summary>
    public void Retire(TVoice voice)
    {
        ArgumentNullException.ThrowIfNull(voice);

        // Silence runs before Reset, so the backend still sees the voice's stream and buffer.
        _silence(voice);
        voice.Reset();
    }

    /// <summary>
    /// Retires every active voice.
    /// </summary>
    public void RetireAll()
    {
        foreach (TVoice voice in _voices)
        {
            if (voice.IsActive)
            {
                Retire(voice);
            }
        }
    }

    /// <summary>
    /// Fills the scratch from the voice's stream and returns the rendered
    /// samples. The scratch is the pool's, shared across voices: a tick drains
    /// one voice at a time.
    /// </summary>
    public ReadOnlySpan<short> FillStreamBuffer(TVoice voice)
    {
        ArgumentNullException.ThrowIfNull(voice);

        ISampleSource? stream = voice.Stream;
        if (stream is null)
        {
            return default;
        }

        // One buffer's worth of frames for every channel.
        int samples = VoiceSlot.StreamFramesPerBuffer * stream.Format.Channels;
        // The scratch only grows. The returned span stays valid only until the next call, for any
        // voice.
        if (_streamScratch.Length < samples)
        {
            _streamScratch = new short[samples];
        }

        int frames = voice.FillFromStream(_streamScratch.AsSpan(0, samples));
        // FillFromStream counts samples, not frames, so this slice is exactly what was written.
        return _streamScratch.AsSpan(0, frames);
    }
}

/// <summary>
/// The backend-agnostic per-voice slot: lifecycle, handle generation, and the
/// optional streaming state. Each backend's voice class derives from this.
/// </summary>
public class VoiceSlot
{
    /// <summary>Number of queued buffers for a decoded stream.</summary>
    public const int StreamBufferCount = 4;

    /// <summary>Frames per queued buffer.</summary>
    public const int StreamFramesPerBuffer = 3072;

    /// <summary>Creates a slot at <paramref name="index"/> in its pool.</summary>
    public VoiceSlot(int index)
    {
        Index = index;
    }

    /// <summary>The slot's position in the pool — the low bits of its handle.</summary>
    public int Index { get; }

    /// <summary>Generation counter; bumps on every reset so old handles go
    /// stale.</summary>
    public int Generation { get; internal set; }

    /// <summary>Whether the slot is allocated.</summary>
    public bool IsActive { get; internal set; }

    /// <summary>The voice's handle: generation above the slot index.</summary>
    public AudioVoiceHandle Handle => new((Generation << 16) | (Index + 1));

    /// <summary>The parameters the voice is playing under.</summary>
    public VoiceParameters Parameters { get; set; }

    /// <summary>The streamed source feeding the voice, or null for buffer voices.</summary>
    public ISampleSource? Stream { get; set; }

    /// <summary><see langword="true"/> for streamed voices.</summary>
    public bool IsStreaming => Stream is not null;

    /// <summary>Set when the stream has delivered its last data.</summary>
    public bool StreamDrained { get; set; }

    /// <summary>The voice's buffer, or <see cref="AudioBufferHandle.None"/> for a streamed
    /// source.</summary>
    public AudioBufferHandle Buffer { get; set; }

    /// <summary>
    /// Fills a destination from the held source until the destination is full
    /// or the source has nothing more to give. A looping, restartable source is
    /// rewound at most once between reads that return data.
    /// </summary>
    /// <returns>The samples written.</returns>
    public int FillFromStream(Span<short> destination)
    {
        ISampleSource? stream = Stream;
        if (stream is null || StreamDrained)
        {
            // Once drained, this returns 0 until Reset clears the flag.
            return 0;
        }

        int written = 0;
        bool restarted = false;

        while (written < destination.Length)
        {
            int frames = stream.Read(destination[written..]);
            if (frames > 0)
            {
                written += frames;
                // A partial read is followed by another read into the remainder.
                restarted = false;
                continue;
            }

            // A zero read just after a rewind means the source is empty even from its start;
            // rewinding once between reads that return data keeps this loop from spinning.
            if (!Parameters.Looping || !stream.CanRestart || restarted)
            {
                // The stream has delivered all it will.
                StreamDrained = true;
                break;
            }

            restarted = true;
            stream.Restart();
        }

        return written;
    }

    /// <summary>Retires the voice state back to free.</summary>
    internal void Reset()
    {
        // The slot owns its stream, so retiring disposes it.
        Stream?.Dispose();
        Stream = null;
        StreamDrained = false;
        Buffer = AudioBufferHandle.None;
        IsActive = false;

        // Invalidate handles held by callers.
        Generation = (Generation + 1) & 0x7FFF;
    }
}
