using GarnoVik.Core.Diagnostics;

namespace GarnoVik.Audio;

/// <summary>A device factory that ignores configuration and hands back a new
/// null device.</summary>
public sealed class NullAudioDeviceFactory : IAudioDeviceFactory
{
    /// <summary>The shared factory.</summary>
    public static readonly NullAudioDeviceFactory Instance = new NullAudioDeviceFactory();

    /// <inheritdoc />
    public IAudioDevice Open(AudioDeviceOptions options, IGarnoVikLogger logger) =>
        new NullAudioDevice();
}
