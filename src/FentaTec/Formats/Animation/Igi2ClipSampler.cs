using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Samples an IGI 2 animation at a time in milliseconds, interpolating between keys the way the
/// game does.
/// </summary>
public static class Igi2ClipSampler
{
    // Above this dot product the two rotations are blended linearly instead of slerped.
    public const double LinearDotThreshold = 0.99998999;

    /// <summary>The translation at a time, or zero where the track has no key at or before it.</summary>
    public static Vector3f SampleTranslation(IReadOnlyList<Igi2TranslationKey> track, int time)
    {
        // A null track throws; an empty one, or a time before its first key, gives zero.
        ArgumentNullException.ThrowIfNull(track);
        if (!TryFindSegment(track, time, key => key.Time, out int a, out double t))
        {
            return default;
        }

        Vector3f from = track[a].Translation;
        // Past the last key the pose holds at that key; there is no next interval to blend into.
        if (a + 1 >= track.Count)
        {
            return from;
        }

        Vector3f to = track[a + 1].Translation;
        // Linear blend done in double, then narrowed per axis. With from.X 2, to.X 6 and t 0.25
        // this gives 3.
        return new Vector3f(
            (float)(((to.X - from.X) * t) + from.X),
            (float)(((to.Y - from.Y) * t) + from.Y),
            (float)(((to.Z - from.Z) * t) + from.Z));
    }

    /// <summary>The rotation at a time, or the identity where the track has no key at or before it.</summary>
    /// <remarks>
    /// Between keys it is a slerp, or, when <paramref name="squad"/> is set, that slerp blended
    /// towards a slerp of the keys' tangents.
    /// </remarks>
    public static Quaternion32 SampleRotation(IReadOnlyList<Igi2RotationKey> track, int time, bool squad)
    {
        ArgumentNullException.ThrowIfNull(track);
        // Before the first key the rotation is the identity (0, 0, 0, 1), not the first key's
        // rotation.
        if (!TryFindSegment(track, time, key => key.Time, out int a, out double t))
        {
            return new Quaternion32(0, 0, 0, 1);
        }

        Igi2RotationKey from = track[a];
        if (a + 1 >= track.Count)
        {
            return from.Rotation;
        }

        Igi2RotationKey to = track[a + 1];
        Quaternion32 slerp = Slerp(from.Rotation, to.Rotation, t);
        if (!squad)
        {
            return slerp;
        }

        // The tangents' slerp pulls hardest midway through the interval and not at all at the keys.
        Quaternion32 control = Slerp(from.OutgoingTangent, to.IncomingTangent, t);
        // The weight 2t(1-t) is 0 at t 0 and t 1 and peaks at 0.5 when t is 0.5, so both ends
        // still meet the keys exactly.
        return Slerp(slerp, control, 2 * t * (1 - t));
    }

    /// <summary>The whole pose at a time, each bone's rotation into a slot and the translation returned.</summary>
    public static Vector3f Sample(Igi2AnimationClip clip, int time, bool squad, Span<Quaternion32> rotations)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // The span must match the bone count exactly, so a larger buffer is rejected as well as a
        // smaller one.
        if (rotations.Length != clip.BoneCount)
        {
            throw new ArgumentException(
                $"The clip has {clip.BoneCount} bones but {rotations.Length} rotations were given room.",
                nameof(rotations));
        }

        for (int bone = 0; bone < clip.BoneCount; bone++)
        {
            rotations[bone] = SampleRotation(clip.Rotations(bone), time, squad);
        }

        return SampleTranslation(clip.Translation, time);
    }

    /// <summary>
    /// The game's quaternion interpolation: a slerp normally, except where the two are nearly
    /// parallel, where it blends linearly.
    /// </summary>
    public static Quaternion32 Slerp(Quaternion32 from, Quaternion32 to, double t)
    {
        // The dot product in double, in the game's term order.
        double dot = (double)from.X * to.X + (double)from.Z * to.Z + (double)from.Y * to.Y + (double)to.W * from.W;
        // The positive test uses the double dot product, but the negative test and the arccosine
        // path use it narrowed to float, so both precisions take part.
        var dotSingle = (float)dot;

        double fromWeight, toWeight;
        if (dot > LinearDotThreshold)
        {
            fromWeight = 1 - t;
            toWeight = t;
        }
        else if (dotSingle < -LinearDotThreshold)
        {
            // The mirrored equivalent of the above, for the rotations the other way round.
            fromWeight = 1 - t;
            // Negating the target's weight blends towards -to, the same rotation by the shorter
            // path.
            toWeight = -t;
        }
        else
        {
            // The arccosine of the dot product's magnitude, by a polynomial approximation in the
            // square root rather than Math.Acos.
            double magnitude = Math.Abs(dotSingle);
            // The polynomial approximates the arccosine of the magnitude, giving about pi/2 at 0
            // and about 0 at 1.
            double half = Math.Sqrt(1 - magnitude) * ((((((magnitude * -0.018729299) + 0.074261002) * magnitude) - 0.21211439) * magnitude) + 1.5707288);

            double inverseSin = 1 / Math.Sin(half);
            // A negative dot flips the source's sign, so the blend takes the shorter arc.
            fromWeight = Math.Sin((1 - t) * half) * inverseSin * (dotSingle >= 0 ? 1 : -1);
            toWeight = Math.Sin(half * t) * inverseSin;
        }

        return new Quaternion32(
            (float)((fromWeight * from.X) + (toWeight * to.X)),
            (float)((fromWeight * from.Y) + (toWeight * to.Y)),
            (float)((fromWeight * from.Z) + (toWeight * to.Z)),
            (float)((toWeight * to.W) + (fromWeight * from.W)));
    }

    /// <summary>The key a sample lands on or before, and how far through the next interval it is.</summary>
    private static bool TryFindSegment<TKey>(
        IReadOnlyList<TKey> track,
        int time,
        Func<TKey, int> timeOf,
        out int index,
        out double t)
    {
        // One forward pass: the last key that is not later than the time.
        index = -1;
        // The scan stops at the first later key, so keys are taken to be in ascending time order;
        // with duplicate times the last of them wins.
        for (int i = 0; i < track.Count && timeOf(track[i]) <= time; i++)
        {
            index = i;
        }

        t = 0;
        if (index < 0)
        {
            return false;
        }

        if (index + 1 < track.Count)
        {
            int from = timeOf(track[index]);
            // Two keys with the same time make this a division by zero in double, giving infinity
            // or NaN rather than an exception.
            t = (double)(time - from) / (timeOf(track[index + 1]) - from);
        }

        return true;
    }
}
