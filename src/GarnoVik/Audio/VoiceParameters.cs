using GarnoVik.Core.Numerics;

namespace GarnoVik.Audio;

/// <summary>
/// Playback parameters for one voice.
/// </summary>
public readonly record struct VoiceParameters
{
    /// <summary>
    /// The category the voice belongs to, which selects its gain bus.
    /// </summary>
    public SoundCategory Category { get; init; }

    /// <summary>
    /// Gain multiplier, 0..1.
    /// </summary>
    public float Gain { get; init; }

    /// <summary>
    /// Playback pitch, 1.0 is unaffected.
    /// </summary>
    public float Pitch { get; init; }

    /// <summary>
    /// Stereo pan, -1 left to 1 right, used when the voice is not positional.
    /// </summary>
    public float Pan { get; init; }

    /// <summary>
    /// Whether the voice is placed in the world relative to the listener.
    /// </summary>
    public bool IsPositional { get; init; }

    /// <summary>
    /// World position when <see cref="IsPositional"/>.
    /// </summary>
    public Vector3d Position { get; init; }

    /// <summary>
    /// World velocity in units per second.
    /// </summary>
    public Vector3f Velocity { get; init; }

    /// <summary>
    /// Distance at which falloff begins.
    /// </summary>
    public float MinimumDistance { get; init; }

    /// <summary>
    /// Distance at which the voice is inaudible.
    /// </summary>
    public float MaximumDistance { get; init; }

    /// <summary>
    /// Whether playback loops.
    /// </summary>
    public bool Looping { get; init; }

    /// <summary>
    /// Voice-steal priority, 0 lowest.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Non-positional voice parameters with default values.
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

    /// <summary>
    /// Returns a copy that is positional at the given location.
    /// </summary>
    public VoiceParameters At(Vector3d position, float minimumDistance, float maximumDistance) => this with
    {
        IsPositional = true,
        Position = position,
        MinimumDistance = minimumDistance,
        MaximumDistance = maximumDistance,
    };
}
