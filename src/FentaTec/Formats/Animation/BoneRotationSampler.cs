using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Spherical interpolation and blending between two bone rotations.
/// </summary>
public static class BoneRotationSampler
{

    /// <summary>
    /// The angle, in radians, below which <see cref="Slerp"/> blends the two rotations
    /// linearly instead of dividing by the sine of an angle too small: 0.01f.
    /// </summary>
    public const float MinimumSlerpAngle = 0.01f;

    /// <summary>
    /// The blend weight at or below which <see cref="Blend"/> returns the
    /// second rotation unblended: 0.001f.
    /// </summary>
    public const float BlendLowerCutoff = 0.001f;

    /// <summary>
    /// The blend weight at or above which <see cref="Blend"/> returns the first
    /// rotation unblended: 0.999f.
    /// </summary>
    public const float BlendUpperCutoff = 0.999f;

    /// <summary>The rotation a bone's track gives at a time on the track's clock.</summary>
    /// <remarks>
    /// An empty track is a bone that does not move and gives the identity. A cyclic track takes
    /// the time round by <paramref name="duration"/> first; before the first key the first key
    /// holds and after the last the last. Between two keys it is a <see cref="Slerp"/>, or, with
    /// <paramref name="spline"/>, that slerp drawn towards a slerp of the outgoing handle of the
    /// first key and the incoming handle of the second, by <c>2s(1 - s)</c>, so both ends still
    /// meet the keys.
    /// </remarks>
    /// <param name="keys"> The track, in ascending time.</param>
    /// <param name="time"> The time on the track's clock.</param>
    /// <param name="duration"> The animation's length on the same clock.</param>
    /// <param name="cyclic"> Whether the animation loops.</param>
    /// <param name="spline"> Whether to follow the keys' spline handles between keys.</param>
    public static Quaternion32 Sample(ReadOnlySpan<BoneRotationKey> keys, float time, float duration, bool cyclic, bool spline = true)
    {
        if (keys.Length == 0)
        {
            return Quaternion32.Identity;
        }
        if (cyclic && duration > 0)
        {
            // The remainder keeps the sign of the time, so a negative time is carried up once more.
            time %= duration;
            if (time < 0)
            {
                time += duration;
            }
        }
        // The last key not later than the time; -1 when the time is before every key.
        int index = -1;
        while (index + 1 < keys.Length && keys[index + 1].Time <= time)
        {
            index++;
        }
        if (index < 0)
        {
            return keys[0].Rotation;
        }
        if (index + 1 >= keys.Length)
        {
            return keys[index].Rotation;
        }
        BoneRotationKey from = keys[index];
        BoneRotationKey to = keys[index + 1];
        float span = to.Time - from.Time;
        float s = span > 0 ? (time - from.Time) / span : 0;
        Quaternion32 rotation = Slerp(from.Rotation, to.Rotation, s);
        if (!spline)
        {
            return rotation;
        }
        Quaternion32 handles = Slerp(from.OutTangent, to.InTangent, s);
        return Slerp(rotation, handles, 2 * s * (1 - s));
    }

    /// <summary>The rotation a <paramref name="s"/> of the way along the shortest arc from one to another.</summary>
    /// <remarks>
    /// When the angle between the two is below <see cref="MinimumSlerpAngle"/>, the linear weights
    /// stand in for the spherical ones. The shorter arc is taken, so the result never travels more
    /// than half way round.
    /// </remarks>
    /// <param name="from"> The rotation being blended from.</param>
    /// <param name="to"> The rotation being blended towards.</param>
    /// <param name="s"> The fraction of the way, in [0 1].</param>
    public static Quaternion32 Slerp(Quaternion32 from, Quaternion32 to, float s)
    {
        // A dot product of 1 means the same rotation, -1 the same orientation negated; anything
        // else lies between.
        float dot = from.X * to.X + from.Y * to.Y + from.Z * to.Z + from.W * to.W;
        if (dot < 0)
        {
            // Travel the shorter arc: the two represent the same orientation negated.
            to = new Quaternion32(-to.X, -to.Y, -to.Z, -to.W);
            dot = -dot;
        }
        // Rounding can push the dot of two unit rotations just past 1, where Acos would return
        // NaN; the clamp keeps the angle at 0 instead.
        float angle = MathF.Acos(Math.Clamp(dot, -1, 1));
        // A zero angle would divide by Sin(0) below, so the first rotation is returned unchanged.
        if (angle == 0)
        {
            return from;
        }
        float a, b;
        // Near zero, 1 / Sin(angle) grows large and loses precision, so the linear weights take
        // over below 0.01 radians.
        if (angle >= MinimumSlerpAngle)
        {
            float reciprocal = 1 / MathF.Sin(angle);
            // Sin((1 - s) * angle) / Sin(angle): at s = 0 this is 1 and at s = 1 it is 0, so the
            // ends return the inputs exactly.
            a = MathF.Sin(angle - angle * s) * reciprocal;
            b = MathF.Sin(angle * s) * reciprocal;
        }
        else
        {
            // The linear weights are not renormalised, so for tiny angles the result is only close
            // to unit length.
            a = 1 - s;
            b = s;
        }
        // The result is not normalised; its length follows from the weights and the inputs' own
        // lengths.
        return new Quaternion32(
            from.X * a + to.X * b,
            from.Y * a + to.Y * b,
            from.Z * a + to.Z * b,
            from.W * a + to.W * b);
    }

    /// <summary>The rotation blended between two: <paramref name="weight"/> is the weight of <paramref name="first"/>.</summary>
    /// <remarks>
    /// A weight of 0.001f or less returns <paramref name="second"/> unblended, and 0.999f or more
    /// returns <paramref name="first"/>. Otherwise <paramref name="first"/> is slerped towards
    /// <paramref name="second"/> by one less the weight.
    /// </remarks>
    /// <param name="first"> The rotation the weight belongs to.</param>
    /// <param name="second"> The other rotation.</param>
    /// <param name="weight"> The weight of <paramref name="first"/>, in [0 1].</param>
    public static Quaternion32 Blend(Quaternion32 first, Quaternion32 second, float weight)
    {
        // Weights near either end skip the slerp; e.g. a weight of 0.0005 returns the second
        // rotation as it is.
        if (weight <= BlendLowerCutoff)
        {
            return second;
        }
        if (weight >= BlendUpperCutoff)
        {
            return first;
        }
        // The weight belongs to the first rotation, so the slerp fraction towards the second is
        // its complement: a weight of 0.7 slerps 0.3 of the way.
        return Slerp(first, second, 1 - weight);
    }
}
