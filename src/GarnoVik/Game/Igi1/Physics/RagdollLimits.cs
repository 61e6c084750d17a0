using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using Vector3f = GarnoVik.Core.Numerics.Vector3f;

namespace GarnoVik.Game.Igi1.Physics;
public sealed class RagdollLimits
{
    /// <summary>
    /// Widens each measured limit by 50%.
    /// </summary>
    public const float Margin = 1.5f;

    /// <summary>
    /// Lower authored limit: 8 degrees.
    /// </summary>
    public const float MinimumSwing = 0.13962634f;

    /// <summary>
    /// Upper authored limit: 100 degrees.
    /// </summary>
    public const float MaximumSwing = 1.7453293f;

    /// <summary>
    /// Upper authored twist: 90 degrees.
    /// </summary>
    public const float MaximumTwist = 1.5707964f;

    /// <summary>
    /// The two arrays are indexed by bone and always have the same length.
    /// </summary>
    private readonly RagdollJointRange[] _ranges;
    /// <summary>
    /// False means the bone had no usable keys, so its range holds only fallbacks and TryGet
    /// reports it as missing.
    /// </summary>
    private readonly bool[] _measured;

    private RagdollLimits(RagdollJointRange[] ranges, bool[] measured)
    {
        _ranges = ranges;
        _measured = measured;
    }

    /// <summary>Gets the number of per-bone ranges.</summary>
    public int BoneCount => _ranges.Length;

    /// <summary>Gets the measured range of one bone.</summary>
    /// <param name="bone">Bone index.</param>
    /// <param name="range">Receives range.</param>
    /// <returns><see langword="true"/> on success.</returns>
    public bool TryGet(int bone, out RagdollJointRange range)
    {
        // Unmeasured bones fail the same way as out-of-range ones, so a caller cannot mistake a
        // fallback for a measurement.
        if (bone < 0 || bone >= _ranges.Length || !_measured[bone])
        {
            range = default;
            return false;
        }
        range = _ranges[bone];
        return true;
    }

    /// <summary>
    /// Measure: swing is the largest angle seen between the bone's current and rest twist axes; twist is relative axial spin about its rest twist axis.
    /// </summary>
    /// <param name="set">Rag-doll animation set.</param>
    /// <returns>Fixed ragdoll limits.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="set"/> was <see langword="null"/>.</exception>
    public static RagdollLimits Measure(BoneAnimationSet set)
    {
        System.ArgumentNullException.ThrowIfNull(set);
        var bones = set.Skeleton.BoneCount;
        var axes = new Vector3f[bones];
        var sums = new Vector3f[bones];
        var counts = new int[bones];
        // These start at zero, so the measured twist range always includes zero even if every key
        // twists the same way.
        var twistLow = new float[bones];
        var twistHigh = new float[bones];
        for (var i = 0; i < bones; i++)
        {
            var offset = Vector3f.Zero;
            var children = 0;
            for (var c = 0; c < bones; c++)
                if (set.Skeleton.Parents[c] == i) { offset += set.Skeleton.RestTranslations[c]; ++children; }

            // The rest twist axis points toward the average of the children's rest offsets. A leaf
            // bone, or one whose offsets cancel out, falls back to +Z.
            axes[i] = children > 0 && offset.LengthSquared > 0f ? offset.Normalized() : Vector3f.UnitZ;
        }

        var maximumSwing = new float[bones];
        foreach (var animation in set.Animations)
        {
            // Animations with more tracks than the skeleton has bones are cut down to the
            // skeleton's size.
            var count = Math.Min(animation.BoneCount, bones);
            for (var b = 0; b < count; b++)
                foreach (var key in animation.Rotations(b))
                {
                    var (twist, current) = Decompose(key.Rotation, axes[b]);
                    sums[b] += current;
                    twistLow[b] = MathF.Min(twistLow[b], twist);
                    twistHigh[b] = MathF.Max(twistHigh[b], twist);
                    ++counts[b];
                    // Swing is the angle between the current and rest twist axes, so it stays in 0
                    // to π. The clamp keeps Acos defined when rounding pushes the dot product
                    // slightly past ±1.
                    var dot = current.X * axes[b].X + current.Y * axes[b].Y + current.Z * axes[b].Z; var angle = MathF.Acos(Math.Clamp(dot, -1f, 1f)); maximumSwing[b] = MathF.Max(maximumSwing[b], angle);
                }
        }

        var centres = new Vector3f[bones];
        var measured = new bool[bones];
        for (var i = 0; i < bones; i++)
        {
            // A zero-length sum means the axes cancelled out and have no direction, so the bone is
            // treated as unmeasured.
            measured[i] = counts[i] > 0 && sums[i].LengthSquared > 0f;
            centres[i] = measured[i] ? sums[i].Normalized() : axes[i];
        }

        var ranges = new RagdollJointRange[bones];
        // Every bone gets a range, including unmeasured ones. Those end up with swing at
        // MinimumSwing and zero twist on both sides.
        for (var i = 0; i < bones; i++)
            ranges[i] = new RagdollJointRange(
                centres[i],
                Math.Clamp(maximumSwing[i] * Margin, MinimumSwing, MaximumSwing),
                Math.Clamp(twistLow[i] * Margin, -MaximumTwist, 0f),
                Math.Clamp(twistHigh[i] * Margin, 0f, MaximumTwist));

        return new RagdollLimits(ranges, measured);
    }

    /// <summary>
    /// Decomposes rotation into twist about the child's rest twist axis and the current twist axis; the joint limits deviation between them.
    /// </summary>
    /// <param name="rotation">Measured corpse rotation.</param>
    /// <param name="axis">Rest twist axis in the child's bone coordinates.</param>
    /// <returns>Signed twist angle and current twist axis.</returns>
    public static (float Twist, Vector3f Axis) Decompose(Quaternion32 rotation, Vector3f axis)
    {
        var unit = rotation.Normalized();
        var projection = unit.X*axis.X + unit.Y*axis.Y + unit.Z*axis.Z;
        // This is the twist angle of a swing-twist split, and it assumes axis is a unit vector.
        // Atan2 keeps the sign, so spins in either direction come out negative or positive.
        var twist = 2f * MathF.Atan2(projection, unit.W);
        // Brings the result back into -π to π, because doubling the half-angle can go past π when
        // W is negative.
        if (twist >  MathF.PI) twist -= 2f * MathF.PI;
        if (twist < -MathF.PI) twist += 2f * MathF.PI;

        var current = BonePose.ToMatrix(unit);
        var vector = new Vector3f(
            current.M11 * axis.X + current.M12 * axis.Y + current.M13 * axis.Z,
            current.M21 * axis.X + current.M22 * axis.Y + current.M23 * axis.Z,
            current.M31 * axis.X + current.M32 * axis.Y + current.M33 * axis.Z);
        // A zero-length result falls back to the rest axis so that the later Normalized call never
        // sees a zero vector.
        return (twist, vector.LengthSquared > 0f ? vector.Normalized() : axis);
    }
}
