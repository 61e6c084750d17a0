using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;

namespace GarnoVik.Game.Igi1.Physics;

/// <summary>
/// A character skeleton prepared for the ragdoll's physics: one body per bone, joined to its parent.
/// <para>A bone's body is a cylinder along the reach of its children, with a sphere of the same radius at its tip.
/// The radius comes from the model's thickness where there is one, otherwise from a share of the bone's length. The
/// bones share 80kg in proportion to their volumes, with the mass ratio between a bone and its parent bounded to keep
/// the solver stable. The inertia tensor is that of an upright cylinder, rotated onto the bone's axis.</para>
/// <para>The joint limits come from the given limits bone by bone, otherwise from the defaults, swinging about the
/// bone's aim.</para>
/// </summary>
public sealed partial class RagdollSkeleton
{
    /// <summary>
    /// Total mass, in kilograms, shared out among all the bones. After conditioning, the bones'
    /// shares still add up to this.
    /// </summary>
    public const double BodyMassInKilograms = 80.0;

    /// <summary>
    /// Share of the bone's length used as the radius of its collision cylinder where the model gives no thickness.
    /// </summary>
    public const float RadiusOfLength = 0.22f;

    /// <summary>
    /// Floor below which a bone's radius is not allowed to collapse, so a very thin hull does not break the physics step.
    /// </summary>
    public const float MinimumRadiusInUnits = 164f;
    /// <summary>
    /// Ceiling on a bone's collision radius. It applies to both the thickness-derived radius and
    /// the length-derived one.
    /// </summary>
    public const float MaximumRadiusInUnits = 1229f;

    public const double ThicknessPercentile = 0.7;
    /// <summary>
    /// Least radius and length used when computing inertia. A short or thin bone then keeps enough
    /// inertia that its inverse tensor stays finite and moderate.
    /// </summary>
    public const float InertiaFloorInUnits = 409.6f;

    /// <summary>
    /// Two bones fewer than this many joints apart are not tested for self-collision, as their bodies overlap at
    /// the joint.
    /// </summary>
    public const int SelfCollisionSeparation = 2;

    /// <summary> Swing allowance granted to a joint the limits do not cover: 70 degrees. </summary>
    public const float DefaultSwingLimit = 1.2217306f; // 70 deg

    /// <summary> Twist allowance granted to a joint of such a bone: 45 degrees. </summary>
    public const float DefaultTwistLimit = 0.7853982f; // 45 deg

    private readonly RagdollBone[] _bones;
    private readonly RagdollJoint[] _joints;
    /// <summary>
    /// Children of all bones, laid out flat. The children of bone b occupy the range from
    /// _childOffsets[b] to _childOffsets[b + 1], so the offsets array holds BoneCount + 1 entries.
    /// </summary>
    private readonly int[] _children;
    private readonly int[] _childOffsets;
    /// <summary>
    /// Joint count between every pair of bones, symmetric because the search runs both up and down
    /// the tree. Bones the chain never reaches hold BoneCount.
    /// </summary>
    private readonly int[,] _hops;
    private readonly RagdollPair[] _pairs;

    /// <summary>
    /// No bone may be more than this many times heavier than its parent, so a single clamped limb does not
    /// dominate its neighbour.
    /// </summary>
    public const double MaximumMassRatio = 1.25;

    private RagdollSkeleton(BoneSkeleton skeleton, RagdollBone[] bones, RagdollJoint[] joints, int[] children, int[] childOffsets, int[,] hops)
    {
        Skeleton = skeleton;
        _bones = bones;
        _joints = joints;
        _children = children;
        _childOffsets = childOffsets;
        _hops = hops;
        TotalMass = BodyMassInKilograms;

        // Only first < second is visited, so each pair appears once. A bone and its parent, at one
        // hop, are skipped. Siblings, at two hops, are kept.
        var pairs = new List<RagdollPair>();
        for (int first = 0; first < bones.Length; first++)
        {
            for (int second = first + 1; second < bones.Length; second++)
            {
                if (hops[first, second] >= SelfCollisionSeparation) pairs.Add(new RagdollPair(first, second));
            }
        }
        _pairs = pairs.ToArray();
    }

    public BoneSkeleton Skeleton { get; }
    public int BoneCount => _bones.Length;
    public IReadOnlyList<RagdollBone> Bones => _bones;
    public IReadOnlyList<RagdollJoint> Joints => _joints;
    public IReadOnlyList<RagdollPair> SelfCollisionPairs => _pairs;
    public double TotalMass { get; }

