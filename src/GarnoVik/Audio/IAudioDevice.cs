namespace GarnoVik.Audio;

/// <summary>
/// The audio device contract the rest of the engine plugs into.
/// </summary>
public interface IAudioDevice : IDisposable
{
    /// <summary>
    /// True when sound is actually reaching the output.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Number of simultaneously playable voices.
    /// </summary>
    int VoiceCount { get; }

    /// <summary>
    /// Number of voices currently in use.
    /// </summary>
    int ActiveVoiceCount { get; }

    /// <summary>
    /// Current listener (camera) state used for positional sound.
    /// </summary>
    AudioListenerState Listener { get; set; }

    /// <summary>
    /// Sets a per-category gain.
    /// </summary>
    void SetCategoryGain(SoundCategory category, float gain);

    /// <summary>
    /// Per-category gain, 0..1.
    /// </summary>
    float GetCategoryGain(SoundCategory category);

    /// <summary>
    /// Uploads a PCM buffer. The handle, not the buffer, is what voices
    /// reference, so several voices can share one buffer.
    /// </summary>
    AudioBufferHandle CreateBuffer(AudioFormat format, ReadOnlySpan<byte> pcm);

    /// <summary>
    /// Releases a buffer created by <see cref="CreateBuffer"/>.
    /// </summary>
    void DestroyBuffer(AudioBufferHandle buffer);

    /// <summary>
    /// Starts playing a buffer.
    /// </summary>
    AudioVoiceHandle Play(AudioBufferHandle buffer, in VoiceParameters parameters);

    /// <summary>
    /// Starts playing a streamed source.
    /// </summary>
    AudioVoiceHandle PlayStream(ISampleSource source, in VoiceParameters parameters);

    /// <summary>
    /// Whether a voice is still playing.
    /// </summary>
    bool IsPlaying(AudioVoiceHandle voice);

    /// <summary>
    /// Changes a playing voice's parameters in place.
    /// </summary>
    void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters);

    /// <summary>
    /// Stops a voice.
    /// </summary>
    void StopVoice(AudioVoiceHandle voice);

    /// <summary>
    /// Stops every voice.
    /// </summary>
    void StopAll();

    /// <summary>
    /// Pumps the device from the main loop.
    /// </summary>
    void Update();

    /// <summary>
    /// Applies a time-warp pitch and muffle. Does nothing by default.
    /// </summary>
    void SetTimeWarp(float pitch, float muffle)
    {
    }
}
