using FentaTec.Core.Diagnostics;
using Silk.NET.OpenAL;

namespace FentaTec.Audio.OpenAL;

/// <summary>Opens the OpenAL device driving the 3D voice layer.</summary>
public sealed class OpenAlAudioDeviceFactory : IAudioDeviceFactory
{
    /// <summary>The shared factory instance.</summary>
    public static readonly OpenAlAudioDeviceFactory Instance = new();

    /// <inheritdoc />
    public IAudioDevice Open(AudioDeviceOptions options, IFentaTecLogger logger) => new OpenAlAudioDevice(options, logger);
}
