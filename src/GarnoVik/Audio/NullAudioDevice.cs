namespace GarnoVik.Audio;

/// <summary>
/// A device that accepts everything and makes no sound.
/// </summary>
/// <remarks>
/// If the device cannot open, the game runs on this rather than refusing to
/// start.
/// </remarks>
public sealed class NullAudioDevice : IAudioDevice
{
    /// <summary>
    /// A shared instance.
    /// </summary>
    public static readonly NullAudioDevice Instance = new();

    private readonly MixBuses _buses = new();
    private readonly HashSet<int> _voices = [];
    /// <summary>
    /// Buffer and voice handles draw from one counter starting at 1, so no value is issued twice.
    /// </summary>
    private int _nextHandle = 1;

    /// <inheritdoc/>
    public bool IsAvailable => false;

    /// <inheritdoc/>
    public int VoiceCount => 32;

    /// <inheritdoc/>
    public int ActiveVoiceCount => _voices.Count;

    /// <inheritdoc/>
    public AudioListenerState Listener { get; set; } = AudioListenerState.Default;

    /// <inheritdoc/>
    public void SetCategoryGain(SoundCategory category, float gain) => _buses.Set(category, gain);

    /// <inheritdoc/>
    public float GetCategoryGain(SoundCategory category) => _buses.Get(category);

    /// <inheritdoc/>
    public AudioBufferHandle CreateBuffer(AudioFormat format, ReadOnlySpan<byte> pcm)
    {
        // The format is still validated, so an invalid format throws even though nothing is
        // uploaded.
        format.Validate();

        return new AudioBufferHandle(_nextHandle++);
    }

    /// <inheritdoc/>
    public void DestroyBuffer(AudioBufferHandle buffer)
    {
    }

    /// <inheritdoc/>
    public AudioVoiceHandle Play(AudioBufferHandle buffer, in VoiceParameters parameters) => Start();

    /// <inheritdoc/>
    public AudioVoiceHandle PlayStream(ISampleSource source, in VoiceParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The device takes the stream and disposes it at once, since nothing will ever read it.
        source.Dispose();

        return Start();
    }

    /// <inheritdoc/>
    public bool IsPlaying(AudioVoiceHandle voice) => _voices.Contains(voice.Value);

    /// <inheritdoc/>
    public void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters)
    {
    }

    /// <inheritdoc/>
    public void StopVoice(AudioVoiceHandle voice) => _voices.Remove(voice.Value);

    /// <inheritdoc/>
    public void StopAll() => _voices.Clear();

    /// <inheritdoc/>
    public void Update() => _voices.Clear();

    /// <inheritdoc/>
    public void Dispose() => _voices.Clear();

    private AudioVoiceHandle Start()
    {
        int handle = _nextHandle++;
        _voices.Add(handle);

        return new AudioVoiceHandle(handle);
    }
}
