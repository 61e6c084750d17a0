using FentaTec.Core.Numerics;

namespace FentaTec.Audio;

/// <summary>
/// What a voice is doing: which channel it plays through, how loud, and where.
/// </summary>
/// <remarks>
/// <para>
/// <b>Position is opt-in.</b> A voice plays at the listener's position unless
/// <see cref="IsPositional"/> is set.
/// </para>
///
/// <example>
/// <code>
/// var speech = VoiceParameters.Default with { Category = SoundCategory.Speech };
/// var thud = VoiceParameters.Default with { Gain = 0.5f }.At(doorPosition, 1f, 50f);
/// </code>
/// </example>
/// </remarks>
public readonly record struct VoiceParameters
{
    /// <summary>Which channel this voice plays through; see <see cref="SoundCategory"/>.</summary>
    public SoundCategory Category { get; init; }

    /// <summary>Amplitude, clamped to `[0, 1]` at play time. 1 is unity.</summary>
    public float Gain { get; init; }

    /// <summary>Playback rate; 1 is no change. >1 raises pitch and shortens the sound; below 1 the opposite.</summary>
    public float Pitch { get; init; }

    /// <summary>Pan for a non-positional voice: -1 hard left, 0 centre, 1 hard right, clamped.</summary>
    public float Pan { get; init; }

    /// <summary>Whether <see cref="Position"/> is computed relative to the listener's <see cref="AudioListenerState.Position"/>. When false, pan and distance falloff are skipped and the sound plays at the listener's position.</summary>
    public bool IsPositional { get; init; }

    /// <summary>Where the source is in world space; only used when <see cref="IsPositional"/> is true.</summary>
    public Vector3d Position { get; init; }

    /// <summary>Velocity for Doppler; zero unless the source moves.</summary>
    public Vector3f Velocity { get; init; }

    /// <summary>
    /// Full gain up to this distance, falling off linearly toward <see cref="MaximumDistance"/>.
    /// </summary>
    public float MinimumDistance { get; init; }

    /// <summary>The distance at which the voice is inaudible.</summary>
    public float MaximumDistance { get; init; }

    /// <summary>Repeats the sound instead of playing it once; a stream loops only if its source can restart.</summary>
    public bool Looping { get; init; }

    /// <summary>
    /// Tie-break when no slot is free: a new voice takes the slot of the lowest-priority voice, if
    /// that one is lower than its own.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Gain 1, pitch 1, pan 0, non-positional, audible from 1 to 50.
    /// </summary>
    public static VoiceParameters Default => new()
    {
        Category = SoundCategory.Effects,
        Gain = 1f,
        Pitch = 1f,
        Pan = 0f,
        IsPositional = false,
        Position = Vector3d.Zero,
        Velocity = default,
        MinimumDistance = 1f,
        MaximumDistance = 50f,
        Looping = false,
        Priority = 0,
    };

    /// <summary>Copies these parameters with the positional fields set, switching the voice to positional.</summary>
    public VoiceParameters At(Vector3d position, float minimumDistance, float maximumDistance) => this with
    {
        IsPositional = true,
        Position = position,
        MinimumDistance = minimumDistance,
        MaximumDistance = maximumDistance,
    };
}
