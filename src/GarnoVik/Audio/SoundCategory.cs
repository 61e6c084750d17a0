namespace GarnoVik.Audio;

/// <summary>
/// Sound categories, each with its own gain.
/// </summary>
public enum SoundCategory
{
    /// <summary>Sound effects.</summary>
    Effects,

    /// <summary>Music.</summary>
    Music,

    /// <summary>Speech.</summary>
    Speech,

    /// <summary>Ambience.</summary>
    Ambience,
}
