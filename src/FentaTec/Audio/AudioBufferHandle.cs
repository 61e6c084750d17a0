namespace FentaTec.Audio;

/// <summary>
/// A user-assigned label for an audio buffer, shared by every device and
/// source.
/// </summary>
/// <param name="Value">The catalog id. 0 is reserved for "no handle".</param>
public readonly record struct AudioBufferHandle(int Value)
{
    /// <summary>
    /// The default value, 0, so an unset field or a default struct reads as "no handle".
    /// </summary>
    public static AudioBufferHandle None => default;

    /// <summary>True for any non-zero value.</summary>
    public bool IsValidHandle => Value != 0;
}
