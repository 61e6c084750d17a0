using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Audio;

/// <summary>
/// The arithmetic of vanilla's panning and volume falloff, shared by the one panner and every
/// other platform's.
/// </summary>
/// <remarks>
/// <para>
/// It is static so the deterministic tests can check it without a device, and so the two panning
/// paths cannot drift apart.
/// </para>
///
/// <example>
/// <code>
/// (float gain, float pan) = VanillaSpatialiser.Spatialise(parameters, listener);
/// </code>
/// </example>
/// </remarks>
public static class VanillaSpatialiser
{
    /// <summary>What one voice should be doing right now.</summary>
    /// <remarks>
    /// <para>
    /// A non-positional voice is passed through, its gain and pan clamped.
    /// </para>
    /// <para>
    /// A voice at exactly the listener's position pans to the centre.
    /// </para>
    /// </remarks>
    public static (float Gain, float Pan) Spatialise(in VoiceParameters parameters, in AudioListenerState listener)
    {
        // A non-positional voice skips distance and orientation entirely, so Position and the
        // distances are ignored.
        if (!parameters.IsPositional) return (Math.Clamp(parameters.Gain, 0f, 1f), Math.Clamp(parameters.Pan, -1f, 1f));

        Vector3d delta = parameters.Position - listener.Position;
        var distance = delta.Length;

        // The gain returned here is the voice's own gain only. Channel gain is applied later, in
        // MixBuses.Level.
        return (DistanceGain(parameters.Gain, distance, parameters.MinimumDistance, parameters.MaximumDistance),
                Pan(delta, distance, parameters.MinimumDistance, parameters.MaximumDistance, listener));
    }

    /// <summary>
    /// Linear falloff between the two distances, silent beyond the maximum.
    /// </summary>
    public static float DistanceGain(float gain, double distance, float minimumDistance, float maximumDistance)
    {
        // The maximum is checked first, so a voice beyond it is silent even if the minimum is
        // larger than the maximum.
        if (distance > maximumDistance) return 0f;
        if (distance < minimumDistance) return gain;

        // A zero-width range (min == max) is silent past that point rather than a 0/0.
        var span = maximumDistance - minimumDistance;
        if (span <= 0) return 0f;

        // This is a linear falloff. With min 1, max 50, distance 25.5 and gain 1, it gives 1 -
        // 24.5/49 = 0.5.
        var falloff = (float)(1 - (distance - minimumDistance) / span) * gain;
        return falloff < 0 ? 0 : Math.Min(falloff, 1f);
    }

    /// <summary>
    /// The angle term, on the listener-relative delta.
    /// </summary>
    public static float Pan(Vector3d delta, double distance, float minimumDistance, float maximumDistance, in AudioListenerState listener)
    {
        // A source at zero distance has no direction, so it is centred instead of producing a NaN.
        if (distance <= 0) return 0f;

        var divisor = minimumDistance + maximumDistance;
        if (divisor <= 0) return 0f;

        var relative = listener.Orientation.Transform(delta);
        // Pan uses only the listener-relative X offset, scaled by min + max. With min 1 and max
        // 50, an offset of 25.5 to the right gives pan 0.5.
        return Math.Clamp((float)(relative.X / divisor), -1f, 1f);
    }

    /// <summary>Pitch is bounded to `[0.5, 2]`; NaN is no change.</summary>
    public static float ClampPitch(float pitch) => float.IsNaN(pitch) ? 1f : Math.Clamp(pitch, 0.5f, 2f);
}
