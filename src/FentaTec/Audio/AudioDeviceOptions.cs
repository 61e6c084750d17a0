using FentaTec.Core.Configuration;

namespace FentaTec.Audio;

/// <summary>
/// Options fixed at device creation — how many voices the mixer runs, the
/// rate it mixes at, and the spatialisation.
/// </summary>
/// <remarks>
/// CVars: <c>snd_voices</c> caps the voice count (the original's is 32),
/// <c>snd_rate</c> the mix rate (the original's is 22050), <c>snd_3d</c>
/// spatialisation, and <c>snd_reverse_stereo</c> swaps the output channels.
/// </remarks>
public readonly record struct AudioDeviceOptions
{
    /// <summary>How many voices the mixer runs. The original's limit is 32.</summary>
    public int VoiceCount { get; init; }

    /// <summary>The output rate in hertz.</summary>
    public int SampleRate { get; init; }

    /// <summary>True to position sounds in 3D; false to reproduce the original's flat pan.</summary>
    public bool Spatial { get; init; }

    /// <summary>True to swap the left and right output channels.</summary>
    public bool ReverseStereo { get; init; }

    /// <summary>
    /// The audio as the original game presented it: 32 voices at 22050 Hz
    /// and a flat pan. Use this to hear it as it was.
    /// </summary>
    public static AudioDeviceOptions Vanilla => new()
    {
        VoiceCount = 32,
        SampleRate = 22050,
        Spatial = false,
        ReverseStereo = false
    };

    /// <summary>
    /// The enhanced profile. It must match the values AudioCVars.Apply sets for
    /// AudioProfile.Enhanced.
    /// </summary>
    public static AudioDeviceOptions Default => new()
    {
        VoiceCount = 64,
        SampleRate = 48000,
        Spatial = true,
        ReverseStereo = false
    };

    /// <summary>The session's current variables, for the game wiring.</summary>
    public static AudioDeviceOptions FromCVars() => new()
    {
        VoiceCount = AudioCVars.Voices.Value,
        SampleRate = AudioCVars.SampleRate.Value,
        Spatial = AudioCVars.Spatial.Value,
        ReverseStereo = AudioCVars.ReverseStereo.Value
    };
}
