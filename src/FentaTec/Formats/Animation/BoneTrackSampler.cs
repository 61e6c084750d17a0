using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Samples a bone track between its keys.
/// </summary>
public static class BoneTrackSampler
{
    /// <summary>The position a translation track gives at a time on the track's clock.</summary>
    /// <remarks>
    /// An empty track gives zero. Before the first key the first key holds and after the last the
    /// last. Between two keys it is a straight blend, or, with <paramref name="spline"/>, the cubic
    /// Hermite curve through the two keys whose slopes are the first key's outgoing and the second
    /// key's incoming tangent; the tangents are rates per unit of the clock, so they are scaled by
    /// the length of the interval.
    /// </remarks>
    /// <param name="keys">The track, in ascending time.</param>
    /// <param name="time">The time on the track's clock.</param>
    /// <param name="spline">Whether to follow the keys' tangents between keys.</param>
    public static Vector3f Sample(ReadOnlySpan<BoneTranslationKey> keys, float time, bool spline = true)
    {
        if (keys.Length == 0)
        {
            return default;
        }

        // The last key not later than the time; -1 when the time is before every key.
        int index = -1;
        while (index + 1 < keys.Length && keys[index + 1].Time <= time)
        {
            index++;
        }

        if (index < 0)
        {
            return keys[0].Position;
        }

        if (index + 1 >= keys.Length)
        {
            return keys[index].Position;
        }

        BoneTranslationKey from = keys[index];
        BoneTranslationKey to = keys[index + 1];
        float span = to.Time - from.Time;
        if (span <= 0)
        {
            return from.Position;
        }

        float s = (time - from.Time) / span;
        if (!spline)
        {
            return Add(Scale(from.Position, 1 - s), Scale(to.Position, s));
        }

        // The Hermite basis: each is 1 or 0 at the ends, so the curve meets both keys.
        float s2 = s * s;
        float s3 = s2 * s;
        float startWeight = 2 * s3 - 3 * s2 + 1;
        float endWeight = 3 * s2 - 2 * s3;
        float outWeight = (s3 - 2 * s2 + s) * span;
        float inWeight = (s3 - s2) * span;
        return Add(
            Add(Scale(from.Position, startWeight), Scale(from.OutTangent, outWeight)),
            Add(Scale(to.Position, endWeight), Scale(to.InTangent, inWeight)));
    }


    /// <summary>
    /// Component-wise scaling of a translation by a weight.
    /// </summary>
    private static Vector3f Scale(Vector3f value, float factor)
    {
        return new(value.X * factor, value.Y * factor, value.Z * factor);
    }

    private static Vector3f Add(Vector3f left, Vector3f right)
    {
        return new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    }
}