    public RagdollBone BoneAt(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _bones.Length);
        return _bones[bone];
    }

    public ReadOnlySpan<int> ChildrenOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, BoneCount);
        return _children.AsSpan(_childOffsets[bone], _childOffsets[bone + 1] - _childOffsets[bone]);
    }

    /// <summary> Joints between two bones, along the joined chain; the bone count where the chain between them is missing. </summary>
    public int HopsBetween(int first, int second)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(first);
        ArgumentOutOfRangeException.ThrowIfNegative(second);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(first, BoneCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(second, BoneCount);
        return _hops[first, second];
    }

    public static RagdollSkeleton Build(BoneSkeleton skeleton, RagdollLimits? limits = null, MefModel? model = null)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        // The one-pass loops below read a parent's results before its child's, which needs every
        // parent index to be lower than its child's.
        if (!skeleton.IsTopologicallySorted())
        {
            throw new ArgumentException(
                "The skeleton's parents are not in index order, so it cannot be prepared in one pass.", nameof(skeleton));
        }

        int boneCount = skeleton.BoneCount;
        var (children, offsets) = ChildLists(skeleton);

        // Reach of each limb: the mean of its children's translations, or zero when it has none.
        var reaches = new Vector3f[boneCount];
        for (int bone = 0; bone < boneCount; bone++)
        {
            var span = children.AsSpan(offsets[bone], offsets[bone + 1] - offsets[bone]);
            var sum = Vector3f.Zero;
            foreach (int child in span) sum += skeleton.RestTranslations[child];
            reaches[bone] = span.Length > 0 ? sum / span.Length : Vector3f.Zero;
        }

        // Radius from the model's thickness where there is one, so the limbs keep their girth. A skeleton loaded
        // without it falls back to a share of the limb's length.
        double[] mass = new double[boneCount];
        float[] lengths = new float[boneCount];
        float[] radii = new float[boneCount];
        double summary = 0.0;
        float[]? thickness = Thickness(skeleton, reaches, model);
        for (int bone = 0; bone < boneCount; bone++)
        {
            lengths[bone] = reaches[bone].Length;
            // A thickness of zero or less counts as absent, so that bone falls back to the share
            // of its length.
            float width = (thickness != null && thickness[bone] > 0f ? thickness[bone] : lengths[bone] * RadiusOfLength);
            radii[bone] = Math.Clamp(width, MinimumRadiusInUnits, MaximumRadiusInUnits);
            // Cylinder of that radius along the reach, plus a sphere of the same radius at the tip.
            double radius = radii[bone];
            // This is a volume, not yet a mass. The radius is at least MinimumRadiusInUnits, so
            // even a zero-length bone gets a sphere's volume and the sum below is positive
            // whenever there is a bone.
            mass[bone] = Math.PI * radius * radius * lengths[bone] + (4.0 / 3.0) * Math.PI * radius * radius * radius;
            summary += mass[bone];
        }

        // The body's mass is shared out in proportion to the volumes.
        double[] shares = new double[boneCount];
        // For example, two bones with equal volumes get 40kg each before conditioning.
        for (int bone = 0; bone < boneCount; bone++) shares[bone] = BodyMassInKilograms * mass[bone] / summary;
        Condition(skeleton, shares);

        var bones = new RagdollBone[boneCount];
        for (int bone = 0; bone < boneCount; bone++)
        {
            bones[bone] = MakeBone(reaches[bone], lengths[bone], radii[bone], shares[bone]);
        }

        return new RagdollSkeleton(skeleton, bones, MakeJoints(skeleton, bones, limits), children, offsets, HopsOf(skeleton, children, offsets));
    }

    /// <summary>
    /// Bounds each bone's mass relative to its parent, keeping the sum of the masses unchanged.
    /// </summary>
    private static void Condition(BoneSkeleton skeleton, double[] mass)
    {
        // Each bone's ratio to its parent is bounded, then every ratio is stretched the same way so the total is
        // kept.
        int boneCount = mass.Length;
        double[] ratios = new double[boneCount];
        double total = 0.0;
        double weighted = 0.0;
        for (int bone = 0; bone < boneCount; bone++)
        {
            int parent = skeleton.Parents[bone];
            if (parent == BoneSkeleton.NoParent)
            {
                ratios[bone] = 1.0;
            }
            else
            {
                double raw = mass[parent] > 0.0 ? mass[bone] / mass[parent] : 1.0;
                // Ratios compound from the root down. For example, a parent of 10kg with a 20kg
                // child gives a raw ratio of 2, clamped to 1.25, and a 5kg child gives 0.5,
                // clamped to 0.8.
                ratios[bone] = ratios[parent] * Math.Clamp(raw, 0.8, MaximumMassRatio);
            }
            weighted += ratios[bone];
            total += mass[bone];
        }
        if (weighted <= 0.0) return;
        // The ratios are then rescaled by total / weighted, so the masses again sum to the total
        // they had on entry.
        double scale = total / weighted;
        for (int bone = 0; bone < boneCount; bone++) mass[bone] = ratios[bone] * scale;
    }

    private static RagdollBone MakeBone(Vector3f reach, float length, float radius, double mass)
    {
        // A zero-length bone has no direction of its own, so it points along +Z.
        var axis = length > 0f ? reach / length : Vector3f.UnitZ;
        var perpendicular = Perpendicular(axis);
        // The body's centre sits halfway along the bone, measured from the bone's joint at its
        // origin.
        float centre = length * 0.5f;

        // Inertia of an upright cylinder of that radius and length about its centre, rotated onto the bone's axis.
        double spin = Math.Max(radius, InertiaFloorInUnits);    // about the limb's own axis
        double swing = Math.Max(length, InertiaFloorInUnits);   // about a cross axis, about its midpoint
        // Solid cylinder about its own axis: one half of m·r².
        double body = 0.5 * mass * spin * spin;
        // Solid cylinder about a cross axis through its centre: m(3r² + L²)/12.
        double cross = mass * (3.0 * spin * spin + swing * swing) / 12.0;

        var upright = FrameAlignedTo(axis, perpendicular);
        var local = new Matrix3f(
            (float)(1.0 / cross), 0f, 0f,
            0f, (float)(1.0 / cross), 0f,
            0f, 0f, (float)(1.0 / body));
        // Rotating the diagonal inverse tensor into the bone's frame, as R·I⁻¹·Rᵀ, keeps it
        // symmetric.
        var inverse = upright * local * upright.Transposed();
        return new RagdollBone(axis * centre, axis, perpendicular, centre, radius, (float)(1.0 / mass), inverse);
    }

    private static RagdollJoint[] MakeJoints(BoneSkeleton skeleton, RagdollBone[] bones, RagdollLimits? limits)
    {
        var joints = new List<RagdollJoint>();
        for (int bone = 0; bone < skeleton.BoneCount; bone++)
        {
            int parent = skeleton.Parents[bone];
            // Roots get no joint, so there is one joint for each bone that has a parent.
            if (parent == BoneSkeleton.NoParent) continue;
            var swing = bones[bone].Aim;
            float swingLimit = DefaultSwingLimit, twistLow = -DefaultTwistLimit, twistHigh = DefaultTwistLimit;
            // Given limits replace all four values together. The swing axis then comes from the
            // limits rather than from the bone's aim.
            if (limits != null && limits.TryGet(bone, out var range))
            {
                swing = range.SwingAxis;
                twistLow = range.TwistLow;
                twistHigh = range.TwistHigh;
                swingLimit = range.SwingLimit;
            }
            joints.Add(new RagdollJoint(
                parent,
                bone,
                skeleton.RestTranslations[bone] - bones[parent].Centre,
                -bones[bone].Centre,
                swing,
                swingLimit,
                twistLow,
                twistHigh));
        }
        return joints.ToArray();
    }

    /// <summary> A unit vector perpendicular to <paramref name="axis"/>, fixed but free to rotate about it. </summary>
    public static Vector3f Perpendicular(Vector3f axis)
    {
        // Crossing with Z fails when the axis is nearly along Z, so X is used in that case.
        var reference = MathF.Abs(axis.Z) < 0.9f ? Vector3f.UnitZ : Vector3f.UnitX;
        var cross = Vector3f.Cross(axis, reference);
        // Guards against a zero axis, which has no perpendicular.
        return cross.LengthSquared > 0f ? cross.Normalized() : Vector3f.UnitX;
    }

    /// <summary>
    /// The matrix rotating <c>(1,0,0)</c> to <paramref name="perpendicular"/>, <c>(0,1,0)</c> to the cross product of
    /// the axes and <c>(0,0,1)</c> to <paramref name="axis"/>. The axes must be perpendicular unit vectors.
    /// </summary>
    public static Matrix3f FrameAlignedTo(Vector3f axis, Vector3f perpendicular)
    {
        // axis × perpendicular completes the frame. The three columns are unit vectors only when
        // the inputs are perpendicular unit vectors.
        var second = Vector3f.Cross(axis, perpendicular);
        return new Matrix3f(
            perpendicular.X, second.X, axis.X,
            perpendicular.Y, second.Y, axis.Y,
            perpendicular.Z, second.Z, axis.Z);
    }

    /// <summary>
    /// Runs one breadth-first search per bone over the tree, walking both parent and child links.
    /// The cost is BoneCount² entries.
    /// </summary>
    private static int[,] HopsOf(BoneSkeleton skeleton, int[] children, int[] offsets)
    {
        int boneCount = skeleton.BoneCount;
        var hops = new int[boneCount, boneCount];
        var queue = new Queue<int>();
        for (int origin = 0; origin < boneCount; origin++)
        {
            // int.MaxValue marks a bone the search has not yet reached.
            for (int bone = 0; bone < boneCount; bone++) hops[origin, bone] = bone == origin ? 0 : int.MaxValue;
            queue.Clear();
            queue.Enqueue(origin);
            while (queue.Count > 0)
            {
                int bone = queue.Dequeue();
                int parent = skeleton.Parents[bone];
                if (parent != BoneSkeleton.NoParent && hops[origin, parent] == int.MaxValue)
                {
                    hops[origin, parent] = hops[origin, bone] + 1;
                    queue.Enqueue(parent);
                }
                for (int index = offsets[bone]; index < offsets[bone + 1]; index++)
                {
                    int child = children[index];
                    if (hops[origin, child] == int.MaxValue)
                    {
                        hops[origin, child] = hops[origin, bone] + 1;
                        queue.Enqueue(child);
                    }
                }
            }
            // bones the chain does not reach are put as far apart as the skeleton allows
            for (int bone = 0; bone < boneCount; bone++) if (hops[origin, bone] == int.MaxValue) hops[origin, bone] = boneCount;
        }
        return hops;
    }
}

