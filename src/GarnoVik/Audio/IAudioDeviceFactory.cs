using GarnoVik.Core.Diagnostics;

namespace GarnoVik.Audio;

/// <summary>
/// Opens the process's audio device.
/// </summary>
public interface IAudioDeviceFactory
{
    /// <summary>
    /// Opens the device for these options.
    /// </summary>
    /// <param name="options">The device selection.</param>
    /// <param name="logger">Receives diagnostic notices.</param>
    IAudioDevice Open(AudioDeviceOptions options, IGarnoVikLogger logger);
}
