using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// The bones one skeleton takes when each of them carries its own rotation: the
/// worldspace matrix and location they compose to, ready to hang geometry on.
/// </summary>
/// <remarks>
/// Each bone's local rotation is a quaternion, expanded into one rotation
/// matrix for the bone.
/// </remarks>
public sealed class BonePose
{
    private readonly Matrix3f[] _rotations;
    private readonly Vector3f[] _positions;
    private readonly int[] _parents;

    private BonePose(Matrix3f[] rotations, Vector3f[] positions, int[] parents)
    {
        _rotations = rotations;
        _positions = positions;
        _parents = parents;
    }

    /// <summary>
    /// Builds a pose from worldspace bones, one rotation, location and parent
    /// for each.
    /// </summary>
    public static BonePose FromBones(
        ReadOnlySpan<Matrix3f> rotations,
        ReadOnlySpan<Vector3f> positions,
        ReadOnlySpan<int> parents)
    {
        if (positions.Length != rotations.Length || parents.Length != rotations.Length)
        {
            throw new ArgumentException("One rotation, position and parent per bone.", nameof(positions));
        }

        // The inputs are copied, so later changes by the caller do not alter the pose.
        return new BonePose(rotations.ToArray(), positions.ToArray(), parents.ToArray());
    }

    /// <summary>The worldspace rotation of every bone.</summary>
    public ReadOnlySpan<Matrix3f> Rotations => _rotations;

    /// <summary>Where each bone hangs, in worldspace coordinates.</summary>
    public ReadOnlySpan<Vector3f> Positions => _positions;

    /// <summary>Each bone's parent index, -1 for a root.</summary>
    public ReadOnlySpan<int> Parents => _parents;

    /// <summary>How many bones the pose covers.</summary>
    public int BoneCount => _rotations.Length;

    /// <summary>
    /// Composes one pose from a rotation per bone: each bone's rotation is taken
    /// under its parent's and its location is its parent's plus the skeleton's
    /// rest offset turned by that parent.
    /// </summary>
    /// <param name="skeleton">The geometry the tree and its rest offsets come from.</param>
    /// <param name="localRotations">One local rotation per bone, in the skeleton's order.</param>
    /// <param name="rootPosition">Where the root bone hangs, in worldspace coordinates.</param>
    /// <param name="rootRotation">The worldspace rotation the root bone hangs under; the identity when omitted.</param>
    public static BonePose Evaluate(BoneSkeleton skeleton, ReadOnlySpan<Quaternion32> localRotations, Vector3f rootPosition = default, Matrix3f? rootRotation = null)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        if (localRotations.Length != skeleton.BoneCount)
        {
            throw new ArgumentException(
                $"The skeleton has {skeleton.BoneCount} bones but {localRotations.Length} rotations were given.",
                nameof(localRotations));
        }

        // Every bone's parent is before it, which is what lets one pass carry a
        // rotation from the root to the tip.
        if (!skeleton.IsTopologicallySorted())
        {
            throw new ArgumentException(
                "The skeleton's parents are not in index order, so it cannot be posed in one pass.",
                nameof(skeleton));
        }

        Matrix3f rootRot = rootRotation ?? Matrix3f.Identity;
        int bones = skeleton.BoneCount;
        var rotations = new Matrix3f[bones];
        var positions = new Vector3f[bones];
        var parents = skeleton.Parents;
        var rest = skeleton.RestTranslations;
        for (int bone = 0; bone < bones; bone++)
        {
            int parent = parents[bone];
            // The parent was already filled in, because parents precede children in the skeleton.
            Matrix3f parentRotation = parent == -1 ? rootRot : rotations[parent];
            Vector3f parentPosition = parent == -1 ? rootPosition : positions[parent];
            // The rest offset is turned by the parent's rotation, not the bone's own. A bone's
            // rotation moves only its children.
            positions[bone] = Add(Rotate(parentRotation, rest[bone]), parentPosition);
            // The bone's local rotation is composed under its parent's world rotation.
            rotations[bone] = parentRotation * ToMatrix(localRotations[bone]);
        }

        return new BonePose(rotations, positions, parents.ToArray());
    }

    /// <summary>
    /// The rotation a bone's four stored components turn the mesh by.
    /// </summary>
    public static Matrix3f ToMatrix(Quaternion32 q)
    {
        // Nothing is normalised here, so q is expected to be unit length.
        float xx = q.X * q.X, xy = q.X * q.Y * 2, xz = q.X * q.Z * 2, xw = q.X * q.W * 2;
        float yy = q.Y * q.Y * 2, yz = q.Y * q.Z * 2, yw = q.Y * q.W * 2;
        float zz = q.Z * q.Z * 2, zw = q.Z * q.W * 2;
        float rest = 1f - (xx + xx);
        return new Matrix3f(
            1f - yy - zz, xy - zw, yw + xz,
            zw + xy, rest - zz, yz - xw,
            xz - yw, yz + xw, rest - yy);
    }

    /// <summary>
    /// The same pose with one bone and every bone carried by it turned by
    /// <paramref name="angle"/> around <paramref name="axis"/>, pivoting on the
    /// turned bone's position.
    /// </summary>
    public BonePose TurnSubtree(int bone, Vector3f axis, float angle)
    {
        if (angle == 0f)
        {
            return this;
        }

        // The unsigned compare rejects negative and too-large indices in one test. Either way, the
        // pose is returned unchanged.
        if ((uint)bone >= (uint)_rotations.Length)
        {
            return this;
        }

        float half = angle * 0.5f;
        float sin = MathF.Sin(half);
        // The axis is used as given, so it needs unit length for the turn to be a pure rotation.
        Matrix3f turn = ToMatrix(new Quaternion32(axis.X * sin, axis.Y * sin, axis.Z * sin, MathF.Cos(half)));

        var rot = (Matrix3f[])_rotations.Clone();
        var pos = (Vector3f[])_positions.Clone();
        bool[] moved = new bool[rot.Length];
        var pivot = _positions[bone];
        moved[bone] = true;
        rot[bone] = turn * rot[bone];
        // Descendants always come after their ancestor, so one forward scan starting just past the
        // bone finds them all.
        for (int i = bone + 1; i < rot.Length; i++)
        {
            int parent = _parents[i];
            // Bones whose parent was not moved lie outside the subtree.
            if (parent == -1 || !moved[parent])
            {
                continue;
            }

            moved[i] = true;
            rot[i] = turn * rot[i];
            // Positions are turned about the pivot bone's position, so the pivot itself stays put.
            var offset = new Vector3f(pos[i].X - pivot.X, pos[i].Y - pivot.Y, pos[i].Z - pivot.Z);
            pos[i] = Add(Rotate(turn, offset), pivot);
        }

        // The parents array is shared with this pose, because neither pose ever writes to it.
        return new BonePose(rot, pos, _parents);
    }

    private static Vector3f Rotate(Matrix3f m, Vector3f v) => new(
        (m.M11 * v.X) + (m.M12 * v.Y) + (m.M13 * v.Z),
        (m.M21 * v.X) + (m.M22 * v.Y) + (m.M23 * v.Z),
        (m.M31 * v.X) + (m.M32 * v.Y) + (m.M33 * v.Z));

    private static Vector3f Add(Vector3f left, Vector3f right) => new(
        left.X + right.X, left.Y + right.Y, left.Z + right.Z);
}
