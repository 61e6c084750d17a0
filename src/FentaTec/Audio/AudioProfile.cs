namespace FentaTec.Audio;

/// <summary>
/// Which recovery the engine runs.
/// </summary>
public enum AudioProfile
{
    /// <summary>The vanilla engine's own logic, ported.</summary>
    Vanilla = 1,

    /// <summary>The enhanced time-flow handling.</summary>
    Enhanced = 2,

    /// <summary>Set when a caller has changed the settings this profile drives.</summary>
    Custom = 0,
}
