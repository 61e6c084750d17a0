using System;
using System.Collections.Generic;
using System.Linq;

using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// All of the bodies, joints and contact pairs that a ragdoll is made of.
/// </summary>
/// <remarks>
/// Built once, when the character's bones are bound, and then only read: a running ragdoll
/// never changes which bodies it has or how they are tied together. The bodies' masses add up
/// to <see cref="BodyMassInKilograms"/>.
/// </remarks>
public sealed partial class RagdollSkeleton
{
    /// <summary>The whole body's mass, in kilograms. The skeleton is scaled to it.</summary>
    public const double BodyMassInKilograms = 80.0;

    /// <summary>A body's radius as a share of its length.</summary>
    public const float RadiusOfLength = 0.22f;

    /// <summary>Smallest radius a body is given, in the rig's own units: 4 cm.</summary>
    public const float MinimumRadiusInUnits = 164f;

    /// <summary>Widest any body is allowed to be: 0.3 of a metre either side.</summary>
    public const float MaximumRadiusInUnits = 1229f;

    /// <summary>
    /// Which parts of each body's measured cloud set its width, along two axes and along its length.
    /// </summary>
    public const double ThicknessPercentile = 0.75;
    /// <summary>
    /// The two percentiles pick how far into the sorted distances the radius is read, and the trim
    /// cuts that share of the sorted positions off each end of the length: with 100 points, 0.75
    /// reads index 74, and the trim keeps indices 4 to 94.
    /// </summary>
    public const double DepthPercentile = 0.9;
    public const double LengthTrim = 0.05;

    /// <summary>Fewest measured vertices that say a bone's body is really in the cloud.</summary>
    public const int MinimumMeasuredVertices = 8;

    /// <summary>Smallest radius a body's inertia is computed with, in the rig's units: 0.1 m.</summary>
    public const float InertiaFloorInUnits = 409.6f;

    /// <summary>Fewest joints apart two bodies must be for their contact to be tested.</summary>
    public const int SelfCollisionSeparation = 2;

    /// <summary>The swing limit a joint falls back on, in radians (70 degrees).</summary>
    public const float DefaultSwingLimit = 1.2217306f;

    /// <summary>The twist limit a joint falls back on, in radians (45 degrees).</summary>
    public const float DefaultTwistLimit = 0.7853982f;

    /// <summary>The most a body's mass may differ from its parent's, either way, when conditioned.</summary>
    public const double MaximumMassRatio = 3.0;

    /// <summary>
    /// All of these are filled by Measure and never changed afterward; the skeleton shares them, so
    /// callers see them only through read-only views or guarded accessors.
    /// </summary>
    private readonly RagdollBone[] _bodies;
    private readonly RagdollJoint[] _joints;
    private readonly int[] _bodyBone;
    private readonly int[] _bodyOf;
    private readonly int[] _parentBody;
    private readonly int[,] _hops;
    private readonly RagdollPair[] _pairs;

    private RagdollSkeleton(
        BoneSkeleton skeleton, RagdollProfile profile, RagdollBone[] bodies, RagdollJoint[] joints,
        int[] bodyBone, int[] bodyOf, int[] parentBody, int[,] hops)
    {
        Skeleton = skeleton;
        Profile = profile;
        _bodies = bodies;
        _joints = joints;
        _bodyBone = bodyBone;
        _bodyOf = bodyOf;
        _parentBody = parentBody;
        _hops = hops;
        TotalMass = BodyMassInKilograms;

        // Bodies one joint apart are left out because their joint already holds them together, and
        // testing their contact would fight the joint. With the separation at 2, a forearm and
        // upper arm are skipped while a forearm and chest are tested.
        var pairs = new List<RagdollPair>();
        for (int a = 0; a < bodies.Length; a++)
        {
            for (int b = a + 1; b < bodies.Length; b++)
            {
                // The hop table is symmetric, so each unordered pair is visited once by starting b
                // at a + 1.
                if (hops[a, b] >= SelfCollisionSeparation)
                {
                    pairs.Add(new RagdollPair(a, b));
                }
            }
        }

        _pairs = pairs.ToArray();
    }

    /// <summary>The skeleton the bodies are hung on.</summary>
    public BoneSkeleton Skeleton { get; }

    /// <summary>The profile the bodies and joints were read from.</summary>
    public RagdollProfile Profile { get; }

