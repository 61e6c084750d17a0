namespace FentaTec.Audio;

/// <summary>
/// Reads what the player says. Opened from the audio device.
/// </summary>
public interface IMicrophone : IDisposable
{
    /// <summary>The rate the microphone captures at, as requested at open.</summary>
    int SampleRate { get; }

    /// <summary>Fills <paramref name="destination"/> and returns how many samples were written.</summary>
    int Read(Span<short> destination);
}
