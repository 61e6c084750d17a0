/*
 * Simulates one ragdoll as a set of capsule-shaped bones using position-based dynamics. Each tick,
 * Step queries the world once for ground and walls. Each sub-step then integrates gravity and
 * motion, runs alternating passes of ground and wall contacts, bone-against-bone pushes and joint
 * limits that move positions and orientations directly, and rebuilds velocities from how far each
 * bone moved. Corrections flagged as repair are subtracted during that rebuild so push-outs do not
 * become speed, while joint attachment pulls stay as velocity. An optional carried object becomes
 * one extra bone joined to a host bone, and after the sub-steps the body's average motion feeds
 * the settle damping and sleep counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Physics;

namespace GarnoVik.Game.Igi1.Physics;

/// <summary>
/// One corpse's finite-body state.
/// </summary>
public sealed class RagdollBody
{
    /// <summary>The world's gravity, in units per tick squared.</summary>
    public const double Gravity = 44.600887298583984;

    /// <summary>What a limb keeps of its speed over one tick.</summary>
    public const double LinearDamping = 0.99;

    /// <summary>What a limb keeps of its spin over the same interval. See <see cref="LinearDamping"/>.</summary>
    public const double AngularDamping = 0.88;

    /// <summary>Keeps a joint from vibrating out of its limits under repeated solver passes.</summary>
    public const double JointDamping = 0.25;

    /// <summary>Ragdoll contacts do not bounce.</summary>
    public const double Restitution = 0.0;

    /// <summary>How much tangential motion a limb loses when it meets a surface.</summary>
    public const double Friction = 0.4;

    /// <summary>The fraction of spin a limb loses in each contact.</summary>
    public const double TorsionalFriction = 0.15;

    /// <summary>Depth a limb may sink into a surface before the solver starts correcting, in units.</summary>
    public const double PenetrationSlop = 82.0;

    /// <summary>Fastest a limb may be thrown out of a penetration, in units per tick.</summary>
    public const double MaximumDepenetrationSpeed = 205.0;

    /// <summary>Average motion below this counts as settled, in units per tick.</summary>
    public const double RestThresholdInUnits = 20.0;

    /// <summary>Average motion below which a body in contact ramps up its settle damping, in units per tick.</summary>
    public const double SettleSpeedInUnits = 160.0;

    /// <summary>How long motion must stay below <see cref="RestThresholdInUnits"/> before a body sleeps, in ticks.</summary>
    public const int RestTicks = 12;

    /// <summary>
    /// How long contact motion must continue before the damping ramps to its full strength, in ticks.
    /// </summary>
    public const int SettleRampTicks = 18;

    /// <summary>
    /// The most ticks a body is left to move before it is put to rest unconditionally.
    /// </summary>
    public const int MaximumActiveTicks = 300;

    /// <summary>The extra damping a fully settled body receives, in <c>[0, 1]</c>.</summary>
    public const double SettleDamping = 0.7;

    /// <summary>Wall probes behind each limb: one along its motion, one away from the body's middle.</summary>
    public const int WallProbes = 2;

    /// <summary>Solver passes over the skeleton per sub-step. Joints and contacts feed each other.</summary>
    public const int SolverPasses = 2;

    /// <summary>
    /// How fully each joint's bend is closed per pass, in <c>[0, 1]</c>.
    /// </summary>
    public const double JointStiffness = 0.4;

    /// <summary>Passes of the joint solve per constraint pass.</summary>
    public const int JointIterations = 1;

    /// <summary>
    /// How far a limb may get from the body's origin before the body is declared dead and stops moving.
    /// </summary>
    public const double RunawayDistanceInUnits = 409_600.0;

    private readonly RagdollSkeleton _rig;
    private readonly int _boneCount;
    /// <summary>
    /// Index of the carried bone, placed right after the rig's bones, or -1 when nothing is
    /// carried; HasAttachment and the attachment properties test it.
    /// </summary>
    private readonly int _carried;
    /// <summary>
    /// The rig's joints, plus one joint to the carried bone when an attachment exists; each
    /// sub-step solves and damps them.
    /// </summary>
    private readonly RagdollJoint[] _links;
    /// <summary>
    /// Bone pairs that SolveSelfCollision tests for capsule overlap.
    /// </summary>
    private readonly RagdollPair[] _pairs;
    private readonly float[] _inverseMass;
    private readonly Vector3f[] _aim;
    /// <summary>
    /// Each bone's mass-centre offset in its own frame; PositionOf subtracts the rotated offset
    /// from _position to get the bone's origin.
    /// </summary>
    private readonly Vector3f[] _centre;
    private readonly float[] _halfLength;
    private readonly float[] _radius;
    private readonly Matrix3f[] _localInverseInertia;
    /// <summary>
    /// World position of each bone's mass centre, the point the solver moves; its length sets the
    /// bone count, including any carried bone.
    /// </summary>
    private readonly Vector3d[] _position;
    private readonly Quaternion32[] _orientation;
    private readonly Vector3d[] _velocity;
    private readonly Vector3d[] _spin;
    /// <summary>
    /// Pose at the start of the current sub-step; Recover turns the difference from it into
    /// velocity and spin.
    /// </summary>
    private readonly Vector3d[] _priorPosition;
    private readonly Quaternion32[] _priorOrientation;
    private readonly Matrix3f[] _inverseInertia;
    /// <summary>
    /// Positions at the start of the tick, used only to measure the tick's average movement.
    /// </summary>
    private readonly Vector3d[] _tickStart;
    /// <summary>
    /// Scratch buffer for the parent-relative orientations that Pose builds.
    /// </summary>
    private readonly Quaternion32[] _local;
    /// <summary>
    /// Positional correction from repair-flagged pushes in this sub-step; Recover subtracts it so
    /// being pushed out of a surface does not turn into speed.
    /// </summary>
    private readonly Vector3d[] _repair;
    /// <summary>
    /// Rotation added by repair-flagged corrections in this sub-step, in the same rotation-vector
    /// form that Turn applies.
    /// </summary>
    private readonly Vector3d[] _repairSpin;
    /// <summary>
    /// Cached rotation matrix per bone; Rotation rebuilds it only when the matching stale flag was
    /// set by an orientation change.
    /// </summary>
    private readonly Matrix3f[] _rotation;
    private readonly bool[] _rotationStale;
    /// <summary>
    /// Ground height under three samples per bone, at bone*3 + 0, 1, 2 for the lower axis end, the
    /// middle and the upper axis end; _grounded says whether each was found.
    /// </summary>
    private readonly double[] _surface;
    private readonly bool[] _grounded;
    /// <summary>
    /// Wall hit per probe, at bone*WallProbes + 0 for the motion probe and + 1 for the outward
    /// probe.
    /// </summary>
    private readonly Vector3d[] _wallPoint;
    private readonly Vector3d[] _wallNormal;
    private readonly bool[] _walled;
    /// <summary>
    /// Contacts recorded on the first solver pass of a sub-step, with five slots per bone: three
    /// ground samples and two wall probes.
    /// </summary>
    private readonly int[] _contactBone;
    private readonly Vector3d[] _contactArm;
    private readonly Vector3d[] _contactNormal;
    /// <summary>
    /// Normal speed of each contact point when it was recorded, the input for the restitution
    /// target.
    /// </summary>
    private readonly double[] _contactApproach;
    /// <summary>
    /// Contacts recorded in the latest sub-step; once Step's loop ends it reflects only the last
    /// sub-step.
    /// </summary>
    private int _contactCount;
    /// <summary>
    /// Consecutive ticks with average movement under RestThresholdInUnits.
    /// </summary>
    private int _stillTicks;
    /// <summary>
    /// Settle ramp counter, kept in [0, SettleRampTicks]; it drives the extra damping computed in
    /// Step.
    /// </summary>
    private int _restingTicks;
    /// <summary>
    /// Ticks stepped since creation or since the last wake from rest; MaximumActiveTicks caps it.
    /// </summary>
    private int _age;

    /// <summary>
    /// Stores the given position and orientation arrays as they are, so steps write into them.
    /// Their length sets the bone count, which with an attachment includes the carried bone at
    /// index rig.BoneCount.
    /// </summary>
    private RagdollBody(
        RagdollSkeleton rig,
        Vector3d origin,
        Vector3d[] position,
        Quaternion32[] orientation,
        RagdollBone? attachment,
        int host)
    {
        _rig = rig;
        Origin = origin;
        _position = position;
        _orientation = orientation;
        _boneCount = rig.BoneCount;
        _carried = attachment.HasValue ? rig.BoneCount : -1;

        int count = position.Length;
        _velocity = new Vector3d[count];
        _spin = new Vector3d[count];
        _priorPosition = new Vector3d[count];
        _priorOrientation = new Quaternion32[count];
        _inverseInertia = new Matrix3f[count];
        _tickStart = new Vector3d[count];
        // Sized to the rig only, since Pose leaves the carried bone out.
        _local = new Quaternion32[_boneCount];
        _rotation = new Matrix3f[count];
        _rotationStale = new bool[count];

        List<RagdollJoint> links = rig.Joints.ToList();
        List<RagdollPair> pairs = rig.SelfCollisionPairs.ToList();
        // The attachment joint ties the host bone's origin to the carried bone's origin: both
        // anchors are the negated mass-centre offsets, because anchors are measured from each
        // bone's mass centre.
        if (attachment.HasValue)
        {
            RagdollBone carried = attachment.GetValueOrDefault();
            RagdollBone holder = rig.BoneAt(host);
            links.Add(new RagdollJoint(
                host, _carried, -holder.Centre, -carried.Centre, carried.Aim, 0.5235988f, -0.5235988f, 0.5235988f));
            // The carried bone may collide with every bone that HopsBetween puts at two or more
            // from the host, so the host and its direct neighbours never push against it.
            for (int bone = 0; bone < rig.BoneCount; bone++)
            {
                if (rig.HopsBetween(host, bone) >= 2)
                {
                    pairs.Add(new RagdollPair(bone, _carried));
                }
            }
        }

        _links = links.ToArray();
        _pairs = pairs.ToArray();

        _inverseMass = new float[count];
        _aim = new Vector3f[count];
        _centre = new Vector3f[count];
        _halfLength = new float[count];
        _radius = new float[count];
        _localInverseInertia = new Matrix3f[count];
        for (int bone = 0; bone < count; bone++)
        {
            // Indices past the rig's bones read the attachment's shape, which requires an
            // attachment whenever the arrays are longer than the rig.
            RagdollBone shape = bone < rig.BoneCount ? rig.BoneAt(bone) : attachment!.Value;
            _inverseMass[bone] = shape.InverseMass;
            _aim[bone] = shape.Aim;
            _centre[bone] = shape.Centre;
            _halfLength[bone] = shape.HalfLength;
            _radius[bone] = shape.Radius;
            _localInverseInertia[bone] = shape.InverseInertia;
        }

        // The stale flags start false, so these initial matrices serve until the first orientation
        // change.
        for (int bone = 0; bone < count; bone++)
        {
            _rotation[bone] = BonePose.ToMatrix(orientation[bone]);
        }

        _surface = new double[count * 3];
        _grounded = new bool[count * 3];
        _wallPoint = new Vector3d[count * WallProbes];
        _wallNormal = new Vector3d[count * WallProbes];
        _walled = new bool[count * WallProbes];
        _repair = new Vector3d[count];
        _repairSpin = new Vector3d[count];
        _contactBone = new int[count * 5];
        _contactArm = new Vector3d[count * 5];
        _contactNormal = new Vector3d[count * 5];
        _contactApproach = new double[count * 5];
    }

    /// <summary>False once the body has diverged and was stopped.</summary>
    public bool IsValid { get; private set; } = true;

    public RagdollSkeleton Rig => _rig;

    public Vector3d Origin { get; }

    public bool IsAtRest { get; private set; }

    public int BoneCount => _boneCount;

    public bool HasAttachment => _carried >= 0;

    public Vector3f AttachmentPosition
    {
        get
        {
            if (_carried < 0)
            {
                return default;
            }

            // The carried bone's origin relative to Origin, in single precision; zero when nothing
            // is carried.
            Vector3d position = _position[_carried] - Turned(_carried, _centre[_carried]) - Origin;
            return new Vector3f((float)position.X, (float)position.Y, (float)position.Z);
        }
    }

    public Matrix3f AttachmentRotation => _carried >= 0 ? Rotation(_carried) : Matrix3f.Identity;

    /// <summary>The mass-weighted centre of the skeleton's bones.</summary>
    public Vector3d Centre
    {
        // Only the rig's bones count, never the carried bone; with no total mass it falls back to
        // Origin.
        get
        {
            Vector3d sum = Vector3d.Zero;
            double totalMass = 0d;
            for (int bone = 0; bone < _boneCount; bone++)
            {
                double mass = 1d / _inverseMass[bone];
                sum += _position[bone] * mass;
                totalMass += mass;
            }

            return totalMass > 0d ? sum / totalMass : Origin;
        }
    }

    public Vector3d PositionOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone, nameof(bone));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _position.Length, nameof(bone));
        // Converts the stored mass centre back to the bone's origin by removing the rotated centre
        // offset.
        return _position[bone] - Turned(bone, _centre[bone]);
    }

    public Quaternion32 OrientationOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone, nameof(bone));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _orientation.Length, nameof(bone));
        return _orientation[bone];
    }

    /// <summary>
    /// The bone's inverse mass turns the momentum into a velocity change. Waking a resting body
    /// resets its age, giving it a full MaximumActiveTicks again, while impulses to a moving body
    /// leave the age running. The still-tick count restarts either way.
    /// </summary>
    public void AddImpulse(int bone, Vector3d momentum)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone, nameof(bone));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _position.Length, nameof(bone));
        _velocity[bone] += momentum * _inverseMass[bone];
        if (IsAtRest)
        {
            _age = 0;
        }

        IsAtRest = false;
        _stillTicks = 0;
    }

    /// <summary>
    /// Adds the same velocity to every bone, carried bone included, and wakes the body under the
    /// same age rule as AddImpulse.
    /// </summary>
    public void AddVelocity(Vector3d velocityPerTick)
    {
        for (int bone = 0; bone < _velocity.Length; bone++)
        {
            _velocity[bone] += velocityPerTick;
        }

        if (IsAtRest)
        {
            _age = 0;
        }

        IsAtRest = false;
        _stillTicks = 0;
    }

    /// <summary>Advances the body by one tick, split into <paramref name="substeps"/> sub-steps.</summary>
    public void Step(RagdollWorld world, int substeps, double gravityScale = 1d)
    {
        ArgumentNullException.ThrowIfNull(world, nameof(world));
        ArgumentOutOfRangeException.ThrowIfLessThan(substeps, 1, nameof(substeps));
        ArgumentOutOfRangeException.ThrowIfNegative(gravityScale, nameof(gravityScale));
        // A resting body stays frozen until AddImpulse or AddVelocity wakes it.
        if (IsAtRest)
        {
            return;
        }

        // Surveying once per tick means every sub-step collides against the same ground and wall
        // samples.
        _position.CopyTo(_tickStart, 0);
        Survey(world);

        // Velocities are per tick, so each sub-step takes its share of gravity, and damping is
        // raised to the step-th power. With 4 sub-steps, gravity adds 44.6 * 0.25 ≈ 11.15 per
        // sub-step, and linear damping is 0.99^0.25 per sub-step, 0.99 per tick.
        double step = 1d / substeps;
        double gravity = Gravity * gravityScale * step;
        // Settle damping fades in with _restingTicks. At 9 of 18 ticks, settle is 0.5 and
        // settleKeeps is 1 - 0.7 * 0.5 = 0.65, so a tick keeps 0.99 * 0.65 ≈ 0.64 of linear speed.
        double settle = Math.Clamp(_restingTicks / (double)SettleRampTicks, 0d, 1d);
        double settleKeeps = 1d - SettleDamping * settle;
        double linear = Math.Pow(LinearDamping * settleKeeps, step);
        double angular = Math.Pow(AngularDamping * settleKeeps, step);
        double jointKeeps = Math.Pow(1d - JointDamping, step);

        // Positions move first and the constraints correct them. Recover then derives velocities
        // from the result, and only afterwards are contact velocities and joint spin adjusted,
        // because Recover overwrites any earlier velocity edits.
        for (int substep = 0; substep < substeps; substep++)
        {
            Integrate(step, gravity);
            // Contacts are recorded fresh each sub-step, and only on the first solver pass, so one
            // touching point is not counted twice.
            _contactCount = 0;
            for (int pass = 0; pass < SolverPasses; pass++)
            {
                SolveContacts(step, pass == 0);
                SolveSelfCollision(step);
                SolveJoints();
            }

            Recover(step, linear, angular);
            SolveContactVelocities();
            DampJoints(jointKeeps);
        }

        // A non-finite or runaway position marks the body invalid and freezes it.
        if (!IsSane())
        {
            IsValid = false;
            IsAtRest = true;
            return;
        }

        double travelled = 0d;
        for (int bone = 0; bone < _position.Length; bone++)
        {
            travelled += Vector3d.Distance(_tickStart[bone], _position[bone]);
        }

        double averageMovement = travelled / _position.Length;
        // Touching something while moving slowly raises the counter by one; otherwise it drops by
        // two, so settle damping fades out twice as fast as it builds.
        _restingTicks = _contactCount > 0 && averageMovement < SettleSpeedInUnits
            ? Math.Min(_restingTicks + 1, SettleRampTicks)
            : Math.Max(0, _restingTicks - 2);
        _age++;
        Track(averageMovement);
    }

    /// <summary>
    /// Rebuilds each rig bone's orientation relative to its parent, with a parent of -1 marking a
    /// root. It then evaluates the skeleton with bone 0's origin, relative to Origin, as the root
    /// translation.
    /// </summary>
    public BonePose Pose()
    {
        for (int bone = 0; bone < _boneCount; bone++)
        {
            int parent = _rig.Skeleton.Parents[bone];
            Quaternion32 parentOrientation = parent == -1 ? Quaternion32.Identity : _orientation[parent];
            _local[bone] = (parentOrientation.Conjugate() * _orientation[bone]).Normalized();
        }

        Vector3d root = PositionOf(0) - Origin;
        return BonePose.Evaluate(
            _rig.Skeleton,
            _local,
            new Vector3f((float)root.X, (float)root.Y, (float)root.Z),
            null);
    }

    /// <summary>
    /// Reach covers the capsule's extent, the slop and one tick of travel at the current speed.
    /// </summary>
    private void Survey(RagdollWorld world)
    {
        // Unweighted average of bone positions, unlike the mass-weighted Centre; it sets the
        // outward probe direction.
        Vector3d middle = Vector3d.Zero;
        for (int bone = 0; bone < _position.Length; bone++)
        {
            middle += _position[bone];
        }

        middle /= (double)_position.Length;

        for (int bone = 0; bone < _position.Length; bone++)
        {
            double reach = _radius[bone] + _halfLength[bone] + PenetrationSlop + _velocity[bone].Length;
            Vector3d outward = _position[bone] - middle;
            int probe = bone * WallProbes;
            Vector3d heading = _velocity[bone];
            _walled[probe] = world.TrySurface(_position[bone], heading, reach, ref _wallPoint[probe], ref _wallNormal[probe]);

            int second = probe + 1;
            // When both probes point the same way, the first result is copied instead of queried
            // again.
            if (SameRayDirection(heading, outward))
            {
                _walled[second] = _walled[probe];
                _wallPoint[second] = _wallPoint[probe];
                _wallNormal[second] = _wallNormal[probe];
            }
            else
            {
                _walled[second] = world.TrySurface(_position[bone], outward, reach, ref _wallPoint[second], ref _wallNormal[second]);
            }

            Vector3d axis = Turned(bone, _aim[bone]) * (double)_halfLength[bone];
            // A capsule no longer than its radius is sampled once at its centre, with the result
            // copied to all three slots. Longer ones are sampled at both axis ends and the middle.
            if (_halfLength[bone] <= _radius[bone])
            {
                int sample = bone * 3;
                _grounded[sample] = world.TryGround(_position[bone], ref _surface[sample]);
                _grounded[sample + 1] = _grounded[sample];
                _grounded[sample + 2] = _grounded[sample];
                _surface[sample + 1] = _surface[sample];
                _surface[sample + 2] = _surface[sample];
            }
            else
            {
                for (int end = -1; end <= 1; end++)
                {
                    int sample = bone * 3 + end + 1;
                    _grounded[sample] = world.TryGround(_position[bone] + axis * (double)end, ref _surface[sample]);
                }
            }
        }
    }

    /// <summary>
    /// True only for two non-zero vectors that are exactly parallel, with a cross product of
    /// exactly zero, and point the same way.
    /// </summary>
    private static bool SameRayDirection(Vector3d first, Vector3d second)
    {
        return first.LengthSquared > 0d
            && second.LengthSquared > 0d
            && Vector3d.Cross(first, second) == Vector3d.Zero
            && Vector3d.Dot(first, second) > 0d;
    }

    /// <summary>
    /// Pushes bones out of the ground samples and wall planes found by Survey. Each push is capped
    /// at MaximumDepenetrationSpeed scaled to the sub-step and marked as repair, so it moves the
    /// bone without adding speed.
    /// </summary>
    private void SolveContacts(double step, bool record)
    {
        double limit = MaximumDepenetrationSpeed * step;
        for (int bone = 0; bone < _position.Length; bone++)
        {
            Vector3d axis = Turned(bone, _aim[bone]) * (double)_halfLength[bone];
            for (int end = -1; end <= 1; end++)
            {
                int sample = bone * 3 + end + 1;
                if (!_grounded[sample])
                {
                    continue;
                }

                Vector3d point = _position[bone] + axis * (double)end;
                // Ground acts as a plane with normal +Z, and the slop lets a capsule sink before
                // it is corrected. For surface 0, radius 100 and sample Z 10, depth is 100 - 10 -
                // 82 = 8; at the middle sample, where the arm is zero, the bone rises exactly 8.
                double depth = _surface[sample] + _radius[bone] - point.Z - PenetrationSlop;
                if (depth <= 0d)
                {
                    continue;
                }

                // The arm from the mass centre to an end sample lets that contact also tilt the
                // bone.
                Vector3d arm = point - _position[bone];
                Remember(record, bone, arm, Vector3d.UnitZ);
                ApplyPositional(-1, bone, Vector3d.Zero, arm, Vector3d.UnitZ, Math.Min(depth, limit), true);
            }

            for (int side = 0; side < WallProbes; side++)
            {
                int probe = bone * WallProbes + side;
                if (!_walled[probe])
                {
                    continue;
                }

                // Signed distance of the mass centre from the wall plane; wall pushes use a zero
                // arm, so they never rotate the bone.
                double distance = Vector3d.Dot(_position[bone] - _wallPoint[probe], _wallNormal[probe]);
                double depth = _radius[bone] - distance - PenetrationSlop;
                if (depth <= 0d)
                {
                    continue;
                }

                Remember(record, bone, Vector3d.Zero, _wallNormal[probe]);
                ApplyPositional(-1, bone, Vector3d.Zero, Vector3d.Zero, _wallNormal[probe], Math.Min(depth, limit), true);
            }
        }
    }

    /// <summary>
    /// Stores the contact point's normal speed, spin included, at the moment of recording. Capacity
    /// is five per bone, exactly one pass's worth, and any contact beyond it is dropped.
    /// </summary>
    private void Remember(bool record, int bone, Vector3d arm, Vector3d normal)
    {
        if (!record || _contactCount >= _contactBone.Length)
        {
            return;
        }

        _contactBone[_contactCount] = bone;
        _contactArm[_contactCount] = arm;
        _contactNormal[_contactCount] = normal;
        _contactApproach[_contactCount] = Vector3d.Dot(_velocity[bone] + Vector3d.Cross(_spin[bone], arm), normal);
        _contactCount++;
    }

    /// <summary>
    /// Pairs whose centres are farther apart than both half lengths and radii combined cannot touch
    /// and are skipped. Closest points between the two capsule axes are then found by projecting
    /// back and forth between the segments twice.
    /// </summary>
    private void SolveSelfCollision(double step)
    {
        double limit = MaximumDepenetrationSpeed * step;
        for (int index = 0; index < _pairs.Length; index++)
        {
            RagdollPair pair = _pairs[index];
            double reach = _halfLength[pair.First] + _halfLength[pair.Second] + _radius[pair.First] + _radius[pair.Second];
            if (Vector3d.DistanceSquared(_position[pair.First], _position[pair.Second]) > reach * reach)
            {
                continue;
            }

            Vector3d firstAxis = Turned(pair.First, _aim[pair.First]) * (double)_halfLength[pair.First];
            Vector3d secondAxis = Turned(pair.Second, _aim[pair.Second]) * (double)_halfLength[pair.Second];
            Vector3d firstStart = _position[pair.First] - firstAxis;
            Vector3d firstEnd = _position[pair.First] + firstAxis;
            Vector3d secondStart = _position[pair.Second] - secondAxis;
            Vector3d secondEnd = _position[pair.Second] + secondAxis;

            Vector3d onFirst = Vector3d.ClosestOnSegment(firstStart, firstEnd, _position[pair.Second]);
            Vector3d onSecond = Vector3d.ClosestOnSegment(secondStart, secondEnd, onFirst);
            onFirst = Vector3d.ClosestOnSegment(firstStart, firstEnd, onSecond);
            onSecond = Vector3d.ClosestOnSegment(secondStart, secondEnd, onFirst);

            Vector3d gap = onFirst - onSecond;
            double distance = gap.Length;
            double contact = _radius[pair.First] + _radius[pair.Second];
            // A positive distance is needed to define the push direction, so coincident closest
            // points are skipped.
            if (distance >= contact || distance <= 0d)
            {
                continue;
            }

            // The normal points from the second bone toward the first and the violation is
            // negative. The first bone is therefore pushed along the normal and the second against
            // it, separating them by at most limit.
            ApplyPositional(
                pair.First,
                pair.Second,
                onFirst - _position[pair.First],
                onSecond - _position[pair.Second],
                gap / distance,
                -Math.Min(contact - distance, limit),
                true);
        }
    }

    /// <summary>
    /// Runs after Recover, so it edits the rebuilt velocities. Each contact sets its point's normal
    /// speed to the restitution target, which is zero here whether the point was approaching or
    /// leaving. It then removes 40% of the remaining slide and cuts the whole spin by
    /// TorsionalFriction, once per contact on that bone.
    /// </summary>
    private void SolveContactVelocities()
    {
        for (int contact = 0; contact < _contactCount; contact++)
        {
            int bone = _contactBone[contact];
            Vector3d arm = _contactArm[contact];
            Vector3d normal = _contactNormal[contact];

            Vector3d motion = _velocity[bone] + Vector3d.Cross(_spin[bone], arm);
            double target = Math.Min(-Restitution * _contactApproach[contact], 0d);
            ApplyVelocity(bone, arm, normal * (target - Vector3d.Dot(motion, normal)));

            motion = _velocity[bone] + Vector3d.Cross(_spin[bone], arm);
            Vector3d slide = motion - normal * Vector3d.Dot(motion, normal);
            if (slide.LengthSquared > 0d)
            {
                // Capping friction at 1 means it can at most stop the slide, never reverse it.
                ApplyVelocity(bone, arm, slide * -Math.Min(Friction, 1d));
            }

            _spin[bone] *= 1d - TorsionalFriction;
        }
    }

    /// <summary>
    /// Divides the wanted velocity change at the arm by the generalized mass along its direction,
    /// so the point's velocity changes by exactly that amount in that direction. Zero-length
    /// changes and zero resistance do nothing.
    /// </summary>
    private void ApplyVelocity(int bone, Vector3d arm, Vector3d change)
    {
        double size = change.Length;
        if (size <= 0d)
        {
            return;
        }

        double resistance = GeneralizedMass(bone, arm, change / size);
        if (resistance <= 0d)
        {
            return;
        }

        Vector3d impulse = change / resistance;
        _velocity[bone] += impulse * (double)_inverseMass[bone];
        Vector3d twist = Vector3d.Cross(arm, impulse);
        _spin[bone] += RagdollSolver.Rotate(ref _inverseInertia[bone], ref twist);
    }

    /// <summary>
    /// Saves the sub-step's starting pose, clears the repair accumulators, adds gravity along -Z
    /// and advances each bone by its velocity and spin. The world inverse inertia, R * I⁻¹ * Rᵀ, is
    /// refreshed only here and then reused through the solver passes while Turn keeps changing
    /// orientations.
    /// </summary>
    private void Integrate(double step, double gravity)
    {
        for (int bone = 0; bone < _position.Length; bone++)
        {
            _priorPosition[bone] = _position[bone];
            _priorOrientation[bone] = _orientation[bone];
            _repair[bone] = Vector3d.Zero;
            _repairSpin[bone] = Vector3d.Zero;
            _velocity[bone] += new Vector3d(0d, 0d, -gravity);
            _position[bone] += _velocity[bone] * step;
            _orientation[bone] = RagdollSolver.Advance(_orientation[bone], _spin[bone], step);
            _rotationStale[bone] = true;
            Matrix3f rotation = Rotation(bone);
            _inverseInertia[bone] = rotation * _localInverseInertia[bone] * rotation.Transposed();
        }
    }

    /// <summary>
    /// A bone that moved down 3 and was lifted 2 by a contact has a net motion of -1; minus a
    /// repair of 2 gives -3, the same motion it had before the lift. The push therefore adds no
    /// upward speed, and SolveContactVelocities later clears the normal part.
    /// </summary>
    private void Recover(double step, double linear, double angular)
    {
        for (int bone = 0; bone < _position.Length; bone++)
        {
            _velocity[bone] = (_position[bone] - _priorPosition[bone] - _repair[bone]) / step * linear;
            _spin[bone] = (RagdollSolver.Recover(_priorOrientation[bone], _orientation[bone], step) - _repairSpin[bone] / step) * angular;
        }
    }

    /// <summary>
    /// Separates two bodies along normal by violation, shared by generalized mass; index -1 stands
    /// for the immovable world and takes no share. The first body moves by the impulse times its
    /// inverse mass and the second by the opposite, each also turned about its arm. With repair
    /// set, the shifts and turns go into the accumulators that Recover subtracts.
    /// </summary>
    private void ApplyPositional(
        int first,
        int second,
        Vector3d firstArm,
        Vector3d secondArm,
        Vector3d normal,
        double violation,
        bool repair = false)
    {
        double firstMass = first < 0 ? 0d : GeneralizedMass(first, firstArm, normal);
        double secondMass = second < 0 ? 0d : GeneralizedMass(second, secondArm, normal);
        double total = firstMass + secondMass;
        if (total <= 0d)
        {
            return;
        }

        Vector3d impulse = normal * (-violation / total);
        if (first >= 0)
        {
            Vector3d shift = impulse * (double)_inverseMass[first];
            Vector3d twist = Vector3d.Cross(firstArm, impulse);
            Vector3d turn = RagdollSolver.Rotate(ref _inverseInertia[first], ref twist);
            _position[first] += shift;
            Turn(first, turn);
            if (repair)
            {
                _repair[first] += shift;
                _repairSpin[first] += turn;
            }
        }

        if (second >= 0)
        {
            Vector3d shift = impulse * (double)_inverseMass[second];
            Vector3d twist = -Vector3d.Cross(secondArm, impulse);
            Vector3d turn = RagdollSolver.Rotate(ref _inverseInertia[second], ref twist);
            _position[second] -= shift;
            Turn(second, turn);
            if (repair)
            {
                _repair[second] -= shift;
                _repairSpin[second] += turn;
            }
        }
    }

    /// <summary>
    /// Inverse mass plus (arm × n) · I⁻¹ (arm × n): how readily the point at arm moves along n.
    /// With a zero arm it is just the inverse mass.
    /// </summary>
    private double GeneralizedMass(int bone, Vector3d arm, Vector3d normal)
    {
        Vector3d twist = Vector3d.Cross(arm, normal);
        return _inverseMass[bone] + Vector3d.Dot(twist, RagdollSolver.Rotate(ref _inverseInertia[bone], ref twist));
    }

    /// <summary>
    /// Applies a rotation vector directly by advancing with a unit step.
    /// </summary>
    private void Turn(int bone, Vector3d turn)
    {
        _orientation[bone] = RagdollSolver.Advance(_orientation[bone], turn, 1d);
        _rotationStale[bone] = true;
    }

    private Matrix3f Rotation(int bone)
    {
        if (_rotationStale[bone])
        {
            _rotation[bone] = BonePose.ToMatrix(_orientation[bone]);
            _rotationStale[bone] = false;
        }

        return _rotation[bone];
    }

    /// <summary>
    /// Rotates a bone-local vector into world space by the bone's current orientation.
    /// </summary>
    private Vector3d Turned(int bone, Vector3d local)
    {
        Matrix3f rotation = Rotation(bone);
        return RagdollSolver.Rotate(ref rotation, ref local);
    }

    private Vector3d Turned(int bone, Vector3f local)
    {
        return Turned(bone, new Vector3d(local.X, local.Y, local.Z));
    }

    /// <summary>
    /// Single-precision counterpart of Turned, used for joint axes.
    /// </summary>
    private Vector3f Direction(int bone, Vector3f local)
    {
        Matrix3f rotation = Rotation(bone);
        return RagdollSolver.Rotate(ref rotation, ref local);
    }

    /// <summary>
    /// Removes value's component along axis; the result is perpendicular only when axis has unit
    /// length.
    /// </summary>
    private static Vector3f Perpendicular(Vector3f value, Vector3f axis)
    {
        return value - axis * Vector3f.Dot(value, axis);
    }

    /// <summary>
    /// Fails on any non-finite coordinate or any bone farther than RunawayDistanceInUnits from
    /// Origin, comparing squared distances.
    /// </summary>
    private bool IsSane()
    {
        for (int bone = 0; bone < _position.Length; bone++)
        {
            Vector3d position = _position[bone];
            if (!double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(position.Z))
            {
                return false;
            }

            if (Vector3d.DistanceSquared(position, Origin) > RunawayDistanceInUnits * RunawayDistanceInUnits)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Age is checked before stillness, so after MaximumActiveTicks ticks the body rests even while
    /// moving. Otherwise it rests after RestTicks consecutive slow ticks, and any faster tick
    /// restarts the count.
    /// </summary>
    private void Track(double averageMovement)
    {
        if (_age >= MaximumActiveTicks)
        {
            IsAtRest = true;
            return;
        }

        if (averageMovement < RestThresholdInUnits)
        {
            _stillTicks++;
            if (_stillTicks >= RestTicks)
            {
                IsAtRest = true;
            }
        }
        else
        {
            _stillTicks = 0;
        }
    }

    /// <summary>
    /// Moves each joint's parent and child spins toward each other by equal and opposite amounts,
    /// keeping their sum and multiplying their difference by survives. With 4 sub-steps, survives
    /// is 0.75^0.25, so over a tick this alone leaves 75% of the relative spin.
    /// </summary>
    private void DampJoints(double survives)
    {
        for (int index = 0; index < _links.Length; index++)
        {
            RagdollJoint link = _links[index];
            Vector3d shared = (_spin[link.Child] - _spin[link.Parent]) * (1d - survives) * 0.5;
            _spin[link.Child] -= shared;
            _spin[link.Parent] += shared;
        }
    }

    /// <summary>
    /// Links are walked from last to first, each having its angle limited before its anchors are
    /// joined.
    /// </summary>
    private void SolveJoints()
    {
        for (int iteration = 0; iteration < JointIterations; iteration++)
        {
            for (int index = _links.Length - 1; index >= 0; index--)
            {
                RagdollJoint link = _links[index];
                SolveDeviation(link);
                SolveAttachment(link);
            }
        }
    }

    /// <summary>
    /// Closes the whole gap between the parent's and child's anchor points in one go, pulling each
    /// toward the other by generalized mass. It is not repair-flagged, so Recover turns the pull
    /// into velocity and bones drag each other.
    /// </summary>
    private void SolveAttachment(RagdollJoint link)
    {
        Vector3d parentArm = Turned(link.Parent, link.ParentAnchor);
        Vector3d childArm = Turned(link.Child, link.ChildAnchor);
        Vector3d gap = _position[link.Parent] + parentArm - (_position[link.Child] + childArm);
        double distance = gap.Length;
        if (distance <= 0d)
        {
            return;
        }

        ApplyPositional(link.Parent, link.Child, parentArm, childArm, gap / distance, distance, false);
    }

    /// <summary>
    /// The relative rotation is flipped to W ≥ 0, which keeps 2·atan2(|v|, W) in [0, π]. Only the
    /// part beyond SwingLimit is corrected, and only JointStiffness of it per pass. An angle of 1.0
    /// against a limit of 0.6 leaves excess 0.4 and a turn of 0.16, about an axis taken into world
    /// space by the parent's rotation.
    /// </summary>
    private void SolveDeviation(RagdollJoint link)
    {
        Quaternion32 relative = (_orientation[link.Parent].Conjugate() * _orientation[link.Child]).Normalized();
        if (relative.W < 0f)
        {
            relative = new Quaternion32(-relative.X, -relative.Y, -relative.Z, -relative.W);
        }

        Vector3f axis = relative.Vector;
        float sine = axis.Length;
        // Near-zero rotations have no usable axis and are left alone.
        if (sine <= 1e-06f)
        {
            return;
        }

        float excess = 2f * MathF.Atan2(sine, relative.W) - link.SwingLimit;
        if (excess <= 0f)
        {
            return;
        }

        Vector3f worldAxis = Direction(link.Parent, axis / sine);
        ApplyAngular(link.Parent, link.Child, worldAxis, excess * JointStiffness, true);
    }

    /// <summary>
    /// Splits a rotation of violation about axis between the two bones by their inverse inertia
    /// along it. The first turns one way and the second the other, so their relative rotation about
    /// the axis changes by exactly violation.
    /// </summary>
    private void ApplyAngular(int first, int second, Vector3f axis, double violation, bool repair = false)
    {
        Vector3d direction = new Vector3d(axis.X, axis.Y, axis.Z);
        double firstResistance = Vector3d.Dot(direction, RagdollSolver.Rotate(ref _inverseInertia[first], ref direction));
        double secondResistance = Vector3d.Dot(direction, RagdollSolver.Rotate(ref _inverseInertia[second], ref direction));
        double total = firstResistance + secondResistance;
        if (total <= 0d)
        {
            return;
        }

        Vector3d impulse = direction * (violation / total);
        Vector3d firstTurn = RagdollSolver.Rotate(ref _inverseInertia[first], ref impulse);
        Vector3d reverse = -impulse;
        Vector3d secondTurn = RagdollSolver.Rotate(ref _inverseInertia[second], ref reverse);
        Turn(first, firstTurn);
        Turn(second, secondTurn);
        if (repair)
        {
            _repairSpin[first] += firstTurn;
            _repairSpin[second] += secondTurn;
        }
    }
}
