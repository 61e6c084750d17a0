using GarnoVik.Core.Numerics;

namespace GarnoVik.Audio;

/// <summary>
/// A listener-relative positional model: the gain and pan a voice takes from
/// its place relative to the listener.
/// </summary>
public static class VanillaSpatialiser
{
    /// <summary>
    /// The gain and pan a positional voice takes from its place relative to the
    /// listener.
    /// </summary>
    public static (float Gain, float Pan) Spatialise(in VoiceParameters parameters, in AudioListenerState listener)
    {
        if (!parameters.IsPositional)
        {
            // Non-positional voices take their own gain and pan, clamped, with no distance
            // applied.
            return (Math.Clamp(parameters.Gain, 0f, 1f), Math.Clamp(parameters.Pan, -1f, 1f));
        }

        Vector3d delta = parameters.Position - listener.Position;
        double distance = delta.Length;

        return (
            DistanceGain(parameters.Gain, distance, parameters.MinimumDistance, parameters.MaximumDistance),
            Pan(delta, distance, parameters.MinimumDistance, parameters.MaximumDistance, listener));
    }

    /// <summary>
    /// The linear distance rolloff between the minimum and maximum distance.
    /// </summary>
    public static float DistanceGain(float gain, double distance, float minimumDistance, float maximumDistance)
    {
        // The maximum is tested first, so when the minimum exceeds the maximum, a voice beyond the
        // maximum is still silent.
        if (distance > maximumDistance)
        {
            return 0f;
        }

        if (distance < minimumDistance)
        {
            return gain;
        }

        double span = maximumDistance - minimumDistance;
        // Equal distances leave no span. A voice exactly at that distance is silent, which also
        // avoids dividing by zero.
        if (span <= 0)
        {
            return 0f;
        }

        // With min 1, max 50 and distance 25.5, this gives 1 - 24.5/49 = 0.5 times the gain.
        float attenuation = (float)(1.0 - ((distance - minimumDistance) / span)) * gain;

        return attenuation < 0 ? 0f : Math.Min(attenuation, 1f);
    }

    /// <summary>
    /// The stereo pan: the listener-relative x of the source over the sum of
    /// the minimum and maximum distance.
    /// </summary>
    public static float Pan(Vector3d delta, double distance, float minimumDistance, float maximumDistance, in AudioListenerState listener)
    {
        // A source at the listener's position sits in the centre.
        if (distance <= 0)
        {
            return 0f;
        }

        // The offset is divided by min + max rather than by the distance. With 1 and 50, an x of
        // 25.5 pans to 0.5.
        float range = minimumDistance + maximumDistance;
        if (range <= 0)
        {
            return 0f;
        }

        Vector3d relative = listener.Orientation.Transform(delta);

        return Math.Clamp((float)(relative.X / range), -1f, 1f);
    }

    /// <summary>
    /// Clamps a playback ratio into 0.5..2; NaN becomes 1.
    /// </summary>
    public static float ClampPitch(float pitch) =>
        float.IsNaN(pitch) ? 1f : Math.Clamp(pitch, 0.5f, 2f);
}
