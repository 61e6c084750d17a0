namespace FentaTec.Audio;

/// <summary>
/// What a voice is for, which is the only thing the mixer and the settings know about it.
/// </summary>
/// <remarks>
/// Each category has its own gain in <see cref="MixBuses" />, so it can be mixed on its own.
/// </remarks>
public enum SoundCategory
{
    /// <summary>World effects and any voice not otherwise classified. The default category for a new <see cref="VoiceParameters" />.</summary>
    Effects,

    /// <summary>Streamed music.</summary>
    Music,

    /// <summary>Voices flagged as speech — dispatch, comms, callouts.</summary>
    Speech,

    /// <summary>Background loops: engines, wind, building hum.</summary>
    Ambience,

    /// <summary>User interface sounds, mixed away from world effects.</summary>
    Interface,
}
