using System.Collections.Generic;

namespace FentaTec.Audio;

/// <summary>
/// The device that does nothing and always survives.
/// </summary>
/// <remarks>
/// This is the last member of the factory chain: when no backend opens — headless boxes, CI,
/// scripting runs — the session gets this for the price of an allocation, and every call site
/// keeps working.
/// </remarks>
public sealed class NullAudioDevice : IAudioDevice
{
    /// <summary>
    /// A gain set here is kept and can be read back, even though nothing is played.
    /// </summary>
    readonly MixBuses _buses = new();

    /// <summary>
    /// The shared instance.
    /// </summary>
    public static readonly NullAudioDevice Instance = new();

    /// <summary>
    /// These are the handles of voices playing until the next Update. Update clears the set, so
    /// every voice reads as finished one tick after it starts.
    /// </summary>
    readonly HashSet<int> _voices = [];
    /// <summary>
    /// Buffers and voices draw from one counter, so no handle value is ever issued twice. Values
    /// start at 1 to keep them away from the default handle.
    /// </summary>
    int _nextHandle = 1;

    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public int VoiceCount => 32;

    /// <inheritdoc />
    public int ActiveVoiceCount => _voices.Count;

    /// <inheritdoc />
    public AudioListenerState Listener { get; set; } = AudioListenerState.Default;

    /// <inheritdoc />
    public void SetCategoryGain(SoundCategory category, float gain) => _buses.Set(category, gain);

    /// <inheritdoc />
    public float GetCategoryGain(SoundCategory category) => _buses.Get(category);

    /// <inheritdoc />
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="format" /> is not a valid format.</exception>
    public AudioBufferHandle CreateBuffer(AudioFormat format, ReadOnlySpan<byte> pcm)
    {
        // An invalid format throws here as it would on a real backend, so format errors surface
        // under headless runs too.
        format.Validate(nameof(format));
        return new(_nextHandle++);
    }

    /// <inheritdoc />
    public void DestroyBuffer(AudioBufferHandle buffer)
    {
    }

    /// <inheritdoc />
    public AudioVoiceHandle Play(AudioBufferHandle buffer, in VoiceParameters parameters) => Start();

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException"><paramref name="source" /> is <see langword="null"/>.</exception>
    public AudioVoiceHandle PlayStream(ISampleSource source, in VoiceParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The source is disposed at once because nothing will ever pull it. The caller must not
        // use it afterwards.
        source.Dispose();
        return Start();
    }

    /// <inheritdoc />
    public bool IsPlaying(AudioVoiceHandle voice) => _voices.Contains(voice.Value);

    /// <inheritdoc />
    public void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters)
    {
    }

    /// <inheritdoc />
    public void StopVoice(AudioVoiceHandle voice) => _voices.Remove(voice.Value);

    /// <inheritdoc />
    public void StopAll() => _voices.Clear();

    /// <inheritdoc />
    public void Update() => _voices.Clear();

    AudioVoiceHandle Start()
    {
        var value = _nextHandle++;
        _voices.Add(value);
        // There is no voice limit here, so Play never throws for being full.
        return new(value);
    }

    /// <inheritdoc />
    public void Dispose() => _voices.Clear();
}
