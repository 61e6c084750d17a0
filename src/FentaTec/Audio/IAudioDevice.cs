using FentaTec.Core.Numerics;

namespace FentaTec.Audio;

/// <summary>
/// The surface the rest of the engine hears audio through.
/// </summary>
/// <remarks>
/// <para>
/// One instance per application. The device owns the mixer signal and the voice table;
/// callers hold only opaque handles.
/// </para>
/// <para>
/// Every method is safe from the thread that calls it; the backend's internal mixer thread
/// is its own affair and never reaches into callers' objects.
/// </para>
/// </remarks>
public interface IAudioDevice : IDisposable
{
    /// <summary>False for <see cref="NullAudioDevice"/> or when the host refused to open.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// How many voices the device can play at once.
    /// </summary>
    int VoiceCount { get; }

    /// <summary>Voices playing at this instant.</summary>
    int ActiveVoiceCount { get; }

    /// <summary>Where the player is, as of the next update.</summary>
    AudioListenerState Listener { get; set; }

    /// <summary>
    /// Sets a channel's gain. <paramref name="gain"/> is already the curve lookup — the device does
    /// not read the volume CVars itself.
    /// </summary>
    void SetCategoryGain(SoundCategory category, float gain);
    /// <summary>
    /// Returns the gain as stored after the device's own clamping, which is not always the value
    /// that was passed to SetCategoryGain.
    /// </summary>
    float GetCategoryGain(SoundCategory category);

    /// <summary>
    /// The handle names the device's copy of the samples. Issued handles are never zero, so
    /// AudioBufferHandle.None cannot collide with a real buffer.
    /// </summary>
    AudioBufferHandle CreateBuffer(AudioFormat format, ReadOnlySpan<byte> pcm);
    /// <summary>
    /// After this call the handle is no longer valid. Voices that are already playing the buffer
    /// keep whatever the backend gave them.
    /// </summary>
    void DestroyBuffer(AudioBufferHandle buffer);

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="buffer" /> is not a handle this device issued (including <see cref="AudioBufferHandle.None"/>).</exception>
    /// <exception cref="InvalidOperationException">Every voice is playing and none is quieter than <c>parameters.Priority</c>.</exception>
    AudioVoiceHandle Play(AudioBufferHandle buffer, in VoiceParameters parameters);

    /// <summary>
    /// Plays decoded audio as it is pulled.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The device drains <paramref name="source"/> from its mixer thread, so the source must be
    /// safe to call from there — a decoder used nowhere else, or a buffer filled by another thread.
    /// </para>
    /// <para>
    /// An implementation may buffer ahead of <paramref name="source"/>: settings and priority are
    /// read at play time, so changes made while audio is pulled ahead take effect late. The voice
    /// keeps <paramref name="source"/> for its lifetime — dispose it only after the voice finishes
    /// or is stopped.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="source" /> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="source" />'s format — sample rate, channel count, or sample width — is outside this device's supported range.</exception>
    /// <exception cref="InvalidOperationException">Every voice is playing and none is quieter than <c>parameters.Priority</c>.</exception>
    AudioVoiceHandle PlayStream(ISampleSource source, in VoiceParameters parameters);

    /// <summary>
    /// A handle goes stale once its voice is recycled, so this returns false after a stop, a drain
    /// or a steal.
    /// </summary>
    bool IsPlaying(AudioVoiceHandle voice);
    /// <summary>
    /// A stale handle is ignored rather than rejected, because the voice may have finished between
    /// the check and the call.
    /// </summary>
    void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters);
    void StopVoice(AudioVoiceHandle voice);
    /// <summary>
    /// Streamed sources owned by the stopped voices are disposed along with them.
    /// </summary>
    void StopAll();

    /// <summary>
    /// Opens the capture device at <paramref name="sampleRate"/>. Null when unavailable.
    /// </summary>
    IMicrophone? OpenMicrophone(int sampleRate) => null;

    /// <summary>
    /// Applies pending changes. Call from one thread only — the engine's update thread.
    /// </summary>
    void Update();

    /// <summary>
    /// Sets the time-warp limiter's pitch bound and muffle depth. Does nothing unless the backend
    /// supports it.
    /// </summary>
    void SetTimeWarp(float pitch, float muffle) { }
}
