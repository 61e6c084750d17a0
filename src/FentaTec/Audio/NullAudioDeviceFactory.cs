using FentaTec.Core.Diagnostics;

namespace FentaTec.Audio;

/// <summary>
/// The inert backend's factory. Opening cannot fail, which is why this is the last member of
/// every chain.
/// </summary>
public sealed class NullAudioDeviceFactory : IAudioDeviceFactory
{
    /// <summary>
    /// The factory the engine uses when no other backend is available — headless, scripting, and tests.
    /// </summary>
    public static readonly NullAudioDeviceFactory Instance = new();

    /// <inheritdoc />
    /// <returns>A <see cref="NullAudioDevice"/> that accepts and discards everything played through it.</returns>
    public IAudioDevice Open(AudioDeviceOptions options, IFentaTecLogger logger) => new NullAudioDevice();
}
