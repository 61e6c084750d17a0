using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Sound;

namespace GarnoVik.Engine.Audio;

/// <summary>One element of the <c>DefineSound</c> / <c>DefineGroup</c> / <c>DefineGraph</c> set.</summary>
/// <remarks>
/// Fields the script may leave unset keep the script's defaults: volume 1, the engine's distance
/// attenuation range, every parameter flag off. The <c>-1</c> parameter indices mean "no
/// parameter slot".
/// </remarks>
public sealed record SoundDefinition
{
    /// <summary>The number of samples in each of a graph's curves.</summary>
    public const int CurveSamples = 11;

    /// <summary>The <c>DefineSound</c> name the mission scripts refer to this sound by.</summary>
    public required string Name { get; init; }

    /// <summary>The bank key the file name and prefixes are derived from.</summary>
    public required string BankKey { get; init; }

    /// <summary>Whether this is a leaf, a group of elements, or a graph of curves.</summary>
    public required SoundDefinitionKind Kind { get; init; }

    /// <summary>The offset from the sound's owner, in the engine's world units.</summary>
    public Vector3d Offset { get; init; }

    /// <summary>The base volume, scaled by any volume parameter.</summary>
    public float Volume { get; init; } = 1f;

    /// <summary>The distance under which the sound is at full volume, in metres.</summary>
    public float MinimumDistanceMetres { get; init; } = 1f;

    /// <summary>The distance beyond which the sound is silent, in metres.</summary>
    public float MaximumDistanceMetres { get; init; } = 1f;

    /// <summary>THE GAIN PARAMETER: the index of the engine parameter the volume follows.</summary>
    public int VolumeParameterIndex { get; init; } = -1;

    /// <summary>THE PITCH PARAMETER: the index of the engine parameter the pitch follows.</summary>
    public int PitchParameterIndex { get; init; } = -1;

    /// <summary>The index of the engine parameter whose value picks the bank variant.</summary>
    public int BankKeyParameterIndex { get; init; } = -1;

    /// <summary>Whether the voice loops until it is stopped.</summary>
    public bool Loop { get; init; }

    /// <summary>THE PITCH-ADD PARAMETER of a graph.</summary>
    public int PitchAddParameterIndex { get; init; } = -1;

    /// <summary>The parameter whose change fires a one-shot.</summary>
    public int TriggerParameterIndex { get; init; } = -1;

    /// <summary>The play duration of a one-shot, in seconds; negative when unbounded.</summary>
    public float DurationSeconds { get; init; } = -1f;

    /// <summary>Whether a one-shot fires when its parameter falls rather than rises.</summary>
    public bool Invert { get; init; }

    /// <summary>THE GRAPH'S VOLUME CURVE — eleven samples.</summary>
    public IReadOnlyList<float> GainCurve { get; init; } = [];

    /// <summary>THE GRAPH'S PITCH CURVE — eleven samples.</summary>
    public IReadOnlyList<float> PitchCurve { get; init; } = [];

    /// <summary>The elements of a <see cref="SoundDefinitionKind.Group"/>, in the order they were added.</summary>
    public IReadOnlyList<SoundDefinition> Children { get; init; } = [];

    /// <summary>Whether this definition is a single playable voice rather than a container.</summary>
    public bool IsPlayable => Kind == SoundDefinitionKind.Sound;

    /// <summary>Samples a curve at a unit distance, clamping to its first and last sample.</summary>
    public static float Sample(IReadOnlyList<float> curve, float x)
    {
        // A null curve is a caller error rather than an empty one, so it throws instead of falling
        // through to the neutral value.
        ArgumentNullException.ThrowIfNull(curve);

        // An empty curve is the curve every non-graph definition carries, so returning 1 leaves
        // volume and pitch unscaled.
        if (curve.Count == 0)
        {
            return 1f;
        }

        // NaN fails every comparison, so without this test it would reach the cast below and index
        // with an unspecified value; it is pinned to the first sample like any distance at or
        // below zero.
        if (float.IsNaN(x) || x <= 0f)
        {
            return curve[0];
        }

        if (x >= 1f)
        {
            return curve[curve.Count - 1];
        }

        // With eleven samples, x = 0.37 gives position 3.7, index 3 and fraction 0.7, so the
        // result is 70% of the way from sample 3 to sample 4.
        float position = x * (curve.Count - 1);
        int index = (int)position;
        float fraction = position - index;

        // Float rounding can push x just under 1 to a position equal to the last index, and
        // without this guard index + 1 would read past the end.
        if (index + 1 >= curve.Count)
        {
            return curve[curve.Count - 1];
        }

        return curve[index] + ((curve[index + 1] - curve[index]) * fraction);
    }
}