/// <summary>
/// The weapon a soldier holds, prepared for the ragdoll's physics as a single body of fixed mass.
/// </summary>
public static class RagdollWeapon
{
    public const double MassInKilograms = 4.0;
    public const float MinimumRadiusInUnits = 123f;
    public const float GripAllowance = (float)(Math.PI / 6.0); // 30 degrees

    /// <summary>
    /// A body for a model's box, its axis along the longest side, whichever side that is. The bounds are taken
    /// unrotated.
    /// </summary>
    public static RagdollBone FromBounds(Vector3f minimum, Vector3f maximum)
    {
        var size = maximum - minimum;
        var centre = (minimum + maximum) * 0.5f;
        Vector3f axis;
        float length, girth;
        if (size.X >= size.Y && size.X >= size.Z)
        {
            axis = Vector3f.UnitX; length = size.X; girth = MathF.Max(size.Y, size.Z);
        }
        else if (size.Y >= size.Z)
        {
            axis = Vector3f.UnitY; length = size.Y; girth = MathF.Max(size.X, size.Z);
        }
        else
        {
            axis = Vector3f.UnitZ; length = size.Z; girth = MathF.Max(size.X, size.Y);
        }

        // The radius is half the larger of the two shorter sides, never below
        // MinimumRadiusInUnits.
        float radius = MathF.Max(girth * 0.5f, MinimumRadiusInUnits);
        // Half the length of the cylinder between the end caps. A box shorter than its girth gets
        // zero, making it a sphere. For example, a size of (800,100,50) gives axis X, radius 123
        // and half-length 277.
        float halfLength = MathF.Max(length * 0.5f - radius, 0f);
        double body = 0.5 * MassInKilograms * radius * radius;                                 // about its own axis
        // Uses the box's full length, not the capped cylinder's.
        double cross = MassInKilograms * (3.0 * radius * radius + length * length) / 12.0;   // about a cross axis
        var perpendicular = RagdollSkeleton.Perpendicular(axis);
        var rotation = RagdollSkeleton.FrameAlignedTo(axis, perpendicular);
        var local = new Matrix3f(
            (float)(1.0 / cross), 0f, 0f,
            0f, (float)(1.0 / cross), 0f,
            0f, 0f, (float)(1.0 / body));
        return new RagdollBone(centre, axis, perpendicular, halfLength, radius, (float)(1.0 / MassInKilograms), rotation * local * rotation.Transposed());
    }
}
