namespace FentaTec.Audio;

/// <summary>
/// A player's label for one playing voice — a slot in the mixer.
/// 0 is reserved for "no handle".
/// </summary>
/// <remarks>
/// Voice handles do not depend on the game's catalog handles: the same sound
/// may be playing several times at once.
/// </remarks>
public readonly record struct AudioVoiceHandle(int Value)
{
    /// <summary>
    /// The default value, 0. It never names a playing voice.
    /// </summary>
    public static AudioVoiceHandle None => default;

    /// <summary>True for any non-zero value.</summary>
    public bool IsValidHandle => Value != 0;
}
