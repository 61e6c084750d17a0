namespace GarnoVik.Audio;

/// <summary>
/// Named playback profiles.
/// </summary>
public enum AudioProfile
{
    /// <summary>
    /// Leaves every setting as it stands.
    /// </summary>
    Custom,

    /// <summary>
    /// The original engine's behaviour.
    /// </summary>
    Vanilla,

    /// <summary>
    /// Behaviour beyond the original engine's.
    /// </summary>
    Enhanced,
}
