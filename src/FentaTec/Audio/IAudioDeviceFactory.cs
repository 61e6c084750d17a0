using FentaTec.Core.Diagnostics;

namespace FentaTec.Audio;

/// <summary>
/// Opens one audio backend.
/// </summary>
public interface IAudioDeviceFactory
{
    /// <summary>Asks one backend for an <see cref="IAudioDevice" />, or <see langword="null"/> when it is not available — no device, assembly missing, or not this platform.</summary>
    /// <param name="options">The session's voice budget and volume settings.</param>
    /// <param name="logger">Where the backend's diagnostics go.</param>
    IAudioDevice? Open(AudioDeviceOptions options, IFentaTecLogger logger);
}
