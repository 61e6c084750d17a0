using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Numerics;

namespace FentaTec.Engine.Audio;

/// <summary>
/// The outcome of one `DefineSound` / `DefineGroup` / `DefineGraph` / `DefineTriggerOnce` call in a
/// `sounds.qvm` file: one entry in the global sound definition table.
/// </summary>
public sealed record SoundDefinition
{
    /// <summary>The number of points in a graph's gain and pitch envelopes</summary>
    public const int CurveSamples = 11;

    /// <summary>Gets the name the definition is registered and resolved under</summary>
    public required string Name { get; init; }
    /// <summary>Gets the bank key of the sound file the definition plays, empty for a group</summary>
    public required string BankKey { get; init; }
    /// <summary>Gets the definition kind -- sound / group / graph / trigger-once</summary>
    public required SoundDefinitionKind Kind { get; init; }
    /// <summary>Gets the `(x, y, z)` offset the distance falloff measures from</summary>
    public Vector3d Offset { get; init; }
    /// <summary>Gets the base linear gain</summary>
    public float Volume { get; init; } = 1f;
    /// <summary>Gets the minimum distance in metres</summary>
    public float MinimumDistanceMetres { get; init; }
    /// <summary>Gets the maximum distance in metres</summary>
    public float MaximumDistanceMetres { get; init; } = 1f;
    /// <summary>Gets the argument index the volume override is read from, `-1` for none</summary>
    public int VolumeParameterIndex { get; init; } = -1;
    /// <summary>Gets the argument index the pitch override is read from, `-1` for none</summary>
    public int PitchParameterIndex { get; init; } = -1;
    /// <summary>Gets the argument index the bank key override is read from, `-1` for none</summary>
    public int BankKeyParameterIndex { get; init; } = -1;
    /// <summary>Gets a value indicating whether the sound loops</summary>
    public bool Loop { get; init; }
    /// <summary>Gets the argument index a graph's pitch addition is read from, `-1` for none</summary>
    public int PitchAddParameterIndex { get; init; } = -1;
    /// <summary>Gets the argument index a trigger-once definition reads its trigger from, `-1` for none</summary>
    public int TriggerParameterIndex { get; init; } = -1;
    /// <summary>Gets the trigger-once definition's lifetime in seconds, `-1` when it carries none</summary>
    public float DurationSeconds { get; init; } = -1f;
    /// <summary>Gets a value indicating whether the trigger-once definition is inverted</summary>
    public bool Invert { get; init; }
    /// <summary>Gets the gain-envelope points, empty for a non-graph definition</summary>
    public IReadOnlyList<float> GainCurve { get; init; } = [];
    /// <summary>Gets the pitch-envelope points, empty for a non-graph definition</summary>
    public IReadOnlyList<float> PitchCurve { get; init; } = [];
    /// <summary>Gets the group's member sounds in the order the script lists them, empty otherwise</summary>
    public IReadOnlyList<SoundDefinition> Children { get; init; } = [];

    /// <summary>Gets a value indicating whether this definition plays one bank entry</summary>
    public bool IsPlayable => Kind == SoundDefinitionKind.Sound;

    /// <summary>Samples <paramref name="x"/> over an envelope: the first point at or below `0`, the last at or above `1`, and a linear interpolation between the nearest two points in between</summary>
    /// <param name="curve"><see cref="GainCurve"/> or <see cref="PitchCurve"/>; `1` when empty</param>
    public static float Sample(IReadOnlyList<float> curve, float x)
    {
        // A null curve throws here; only an empty one takes the neutral-gain path below.
        ArgumentNullException.ThrowIfNull(curve);

        // An empty envelope, as on every non-graph definition, samples as unity so callers can
        // multiply by it unconditionally.
        if (curve.Count == 0)
        {
            return 1f;
        }

        // Written as a negated comparison so a NaN position also lands on the first point instead
        // of reaching the index arithmetic.
        if (!(x > 0f))
        {
            return curve[0];
        }

        // Clamping at 1 keeps the scaled index below the last point, so the lower + 1 read below
        // stays in range.
        if (x >= 1f)
        {
            return curve[^1];
        }

        // Points are evenly spaced over [0, 1]. With the 11-point envelope and x = 0.25, scaled is
        // 2.5, lower is 2 and fraction is 0.5, giving the midpoint of points 2 and 3.
        var scaled = x * (curve.Count - 1);
        var lower = (int)scaled;
        var fraction = scaled - lower;

        return curve[lower] + ((curve[lower + 1] - curve[lower]) * fraction);
    }
}