    /// <summary>How many bones the rig has.</summary>
    public int BoneCount => _bodyOf.Length;

    /// <summary>The number of bodies.</summary>
    public int BodyCount => _bodies.Length;

    /// <summary>Every body, in simulation order: a body's parent has a lower index.</summary>
    public IReadOnlyList<RagdollBone> Bodies => _bodies;

    /// <summary>Every joint. Body 0 is the root and has none; <c>Joints[i - 1]</c> holds body
    /// <c>i</c> to its parent.</summary>
    public IReadOnlyList<RagdollJoint> Joints => _joints;

    /// <summary>The unordered body pairs this character's self-contacts are enumerated over:
    /// pairs that are more than one joint apart in the hierarchy.</summary>
    public IReadOnlyList<RagdollPair> SelfCollisionPairs => _pairs;

    /// <summary>The whole-man mass this skeleton was scaled to, in kilograms.</summary>
    public double TotalMass { get; }

    /// <summary>The body at this index.</summary>
    public RagdollBone BodyAt(int body)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _bodies.Length);
        return _bodies[body];
    }

    /// <summary>The body that simulates this bone.</summary>
    public int BodyOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _bodyOf.Length);
        return _bodyOf[bone];
    }

    /// <summary>The bone a body is named for.</summary>
    public int BoneOf(int body)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _bodyBone.Length);
        return _bodyBone[body];
    }

    /// <summary>The body's parent body, or -1.</summary>
    public int ParentOf(int body)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _parentBody.Length);
        return _parentBody[body];
    }

    /// <summary>Whether a bone is one a body is named for, rather than one left to the pose to
    /// drive.</summary>
    public bool IsSimulated(int bone)
    {
        // A bone with no body of its own maps to its nearest ancestor's body, whose named bone is
        // a different one, so this is false for it.
        return _bodyBone[BodyOf(bone)] == bone;
    }

    /// <summary>How many joints apart two bodies are. Zero for a body and itself.</summary>
    public int HopsBetween(int first, int second)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(first);
        ArgumentOutOfRangeException.ThrowIfNegative(second);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(first, BodyCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(second, BodyCount);
        return _hops[first, second];
    }

    /// <summary>Build the ragdoll: one body per profile body, scaled to
    /// <see cref="BodyMassInKilograms"/>, with joint limits from the profile or the model.</summary>
    /// <param name="skeleton">The rig's animation hierarchy.</param>
    /// <param name="limits">Measured joint ranges, if any.</param>
    /// <param name="model">The rig's mesh, if any.</param>
    /// <param name="profile">Which bodies and joints the skeleton is read as having; chosen for
    /// the skeleton if not given.</param>
    public static RagdollSkeleton Build(BoneSkeleton skeleton, RagdollLimits? limits = null, MefModel? model = null, RagdollProfile? profile = null)
    {
        return Measure(skeleton, limits, model, profile, measured: null);
    }

    /// <summary>
    /// The same shapes and joints as <see cref="Build"/>, hung on bone positions already
    /// measured from a pose rather than read from a model.
    /// </summary>
    /// <param name="measured">One reading per bone, straight from the pose.</param>
    public static RagdollSkeleton BuildMeasured(
        BoneSkeleton skeleton, IReadOnlyList<(int Bone, Vector3f Position)> measured, RagdollLimits? limits = null, RagdollProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(measured);
        return Measure(skeleton, limits, model: null, profile, measured);
    }

    private static RagdollSkeleton Measure(
        BoneSkeleton skeleton, RagdollLimits? limits, MefModel? model, RagdollProfile? profile, IReadOnlyList<(int Bone, Vector3f Position)>? measured)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        // Every later pass walks bones in index order and reads the parent's result as already
        // done; a parent after its child would read an unset value.
        if (!skeleton.IsTopologicallySorted())
        {
            throw new ArgumentException(
                "The skeleton's parents are not in index order, so it cannot be prepared in one pass.",
                nameof(skeleton));
        }

        profile ??= RagdollProfile.For(skeleton);

        int boneCount = skeleton.BoneCount;
        int bodyCount = profile.Bodies.Count;
        var bodyBone = new int[bodyCount];
        var bodyOf = new int[boneCount];
        // -1 marks a bone not yet given a body, so the duplicate test below and the fill-in pass
        // can tell claimed bones from free ones.
        Array.Fill(bodyOf, -1);
        for (int i = 0; i < bodyCount; i++)
        {
            int bone = profile.Bodies[i].Bone;
            // A bone claimed twice would leave one body with no bone to read from, so duplicates
            // are refused here along with bones out of range.
            if (bone < 0 || bone >= boneCount || bodyOf[bone] >= 0)
            {
                throw new ArgumentException($"Profile body {i} names bone {bone}, which is not a free bone of the rig.");
            }

            bodyBone[i] = bone;
            bodyOf[bone] = i;
        }

        // Body 0 is the root everywhere else: the fill-in pass sends parentless bones to it and
        // joints start at body 1.
        if (bodyBone[0] != 0 || skeleton.Parents[bodyBone[0]] != -1)
        {
            throw new ArgumentException("A profile's first body must be the rig's root.");
        }

        // Every other bone of the rig belongs to the body above it.
        for (int i = 0; i < boneCount; i++)
        {
            if (bodyOf[i] < 0)
            {
                int parent = skeleton.Parents[i];
                // Parents come first in index order, so bodyOf[parent] is already set when a child
                // reads it.
                bodyOf[i] = parent == -1 ? 0 : bodyOf[parent];
            }
        }

        var parentBody = new int[bodyCount];
        for (int i = 0; i < bodyCount; i++)
        {
            int parentBone = skeleton.Parents[bodyBone[i]];
            parentBody[i] = parentBone == -1 ? -1 : bodyOf[parentBone];
            // Bodies are simulated in index order, so each must come after its parent; this also
            // rules out a body being its own parent.
            if (parentBody[i] >= i)
            {
                throw new ArgumentException($"Profile body {i} is listed before the body it hangs off.");
            }
        }

        Vector3f[] restAt = RestPositions(skeleton);
        RagdollBone[] shapes = Shapes(skeleton, profile, bodyBone, bodyOf, restAt, model, measured);
        RagdollJoint[] joints = MakeJoints(skeleton, profile, shapes, bodyBone, bodyOf, parentBody, restAt, limits);

        return new RagdollSkeleton(skeleton, profile, shapes, joints, bodyBone, bodyOf, parentBody, HopsOf(parentBody));
    }

    /// <summary>A unit vector perpendicular to the axis.</summary>
    /// <remarks>
    /// Taken across the Z axis, or across the X axis when the axis stands close to Z; the X axis
    /// itself if the cross product vanishes.
    /// </remarks>
    public static Vector3f Perpendicular(Vector3f axis)
    {
        // Crossing with Z would vanish for an axis near Z, so X is used once |Z| reaches 0.9.
        Vector3f probe = MathF.Abs(axis.Z) < 0.9f ? Vector3f.UnitZ : Vector3f.UnitX;
        Vector3f across = Vector3f.Cross(axis, probe);
        // Only a zero axis leaves the cross product empty; X is returned so the frame still has a
        // usable direction.
        return across.LengthSquared > 0f ? across.Normalized() : Vector3f.UnitX;
    }

    /// <summary>The frame built from an axis and one perpendicular to it, completed by their
    /// cross product.</summary>
    public static Matrix3f FrameAlignedTo(Vector3f axis, Vector3f perpendicular)
    {
        // The third column is axis × perpendicular, so the columns are perpendicular, third, axis,
        // and the body's own axis is local Z.
        Vector3f third = Vector3f.Cross(axis, perpendicular);
        return new Matrix3f(
            perpendicular.X, third.X, axis.X,
            perpendicular.Y, third.Y, axis.Y,
            perpendicular.Z, third.Z, axis.Z);
    }

    /// <summary>
    /// A body of the given shape and mass. Its inertia is a solid cylinder's, about its own axis
    /// and about either lateral axis, with the radius floored at <see cref="InertiaFloorInUnits"/>.
    /// </summary>
    public static RagdollBone MakeBone(Vector3f centre, Vector3f aim, float halfLength, float radius, double mass)
    {
        Vector3f across = Perpendicular(aim);

        // The floor keeps a thin body's inertia from being tiny, which would make it spin very
        // fast under small impulses.
        double radiusFloor = System.Math.Max(radius, InertiaFloorInUnits);
        // The length includes both spherical end caps, one radius each; a 1000-unit half-length
        // with radius 200 gives 2400.
        double lengthAided = System.Math.Max(halfLength * 2.0 + radius * 2.0, InertiaFloorInUnits);
        double alongTheAxis = 0.5 * mass * radiusFloor * radiusFloor; // I = ½ m r², about itself
        double aboutAnyLateralAxis = mass * (3.0 * radiusFloor * radiusFloor + lengthAided * lengthAided) / 12.0; // About either lateral axis.

        Matrix3f frame = FrameAlignedTo(aim, across);
        // Lateral inertia sits on local X and Y and the axial one on local Z, matching the column
        // order of FrameAlignedTo; conjugating by the frame then turns it into rig axes.
        var localInverseInertia = new Matrix3f(
            (float)(1.0 / aboutAnyLateralAxis), 0, 0,
            0, (float)(1.0 / aboutAnyLateralAxis), 0,
            0, 0, (float)(1.0 / alongTheAxis));
        return new RagdollBone(
            centre, aim, across, halfLength, radius, (float)(1.0 / mass), frame * localInverseInertia * frame.Transposed());
    }

    /// <summary>Every bone's position, parent bone applied first.</summary>
    private static Vector3f[] RestPositions(BoneSkeleton skeleton)
    {
        var restAt = new Vector3f[skeleton.BoneCount];
        for (int b = 0; b < skeleton.BoneCount; b++)
        {
            int parent = skeleton.Parents[b];
            // Rest translations are offsets from the parent, so positions are summed down the
            // chain; parents earlier in index order make one pass enough.
            restAt[b] = parent == -1 ? skeleton.RestTranslations[b] : restAt[parent] + skeleton.RestTranslations[b];
        }

        return restAt;
    }

    /// <summary>
    /// Each body's capsule, its centre measured from the body's own bone. The capsule is fitted
    /// (<see cref="Fit"/>) along the axis the profile names to the points riding on the body's
    /// bones: the model's collision vertices at rest. A body with fewer than
    /// <see cref="MinimumMeasuredVertices"/> of them is sized off its bone instead, from the bone
    /// to the mean of its children (read from <paramref name="measured"/> where given), its radius
    /// a share of that length. The masses follow from the capsules (<see cref="Masses"/>).
    /// </summary>
    private static RagdollBone[] Shapes(
        BoneSkeleton skeleton, RagdollProfile profile, int[] bodyBone, int[] bodyOf, Vector3f[] restAt,
        MefModel? model, IReadOnlyList<(int Bone, Vector3f Position)>? measured)
    {
        int boneCount = skeleton.BoneCount;
        int bodyCount = bodyBone.Length;
        var clouds = new List<Vector3f>[bodyCount];
        for (int body = 0; body < bodyCount; body++)
        {
            clouds[body] = [];
        }

        // The collision vertices are held in their bone's frame, which at rest is the rig's turned
        // to nothing, so a vertex sits at its bone's rest position plus its own offset.
        if (model is not null && MefCollisionMesh.TryRead(model.Container, out MefCollisionMesh mesh))
        {
            for (int index = 0; index < mesh.Vertices.Count; index++)
            {
                int bone = mesh.VertexBones[index];
                if ((uint)bone >= (uint)boneCount)
                {
                    continue;
                }

                int body = bodyOf[bone];
                clouds[body].Add(restAt[bone] + mesh.Vertices[index] - restAt[bodyBone[body]]);
            }
        }

        // The pose's readings, where given, stand in for the rest positions the reach is read from.
        var at = (Vector3f[])restAt.Clone();
        if (measured is not null)
        {
            foreach ((int bone, Vector3f position) in measured)
            {
                if ((uint)bone < (uint)boneCount)
                {
                    at[bone] = position;
                }
            }
        }

        var centre = new Vector3f[bodyCount];
        var aim = new Vector3f[bodyCount];
        var halfLength = new float[bodyCount];
        var radius = new float[bodyCount];
        var volume = new double[bodyCount];
        for (int body = 0; body < bodyCount; body++)
        {
            int bone = bodyBone[body];
            RagdollShapeAxis kind = profile.Bodies[body].Axis;
            aim[body] = AxisFor(skeleton, kind, bone);
            if (clouds[body].Count >= MinimumMeasuredVertices)
            {
                // A body laid across or upright is as deep as it is thick front to back.
                Vector3f? depth = kind == RagdollShapeAxis.AlongBone ? null : Vector3f.UnitY;
                (centre[body], halfLength[body], radius[body]) = Fit(clouds[body], aim[body], depth);
            }
            else
            {
                Vector3f sum = Vector3f.Zero;
                int children = 0;
                for (int child = bone + 1; child < boneCount; child++)
                {
                    if (skeleton.Parents[child] == bone)
                    {
                        sum += at[child] - at[bone];
                        children++;
                    }
                }

                Vector3f reach = children > 0 ? sum / children : Vector3f.Zero;
                float length = reach.Length;
                radius[body] = Math.Clamp(length * RadiusOfLength, MinimumRadiusInUnits, MaximumRadiusInUnits);
                halfLength[body] = MathF.Max(0f, length * 0.5f - radius[body]);
                centre[body] = reach * 0.5f;
            }

            // A cylinder between the caps and a sphere of the two caps.
            double r = radius[body];
            volume[body] = Math.PI * r * r * 2.0 * halfLength[body] + 4.0 / 3.0 * Math.PI * r * r * r;
        }

        double[] mass = Masses(skeleton, profile, bodyBone, volume);
        var shapes = new RagdollBone[bodyCount];
        for (int body = 0; body < bodyCount; body++)
        {
            shapes[body] = MakeBone(centre[body], aim[body], halfLength[body], radius[body], mass[body]);
        }

        return shapes;
    }

    private static Vector3f AxisFor(BoneSkeleton skeleton, RagdollShapeAxis kind, int bone)
    {
        return kind switch
        {
            RagdollShapeAxis.Across => Vector3f.UnitX,
            RagdollShapeAxis.Upright => Vector3f.UnitZ,
            _ => RagdollLimits.AxisOf(skeleton, bone),
        };
    }

    /// <summary>Where the segment's cloud lies along its axis, and how wide it is.</summary>
    /// <remarks>
    /// The length is trimmed by <see cref="LengthTrim"/> at each end. The radius is a percentile
    /// of the points' distances off the axis (<see cref="ThicknessPercentile"/>), or across the
    /// depth axis when one is given (<see cref="DepthPercentile"/>), clamped between
    /// <see cref="MinimumRadiusInUnits"/> and <see cref="MaximumRadiusInUnits"/>.
    /// </remarks>
    private static (Vector3f Centre, float HalfLength, float Radius) Fit(
        List<Vector3f> cloud, Vector3f aim, Vector3f? depth)
    {
        Vector3f centre = Vector3f.Zero;
        foreach (Vector3f point in cloud)
        {
            centre += point;
        }

        // An empty cloud divides by zero here and then indexes empty arrays; callers must pass at
        // least one point.
        centre /= cloud.Count;

        var along = new float[cloud.Count];
        var offAxis = new float[cloud.Count];
        for (int i = 0; i < cloud.Count; i++)
        {
            Vector3f offset = cloud[i] - centre;
            along[i] = Vector3f.Dot(offset, aim);

            // Across the depth axis when there is one, else straight off the body's axis.
            offAxis[i] = depth is Vector3f across
                ? MathF.Abs(Vector3f.Dot(offset, across))
                : (offset - aim * along[i]).Length;
        }

        Array.Sort(along);
        Array.Sort(offAxis);
        // Indices use Length - 1 so the 1 - LengthTrim end never runs past the array; a single
        // point gives from equal to to and a zero length.
        float from = along[(int)(LengthTrim * (along.Length - 1))];
        float to = along[(int)((1 - LengthTrim) * (along.Length - 1))];

        double share = depth is not null ? DepthPercentile : ThicknessPercentile;
        float radius = Math.Clamp(offAxis[(int)(share * (offAxis.Length - 1))], MinimumRadiusInUnits, MaximumRadiusInUnits);

        // The caps add one radius at each end, so they are taken off the span; a span shorter than
        // two radii becomes a sphere of half-length zero.
        float halfLength = MathF.Max(0f, (to - from) * 0.5f - radius);
        // The centre moves to the middle of the trimmed span, which need not match the mean when
        // the cloud is lopsided.
        return (centre + aim * ((from + to) * 0.5f), halfLength, radius);
    }

    /// <summary>Each body's mass in kilograms, summing to <see cref="BodyMassInKilograms"/>: the profile's fractions if it gives them, else proportional to volume and then conditioned (see <see cref="Condition"/>).</summary>
    private static double[] Masses(BoneSkeleton skeleton, RagdollProfile profile, int[] bodyBone, double[] volume)
    {
        int bodyCount = bodyBone.Length;
        var mass = new double[bodyCount];
        // Explicit fractions are used only if every body has one; a single NaN switches the whole
        // skeleton to volume-based masses.
        bool explicitMasses = true;
        for (int i = 0; i < bodyCount; i++)
        {
            explicitMasses &= !double.IsNaN(profile.Bodies[i].MassFraction);
        }

        if (explicitMasses)
        {
            double totalFraction = 0;
            for (int i = 0; i < bodyCount; i++)
            {
                totalFraction += profile.Bodies[i].MassFraction;
            }

            for (int i = 0; i < bodyCount; i++)
            {
                // Fractions are normalised by their sum, so they need not add to one: 2, 1, 1
                // gives 40, 20 and 20 kg.
                mass[i] = BodyMassInKilograms * profile.Bodies[i].MassFraction / totalFraction;
            }

            return mass;
        }

        double volumeTotal = 0;
        for (int i = 0; i < bodyCount; i++)
        {
            volumeTotal += volume[i];
        }

        for (int i = 0; i < bodyCount; i++)
        {
            mass[i] = BodyMassInKilograms * volume[i] / volumeTotal;
        }

        // Only volume-based masses are conditioned; profile fractions are kept as given.
        Condition(skeleton, bodyBone, mass);
        return mass;
    }

    /// <summary>
    /// Keep each body's mass within <see cref="MaximumMassRatio"/> of its parent's, either way,
    /// then restore the total.
    /// </summary>
    /// <remarks>
    /// A body's parent is the nearest bone above it that has a body. The root body is the
    /// reference; every other body's weight is its parent's times its own clamped ratio to the
    /// parent, and the weights are then scaled so that they add up to the masses' original total.
    /// </remarks>
    private static void Condition(BoneSkeleton skeleton, int[] bodyBone, double[] mass)
    {
        int bodyCount = mass.Length;
        var parentBody = new int[bodyCount];
        var boneBody = new Dictionary<int, int>();
        for (int i = 0; i < bodyCount; i++)
        {
            boneBody[bodyBone[i]] = i;
        }

        for (int i = 0; i < bodyCount; i++)
        {
            parentBody[i] = -1;
            int parentBone = skeleton.Parents[bodyBone[i]];
            while (parentBone != -1)
            {
                if (boneBody.TryGetValue(parentBone, out int parent))
                {
                    parentBody[i] = parent;
                    break;
                }

                parentBone = skeleton.Parents[parentBone];
            }
        }

        // Each body's weight relative to the root, its ratio to its parent clamped, then
        // scaled back to the total.
        var worth = new double[bodyCount];
        double total = 0;
        double desired = 0;
        for (int i = 0; i < bodyCount; i++)
        {
            int parent = parentBody[i];
            // The root has worth 1 and each child multiplies its parent's worth by a clamped
            // ratio. A 30 kg chest with a 1 kg hand becomes a third of the chest's worth, so the
            // ratio stays within 3 either way.
            worth[i] = parent < 0
                ? 1.0
                : worth[parent] * System.Math.Clamp(mass[parent] > 0 ? mass[i] / mass[parent] : 1.0, 1.0 / MaximumMassRatio, MaximumMassRatio);
            desired += worth[i];
            total += mass[i];
        }

        // Worths are all positive when any body exists, so this returns only for an empty
        // skeleton.
        if (desired <= 0)
        {
            return;
        }

        double toKilograms = total / desired;
        for (int i = 0; i < bodyCount; i++)
        {
            mass[i] = worth[i] * toKilograms;
        }
    }

    /// <summary>
    /// The profiled joints, one for every body but the root. Their limits are the profile's own,
    /// or, for a profile that is not a human one, the measured ranges where there are any.
    /// </summary>
    private static RagdollJoint[] MakeJoints(
        BoneSkeleton skeleton, RagdollProfile profile, RagdollBone[] shapes,
        int[] bodyBone, int[] bodyOfBone, int[] parentBody, Vector3f[] restAt, RagdollLimits? limits)
    {
        var joints = new List<RagdollJoint>();
        for (int body = 1; body < bodyBone.Length; body++)
        {
            int parent = parentBody[body];
            int bone = bodyBone[body];
            RagdollJointSpec spec = profile.Joints[body];

            // The bone's own axis: the twist axis, and the swing axis when nothing was measured.
            Vector3f twist = RagdollLimits.AxisOf(skeleton, bone);
            // TryGet is called twice: first to know whether a range exists, then to read it once
            // that is known.
            bool measured = limits is not null && limits.TryGet(bone, out _);
            RagdollJointRange range = default;
            if (measured)
            {
                limits!.TryGet(bone, out range);
            }

            Vector3f swingAxis = measured ? range.SwingAxis : twist;

            // The angle and the twist range: the profile's, unless a non-human profile has
            // measured ones.
            float swing = spec.Swing;
            float twistLow = spec.TwistLow;
            float twistHigh = spec.TwistHigh;
            // Human profiles always keep their own angles; measured ranges only replace those of
            // other rigs.
            if (!profile.IsHuman & measured)
            {
                swing = range.SwingLimit;
                twistLow = range.TwistLow;
                twistHigh = range.TwistHigh;
            }

            Vector3f bendAxis = Vector3f.Zero;
            if (spec.Kind == RagdollJointKind.Hinge)
            {
                // The measured bend axis where there is one, else one read off the bone's
                // posture (see HingeAxis).
                Vector3f measuredBend = measured ? range.BendAxis : Vector3f.Zero;
                bendAxis = HingeAxis(twist, measuredBend, spec.BendToward);
            }

            int coupledKnee = spec.CoupledKnee;
            joints.Add(new RagdollJoint(
                parent, body,
                restAt[bone] - restAt[bodyBone[parent]] - shapes[parent].Centre,
                -shapes[body].Centre,
                swingAxis, swing, twistLow, twistHigh,
                spec.Kind, twist, bendAxis,
                spec.BendLow, spec.BendHigh,
                spec.Tone,
                coupledKnee >= 0 && coupledKnee < bodyOfBone.Length ? bodyOfBone[coupledKnee] : -1,
                spec.FlexStraight, spec.FlexBent, spec.SwingSide, spec.Slump));
        }

        return joints.ToArray();
    }

    /// <summary>
    /// A hinge's axis. <paramref name="measured"/> is the model's own, made perpendicular to the
    /// twist axis and used wherever it is long enough; otherwise the axis is the cross product of
    /// the twist axis and <paramref name="toward"/>, and failing that any perpendicular.
    /// </summary>
    /// <remarks>
    /// The result is turned so that the joint bends toward <paramref name="toward"/>.
    /// </remarks>
    public static Vector3f HingeAxis(Vector3f twist, Vector3f measured, Vector3f toward)
    {
        // Removing the twist component leaves only the part of the measured axis that can serve as
        // a hinge; a measured axis along the bone leaves nearly nothing and falls through.
        Vector3f bendAxis = measured - twist * Vector3f.Dot(measured, twist);
        if (bendAxis.LengthSquared < 0.0001f)
        {
            bendAxis = Vector3f.Cross(twist, toward);
        }

        if (bendAxis.LengthSquared < 1e-08f)
        {
            // Parallel bone and bend axes (an elbow hanging straight down): any hinge is the same.
            bendAxis = Perpendicular(twist);
        }

        bendAxis = bendAxis.Normalized();

        // Keep the bend direction toward the given one.
        if (toward.LengthSquared > 0f && Vector3f.Dot(Vector3f.Cross(bendAxis, twist), toward) < 0f)
        {
            bendAxis = -bendAxis;
        }

        return bendAxis;
    }

    private static int[,] HopsOf(int[] parentBody)
    {
        int n = parentBody.Length;
        var children = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            children[i] = new List<int>();
        }

        for (int i = 0; i < n; i++)
        {
            if (parentBody[i] >= 0)
            {
                // This list holds every neighbour, parent and children alike, so hops are counted
                // through the tree in both directions.
                children[i].Add(parentBody[i]);
                children[parentBody[i]].Add(i);
            }
        }

        var hops = new int[n, n];
        var queue = new Queue<int>();
        for (int source = 0; source < n; source++)
        {
            for (int i = 0; i < n; i++)
            {
                // n stands for not yet reached; no path in a tree of n bodies is that long.
                hops[source, i] = i == source ? 0 : n;
            }

            queue.Clear();
            queue.Enqueue(source);
            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                foreach (int next in children[at])
                {
                    if (hops[source, next] == n && next != source)
                    {
                        hops[source, next] = hops[source, at] + 1;
                        queue.Enqueue(next);
                    }
                }
            }
        }

        return hops;
    }
}
