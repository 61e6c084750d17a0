using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// A ragdoll: capsule bodies falling under gravity, held together by joints with limits, optionally driven
/// toward an animation pose, resting on the level and against each other, and retired once at rest (spec 22).
/// </summary>
/// <remarks>
/// Every body is a capsule, so contact costs one closest-pair solve rather than a general shape test
/// (spec 22 §5.1).
/// </remarks>
public sealed partial class RagdollBody
{
    /// <summary>Gravity per tick in IGI units, split across the substeps (spec 22 §3.2).</summary>
    public const double Gravity = 44.600887298583984;

    /// <summary>Share of linear velocity kept per tick, before settle damping (spec 22 §7.1).</summary>
    public const double LinearDamping = 0.99;

    /// <summary>Rotational damping alongside linear, per jump-schedule tick (spec 22 §7.1).</summary>
    public const double AngularDamping = 0.97;

    /// <summary>
    /// Share of the relative spin across each joint taken out per tick, split evenly between both sides
    /// (spec 22 §7.1).
    /// </summary>
    public const double JointDamping = 0.25;

    /// <summary>A dropped figure lands on the stone; it does not bounce off it (spec 22 §5.3).</summary>
    public const double Restitution = 0.0;

    /// <summary>Floor grip in the solver's full-friction bound, so tangential relative velocity is removed up to that share (spec 22 §4.2).</summary>
    public const double Friction = 0.6;

    /// <summary>Share of a body's spin taken out at each contact (spec 22 §9.2).</summary>
    public const double TorsionalFriction = 0.15;

    /// <summary>The gap a contact is left with; inside it there is no correction at all (spec 22 §4.4).</summary>
    public const double PenetrationSlop = 82.0;

    /// <summary>The fastest a contact may push a body back out along its normal, per tick (spec 22 §4.4).</summary>
    public const double MaximumDepenetrationSpeed = 205.0;

    /// <summary>
    /// Average movement per tick, in IGI units, below which a body counts as still (spec 22 §7.2).
    /// </summary>
    public const double RestThresholdInUnits = 20.0;

    /// <summary>
    /// Average movement per tick, in IGI units, below which a body in contact ramps into settle damping
    /// (spec 22 §7.1).
    /// </summary>
    public const double SettleSpeedInUnits = 60.0;

    /// <summary>Jump-schedule ticks a body rests beneath threshold before it is taken out of the simulation (spec 22 §7.2).</summary>
    public const int RestTicks = 12;

    /// <summary>Jump-schedule span over which the unchanged contact rest target ramps into settle damping.</summary>
    public const int SettleRampTicks = 30;

    /// <summary>A safety longstop above settling, not a convergence rule (spec 22 §7.2).</summary>
    public const int MaximumActiveTicks = 300;

    /// <summary>
    /// Extra damping of both linear and angular velocity at the end of the settle ramp (spec 22 §7.1).
    /// </summary>
    public const double SettleDamping = 0.25;

    /// <summary>Side rays per body, along its velocity and outward from the figure's centre (spec 22 §4.3).</summary>
    public const int WallProbes = 2;

    /// <summary>Solver passes over contacts, self-collision and joints per substep (spec 22 §4.1).</summary>
    public const int SolverPasses = 2;

    /// <summary>Share of a joint limit's violation corrected per pass (spec 22 §5.2).</summary>
    public const double LimitStiffness = 0.9;

    /// <summary>
    /// How hard a joint is driven toward the behaviour's pose; the drive is the animation, decaying
    /// with tone, so every posture-holding joint eases into it (spec 22 §6.1).
    /// </summary>
    public const double MuscleStrength = 0.2;

    /// <summary>
    /// Distance from the origin beyond which a body is gone and the solve is taken to have blown up
    /// (spec 22 §7.3).
    /// </summary>
    public const double RunawayDistanceInUnits = 409600.0;

    /// <summary>
    /// The skeleton the body was built from; bone and body indices are mapped through it in both
    /// directions.
    /// </summary>
    private readonly RagdollSkeleton _rig;
    private readonly int _boneCount;
    private readonly int _bodyCount;
    /// <summary>
    /// Index of the carried item's body, which is the slot just past the rig's bodies, or -1 when
    /// nothing is carried.
    /// </summary>
    private readonly int _carried;
    // A joint drives the posture its defaults hold, so the settled figure keeps the shape the
    // animation left it in rather than relaxing into straight lines (spec 22 §6.1). Carried in quaternions,
    // not Euler angles, because Euler comparison breaks at the 360-degree seam (spec 22 §10.3).
    private readonly Quaternion32[] _boneLocal;
    /// <summary>
    /// Per joint: the parent-to-child frame offset, this tick's drive target, and the held pose the
    /// drive falls back to.
    /// </summary>
    private readonly Quaternion32[] _jointOffset, _driveTarget, _held;
    // How far each body currently bends its knee-shaped joint, from the middle of the joint's range,
    // mirrored from the solve so one body's bend can read the posture of the body it hangs off.
    private readonly float[] _bend;
    // World orientations of bones that are not bodies, cached per read so a chain shares work across
    // the whole spine (spec 22 §11.1).
    private readonly Quaternion32[] _world;
    /// <summary>
    /// Marks which entries of _world are filled; cleared before each integrate and each pose read
    /// so no stale orientation survives a move.
    /// </summary>
    private readonly bool[] _worldDone;

    /// <summary>
    /// Joints ordered root to leaf, so iterating backwards visits leaves first.
    /// </summary>
    private readonly RagdollJoint[] _links;
    /// <summary>
    /// Body pairs tested for self-collision, already stripped of pairs that overlapped at
    /// construction.
    /// </summary>
    private readonly RagdollPair[] _pairs;
    private readonly float[] _inverseMass;
    private readonly Vector3f[] _aim, _centre;
    private readonly float[] _halfLength, _radius;
    /// <summary>
    /// Positions and velocities are doubles so large level coordinates keep sub-unit precision;
    /// _priorPosition and _priorOrientation hold the pose before the substep's integrate.
    /// </summary>
    private readonly Vector3d[] _position, _velocity, _spin, _priorPosition;
    private readonly Quaternion32[] _orientation, _priorOrientation;
    // Body-frame inverse inertia held in local space (geometry-constant per body) and the world one
    // baked from each step's integrated orientation once per step rather than on every consumer.
    private readonly Matrix3f[] _localInverseInertia, _inverseInertia;
    // Rotation matrices cached per body, marked stale whenever the body's orientation changes and
    // re-baked only on the next read.
    private readonly Matrix3f[] _rotation;
    /// <summary>
    /// True when _rotation[body] no longer matches _orientation[body]; only Rotation() clears it.
    /// </summary>
    private readonly bool[] _rotationStale;
    /// <summary>
    /// _tickStart is the pose at the opening of the tick, used for average movement and triangle
    /// sidedness; _repair and _repairSpin total the contact corrections of one substep.
    /// </summary>
    private readonly Vector3d[] _tickStart, _repair, _repairSpin;
    /// <summary>
    /// Scratch local rotations for Pose(), one per bone, reused so the read allocates no array.
    /// </summary>
    private readonly Quaternion32[] _local;
    // Three floor samples per body and two wall casts per body, all taken once per jump-schedule
    // tick before substepping, on the tick's opening pose so every substep reads the
    // same cast (spec 22 §4.3, §10.1).
    private readonly double[] _surface;
    /// <summary>
    /// One flag per (body, span) slot, laid out as body * 3 + span + 1 with span in -1..1.
    /// </summary>
    private readonly bool[] _grounded;
    private readonly Vector3d[] _wallPoint, _wallNormal;
    /// <summary>
    /// One flag per (body, probe) slot, laid out as body * WallProbes + probe.
    /// </summary>
    private readonly bool[] _walled;

    // Contacts met in a substep's first solver pass, remembered so their bounce and friction can be
    // applied once velocities have been recovered from the corrected positions (spec 22 §10.1).
    /// <summary>Contact slots kept for level triangles, beyond each body's floor and wall slots.</summary>
    public const int TriangleContacts = 64;
    /// <summary>
    /// Room for the contacts remembered in a substep's first pass; further contacts are still
    /// solved but get no velocity pass.
    /// </summary>
    private readonly int[] _contactBone;
    private readonly Vector3d[] _contactArm, _contactNormal;
    private readonly double[] _contactApproach;
    /// <summary>
    /// _driving is true while the drive span has not elapsed; _following is true when that drive
    /// reads the behaviour's frame rather than the held pose.
    /// </summary>
    private bool _driving, _following;
    private int _contactCount;

    /// <summary>
    /// Consecutive still, undriven ticks; reaching RestTicks retires the body.
    /// </summary>
    private int _stillTicks;
    /// <summary>
    /// Counts up to SettleRampTicks while the body is in slow contact and undriven, and falls back
    /// by two per tick otherwise, so settle damping fades out twice as fast as it builds.
    /// </summary>
    private int _restingTicks;
    private int _age;

    /// <summary>Samples the level under every body, once per jump-schedule tick before substepping (spec 22 §4.3).</summary>
    private void Survey(RagdollWorld world)
    {
        Vector3d centre = Vector3d.Zero;
        for (int body = 0; body < _position.Length; body++)
        {
            centre += _position[body];
        }

        // The plain average of positions, not mass weighted; it only gives the outward probe a
        // direction.
        centre /= _position.Length;

        for (int body = 0; body < _position.Length; body++)
        {
            // The cast reaches as far as the body could travel this tick plus its size and the slop, so
            // a body can never pass through a wall faster than the cast reaches (spec 22 §4.3).
            double reach = _radius[body] + _halfLength[body] + PenetrationSlop + _velocity[body].Length;
            Vector3d outward = _position[body] - centre;
            Vector3d velocity = _velocity[body];
            int ahead = body * WallProbes;
            // Each probe writes its own slot by reference, so a miss may leave the previous tick's
            // point and normal behind; only the flag says whether they apply.
            _walled[ahead] = world.TrySurface(_position[body], velocity, reach, out _wallPoint[ahead], out _wallNormal[ahead]);

            // The second cast goes outward from the figure's centre; when it points the same way as
            // the velocity it would repeat the first, so the first cast's answer is copied instead.
            int radial = ahead + 1;
            // Exact parallel test; nearly parallel rays still cast twice, which costs a cast but
            // never changes the answer.
            if (SameRayDirection(velocity, outward))
            {
                _walled[radial] = _walled[ahead];
                _wallPoint[radial] = _wallPoint[ahead];
                _wallNormal[radial] = _wallNormal[ahead];
            }
            else
            {
                _walled[radial] = world.TrySurface(_position[body], outward, reach, out _wallPoint[radial], out _wallNormal[radial]);
            }

            // A round body stands on one sample; a long one, where spinning about its middle would
            // otherwise leave its ends nothing to stand on, stands on three along it (spec 22 §4.3).
            Vector3d forward = Turned(body, _aim[body]) * _halfLength[body];
            // A body no longer than it is wide has its ends within its radius, so one centre
            // sample stands for all three.
            if (_halfLength[body] <= _radius[body])
            {
                int slot = body * 3;
                _grounded[slot] = world.TryGround(_position[body], out _surface[slot]);
                _grounded[slot + 1] = _grounded[slot];
                _grounded[slot + 2] = _grounded[slot];
                // TryGround may leave height unset on a miss; clone the shared answer so all three
                // span slots read identical state regardless of whether the downstream guard
                // short-circuits on _grounded or dereferences height.
                _surface[slot + 1] = _surface[slot];
                _surface[slot + 2] = _surface[slot];
            }
            else
            {
                // Samples at the two ends and the middle of the axis, span -1, 0 and +1 times the
                // half-length.
                for (int span = -1; span <= 1; span++)
                {
                    int slot = body * 3 + span + 1;
                    _grounded[slot] = world.TryGround(_position[body] + forward * span, out _surface[slot]);
                }
            }
        }

        // The triangle gather runs after the per-body casts and on the same opening pose.
        GatherTriangles(world);
    }

    private static bool SameRayDirection(Vector3d first, Vector3d second)
    {
        // False for a zero vector so an unmoving body never copies a cast it never made.
        return first.LengthSquared > 0 && second.LengthSquared > 0
            && Vector3d.Cross(first, second) == Vector3d.Zero && Vector3d.Dot(first, second) > 0;
    }

    private void SolveContacts(double step, bool record)
    {
        // Corrections are capped per substep: with a speed of 205 and four substeps, no contact
        // moves a body more than 51.25 units per pass.
        double cap = MaximumDepenetrationSpeed * step;

        for (int body = 0; body < _position.Length; body++)
        {
            Vector3d forward = Turned(body, _aim[body]) * _halfLength[body];

            for (int span = -1; span <= 1; span++)
            {
                int slot = body * 3 + span + 1;
                // Only slots the survey found ground under are tested; a miss means no floor, not
                // a floor at zero.
                if (!_grounded[slot])
                {
                    continue;
                }

                Vector3d arm = _position[body] + forward * span;
                // Positive when the sample end has sunk below surface plus radius by more than the
                // slop; e.g. surface 0, radius 100, end at Z 10 gives 100 - 10 - 82 = 8 units to
                // push up.
                double violation = _surface[slot] + _radius[body] - arm.Z - PenetrationSlop;
                if (violation <= 0)
                {
                    continue;
                }

                Vector3d armRelative = arm - _position[body];
                // Recorded before the push so the approach speed is the one the body had into the
                // floor.
                Remember(record, body, armRelative, Vector3d.UnitZ);
                // A negative first body makes the floor immovable, so the whole correction goes
                // into this body.
                ApplyPositional(-1, body, Vector3d.Zero, armRelative, Vector3d.UnitZ, Math.Min(violation, cap), true);
            }

            for (int slot = 0; slot < WallProbes; slot++)
            {
                int ahead = body * WallProbes + slot;
                if (!_walled[ahead])
                {
                    continue;
                }

                // Signed distance from the wall plane to the body centre along the wall normal.
                double surface = Vector3d.Dot(_position[body] - _wallPoint[ahead], _wallNormal[ahead]);
                double depth = _radius[body] - surface - PenetrationSlop;
                if (depth > 0)
                {
                    // At the true point of contact the normal is radial and normal to the axis, so the
                    // wall pushes the body sideways without turning it: the lean comes from whatever
                    // the posture drive and the ground leave it at, not from a contact manufacturing
                    // one (spec 22 §4.3, §5.3).
                    Remember(record, body, Vector3d.Zero, _wallNormal[ahead]);
                    ApplyPositional(-1, body, Vector3d.Zero, Vector3d.Zero, _wallNormal[ahead], Math.Min(depth, cap), true);
                }
            }

            // Triangles are solved per body inside the same loop, so a body's floor and wall
            // pushes are already applied when its triangles are tested.
            SolveTriangles(body, cap, record);
        }
    }

    // Records a contact met in the first solver pass, with the speed the contact point had into it,
    // for the velocity pass after the substep (spec 22 §10.1).
    private void Remember(bool record, int bone, Vector3d arm, Vector3d normal)
    {
        // Only the first solver pass records; later passes would record the same contacts again.
        if (!record || _contactCount >= _contactBone.Length)
        {
            return;
        }

        _contactBone[_contactCount] = bone;
        _contactArm[_contactCount] = arm;
        _contactNormal[_contactCount] = normal;
        // Normal speed of the contact point, including the spin about the centre; negative means
        // moving into the surface.
        _contactApproach[_contactCount] = Vector3d.Dot(
            _velocity[bone] + Vector3d.Cross(_spin[bone], arm), normal);
        _contactCount++;
    }

    private void SolveSelfCollision(double step)
    {
        double cap = MaximumDepenetrationSpeed * step;
        for (int slot = 0; slot < _pairs.Length; slot++)
        {
            // Far enough apart that no closest pair between them can be within reach, worth one cheap
            // reject before the two segment minimisations (spec 22 §4.5).
            RagdollPair pair = _pairs[slot];
            // The sum of both half-lengths and radii bounds the farthest the two capsule surfaces
            // can be apart while touching.
            double reach = _halfLength[pair.First] + _halfLength[pair.Second] + _radius[pair.First] + _radius[pair.Second];
            if (Vector3d.DistanceSquared(_position[pair.First], _position[pair.Second]) > reach * reach)
            {
                continue;
            }

            Vector3d forwardA = Turned(pair.First, _aim[pair.First]) * _halfLength[pair.First];
            Vector3d forwardB = Turned(pair.Second, _aim[pair.Second]) * _halfLength[pair.Second];
            Vector3d startA = _position[pair.First] - forwardA, endA = _position[pair.First] + forwardA;
            Vector3d startB = _position[pair.Second] - forwardB, endB = _position[pair.Second] + forwardB;

            // Two rounds of alternating closest points approximate the closest pair between the
            // segments; it is seeded from B's centre, not solved exactly.
            Vector3d pointA = Vector3d.ClosestOnSegment(startA, endA, _position[pair.Second]);
            Vector3d pointB = Vector3d.ClosestOnSegment(startB, endB, pointA);
            pointA = Vector3d.ClosestOnSegment(startA, endA, pointB);
            pointB = Vector3d.ClosestOnSegment(startB, endB, pointA);

            Vector3d offset = pointA - pointB;
            double distance = offset.Length;
            double touching = _radius[pair.First] + _radius[pair.Second];
            // A zero distance leaves no normal to push along, so coincident axes are skipped
            // rather than divided by zero.
            if (distance >= touching || distance <= 0)
            {
                continue;
            }

            // The violation is negative so the shared push moves A along the offset and B against
            // it, opening the gap.
            ApplyPositional(pair.First, pair.Second, pointA - _position[pair.First], pointB - _position[pair.Second],
                offset / distance, -Math.Min(touching - distance, cap), true);
        }
    }

    /// <summary>
    /// Restitution and friction at every contact remembered this substep, applied after velocities have
    /// been recovered from the corrected positions, so neither feeds on the correction itself
    /// (spec 22 §10.1).
    /// </summary>
    private void SolveContactVelocities()
    {
        for (int slot = 0; slot < _contactCount; slot++)
        {
            int body = _contactBone[slot];
            Vector3d arm = _contactArm[slot];
            Vector3d normal = _contactNormal[slot];

            // Only a body driven into the contact is bounced; one that was already leaving it is left be.
            Vector3d along = _velocity[body] + Vector3d.Cross(_spin[body], arm);
            // Bounce only counts approaching contacts; with Restitution at zero the target normal
            // speed is simply zero.
            double bounce = Math.Min(-Restitution * _contactApproach[slot], 0);
            // Sets the contact point's normal speed to the bounce speed in one impulse.
            ApplyVelocity(body, arm, normal * (bounce - Vector3d.Dot(along, normal)));

            // Friction removes the tangential part of the contact point's velocity, bounded by the
            // friction share (spec 22 §5.4).
            along = _velocity[body] + Vector3d.Cross(_spin[body], arm);
            Vector3d tangential = along - normal * Vector3d.Dot(along, normal);
            if (tangential.LengthSquared > 0)
            {
                // Takes out up to the friction share of the tangential speed; the clamp keeps it
                // from reversing the slide.
                ApplyVelocity(body, arm, tangential * -Math.Min(Friction, 1.0));
            }

            // Torsional friction scales the whole spin once per contact, so a body with several
            // contacts loses spin faster.
            _spin[body] *= 1 - TorsionalFriction;
        }
    }

    private void ApplyVelocity(int bone, Vector3d arm, Vector3d change)
    {
        double speed = change.Length;
        if (speed <= 0)
        {
            return;
        }

        // Effective mass along the impulse direction; a massless, inertialess body gives zero and
        // is left unchanged.
        double generalizedMass = GeneralizedMass(bone, arm, change / speed);
        if (generalizedMass <= 0)
        {
            return;
        }

        Vector3d impulse = change / generalizedMass;
        _velocity[bone] += impulse * _inverseMass[bone];
        _spin[bone] += _inverseInertia[bone].Rotate(Vector3d.Cross(arm, impulse));
    }

    /// <summary>False once the solve has blown up; the body is then frozen (spec 22 §10.1).</summary>
    public bool IsValid { get; private set; } = true;

    /// <summary>
    /// Triangles gathered this tick, reused between ticks rather than reallocated here: the gather fills a
    /// caller-owned list instead of returning one, so the same list absorbs every tick's bodies
    /// (spec 22 §4.3, §10.1).
    /// </summary>
    private readonly List<CollisionTriangle> _nearby = [];
    /// <summary>
    /// Per-triangle bounding boxes, in the same order as _nearby, for the cheap reject in
    /// SolveTriangles.
    /// </summary>
    private readonly List<Vector3d> _nearbyLow = [], _nearbyHigh = [];

    /// <summary>Builds a body from its rig, the bodies' starting poses and the joints between them.</summary>
    private RagdollBody(RagdollSkeleton rig, Vector3d origin,
        Vector3d[] position, Quaternion32[] orientation, Quaternion32[] boneLocal, RagdollJoint[] links,
        Quaternion32[] jointOffset, RagdollBone? carried)
    {
        _rig = rig;
        Origin = origin;
        _position = position;
        _orientation = orientation;
        _boneCount = rig.BoneCount;
        _bodyCount = rig.BodyCount;
        // When an item is carried its body goes in the slot right after the rig's bodies, so
        // position arrays are one longer than BodyCount.
        _carried = carried is null ? -1 : rig.BodyCount;
        _boneLocal = boneLocal;
        _links = links;
        _jointOffset = jointOffset;

        // The follower's aim, once per tick beside the behaviour's own, and the hold it decays toward.
        _driveTarget = new Quaternion32[links.Length];
        Array.Fill(_driveTarget, Quaternion32.Identity);
        _held = new Quaternion32[rig.Joints.Count];
        for (int link = 0; link < _held.Length; link++)
        {
            // The held pose starts from the child bone's default local rotation.
            Quaternion32 lean = boneLocal[rig.BoneOf(links[link].Child)];
            // Slumped about the side axis by the joint's slump angle, when it has one (spec 22 §6.1).
            _held[link] = links[link].Slump == 0 ? lean
                : (Quaternion32.FromAxisAngle(Vector3f.UnitX, -links[link].Slump) * lean).Normalized();
        }

        _bend = new float[position.Length];
        _world = new Quaternion32[_boneCount];
        _worldDone = new bool[_boneCount];

        int total = position.Length;
        _velocity = new Vector3d[total];
        _spin = new Vector3d[total];
        _priorPosition = new Vector3d[total];
        _priorOrientation = new Quaternion32[total];
        _inverseInertia = new Matrix3f[total];
        _tickStart = new Vector3d[total];
        _local = new Quaternion32[_boneCount];
        _rotation = new Matrix3f[total];
        _rotationStale = new bool[total];

        // Per-body figure captured once at construction so the inner substep loop reads from local
        // arrays it can pin in cache (spec 22 §10.1).
        _inverseMass = new float[total];
        _aim = new Vector3f[total];
        _centre = new Vector3f[total];
        _halfLength = new float[total];
        _radius = new float[total];
        _localInverseInertia = new Matrix3f[total];
        for (int body = 0; body < total; body++)
        {
            // Slots past the rig's bodies can only be the carried item; carried is non-null there
            // because the arrays were sized to include it.
            RagdollBone source = body < rig.BodyCount ? rig.BodyAt(body) : carried!.Value;
            _inverseMass[body] = source.InverseMass;
            _aim[body] = source.Aim;
            _centre[body] = source.Centre;
            _halfLength[body] = source.HalfLength;
            _radius[body] = source.Radius;
            _localInverseInertia[body] = source.InverseInertia;
            // Seed the cached world rotation matrix from the construction-time quaternion so the
            // inner loop sees a populated cache slot before the first angular integrate writes.
            _rotation[body] = BonePose.ToMatrix(orientation[body]);
        }

        var pairs = new List<RagdollPair>();
        foreach (RagdollPair pair in rig.SelfCollisionPairs)
        {
            // Pairs that already overlap in the starting pose are dropped; pushing them apart
            // would throw the figure open on its first tick.
            if (!Overlapping(pair.First, pair.Second))
            {
                pairs.Add(pair);
            }
        }

        // From two hops along the child chain up, so the head may still swing around the neck (spec 22 §4.6).
        if (_carried >= 0)
        {
            // The carried item hangs off the parent of the last joint, which is where hop counting
            // starts.
            int near = links[^1].Parent;
            for (int body = 0; body < rig.BodyCount; body++)
            {
                if (rig.HopsBetween(near, body) >= 2 && !Overlapping(body, _carried))
                {
                    pairs.Add(new RagdollPair(body, _carried));
                }
            }
        }

        _pairs = [.. pairs];

        // Surfaces and surface flags pre-sized per (body, span) and per (body, wall) so the jump-schedule
        // refills the same arrays rather than reallocating each tick; triangles gather into
        // the caller-owned list too, so the steady tick allocates nothing of the solve's (spec 22 §4.3, §10.1).
        _surface = new double[total * 3];
        _grounded = new bool[total * 3];
        _wallPoint = new Vector3d[total * WallProbes];
        _wallNormal = new Vector3d[total * WallProbes];
        _walled = new bool[total * WallProbes];
        _repair = new Vector3d[total];
        _repairSpin = new Vector3d[total];

        // Five slots per body, three floor spans and two wall probes, plus a shared pool for
        // triangle contacts.
        int capacity = total * 5 + TriangleContacts;
        _contactBone = new int[capacity];
        _contactArm = new Vector3d[capacity];
        _contactNormal = new Vector3d[capacity];
        _contactApproach = new double[capacity];
    }

    /// <summary>The behaviour, whose joint defaults are the pose every body is backdated to (spec 22 §6.1).</summary>
    public RagdollSkeleton Rig => _rig;

    /// <summary>The point the body entry folds the simulation's move back to, so it follows the figure wherever it falls (spec 22 §6.2).</summary>
    public Vector3d Origin { get; }

    /// <summary>True once the body has settled or been retired; a body at rest is no longer stepped (spec 22 §6.2, §7.2).</summary>
    public bool IsAtRest { get; private set; }

    /// <summary>The skeleton's bone count (spec 22 §3.1).</summary>
    public int BoneCount => _boneCount;

    /// <summary>The rig's body count, not counting a carried item (spec 22 §1.1).</summary>
    public int BodyCount => _bodyCount;

    /// <summary>Jump-schedule ticks simulated so far (spec 22 §7.2).</summary>
    public int Age => _age;

    /// <summary>True when a carried bone is in the model and owns the final slot.</summary>
    public bool HasAttachment => _carried >= 0;

    /// <summary>
    /// Where the carried item's anchor sits, relative to the origin (spec 22 §6.3).
    /// </summary>
    public Vector3f AttachmentPosition
    {
        get
        {
            if (_carried < 0)
            {
                return new Vector3f();
            }

            Vector3d offset = _position[_carried] - Turned(_carried, _centre[_carried]) - Origin;
            return new Vector3f((float)offset.X, (float)offset.Y, (float)offset.Z);
        }
    }

    /// <summary>The carried bone's orientation, identity when nothing is carried (spec 22 §6.3).</summary>
    public Matrix3f AttachmentRotation => _carried >= 0 ? Rotation(_carried) : Matrix3f.Identity;

    /// <summary>The mass-weighted centre of the rig's bodies, or the origin when they have no mass (spec 22 §4.3).</summary>
    public Vector3d Centre
    {
        get
        {
            Vector3d sum = Vector3d.Zero;
            double total = 0;
            for (int body = 0; body < _bodyCount; body++)
            {
                // A zero inverse mass gives infinite mass and an infinite or NaN centre; the
                // fallback only covers a zero total.
                double mass = 1.0 / _inverseMass[body];
                sum += _position[body] * mass;
                total += mass;
            }

            return total > 0 ? sum / total : Origin;
        }
    }

    /// <summary>Applies a linear momentum to one bone's body, so a bullet or an arm swinging reaches the figure (spec 22 §6.2).</summary>
    /// <param name="bone">The bone index (0..BoneCount-1).</param>
    /// <param name="momentum">Linear momentum (mass times velocity) in IGI world units.</param>
    public void AddImpulse(int bone, Vector3d momentum)
    {
        // The bone is mapped to the body that carries it, so a strike on a bone without its own
        // body moves the body it belongs to.
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _boneCount);

        AddBodyImpulse(_rig.BodyOf(bone), momentum, Vector3d.Zero);
    }

    /// <summary>Applies momentum to one body at an offset from its centre, which is what turns a strike off centre into a spin (spec 22 §6.2).</summary>
    /// <param name="body">The body index, which may be the carried item's slot (see <see cref="BodyCount"/>).</param>
    /// <param name="momentum">Linear momentum (mass times velocity) in IGI world units.</param>
    /// <param name="arm">The strike point relative to the body centre, in IGI world units.</param>
    public void AddBodyImpulse(int body, Vector3d momentum, Vector3d arm)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _position.Length);

        // The world inertia is built from the body's current rotation, since the cached one is only
        // refreshed by the integrate (spec 22 §10.1).
        Matrix3f rotation = Rotation(body);
        // The world inverse inertia is rebuilt here because _inverseInertia reflects only the last
        // integrate, not the turns applied since.
        Matrix3f world = rotation * _localInverseInertia[body] * rotation.Transposed();

        _velocity[body] += momentum * _inverseMass[body];
        _spin[body] += world.Rotate(Vector3d.Cross(arm, momentum));
        // A blow wakes a settled figure.
        IsAtRest = false;
        _stillTicks = 0;
    }

    /// <summary>Adds the same velocity to every body (spec 22 §7.4).</summary>
    public void AddVelocity(Vector3d velocityPerTick)
    {
        for (int body = 0; body < _velocity.Length; body++)
        {
            _velocity[body] += velocityPerTick;
        }

        IsAtRest = false;
        _stillTicks = 0;
    }

    /// <summary>Adds a velocity to one body (spec 22 §7.4).</summary>
    public void AddVelocityOf(int body, Vector3d velocityPerTick)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _velocity.Length);

        _velocity[body] += velocityPerTick;
        IsAtRest = false;
        _stillTicks = 0;
    }

    /// <summary>Advances the simulation one jump-schedule tick, split into <paramref name="substeps"/> for stability (spec 22 §7.1).</summary>
    /// <param name="world">Supplies the floor, wall and triangle queries each body is tested against.</param>
    /// <param name="substeps">How many sub-steps to break the tick into for stability.</param>
    /// <param name="gravityScale">A multiplier on gravity, 1.0 normally; the damping rates are left alone (spec 22 §7.1).</param>
    /// <param name="muscle">The behaviour's frame as a pose to drive toward; when null or not matching the skeleton, the held pose is driven toward instead (spec 22 §6.1).</param>
    /// <param name="muscleTicks">The span over which the drive fades; 0 for no drive (spec 22 §6.1).</param>
    public void Step(RagdollWorld world, int substeps, double gravityScale = 1.0, BonePose? muscle = null, double muscleTicks = 0)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentOutOfRangeException.ThrowIfLessThan(substeps, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gravityScale);
        if (IsAtRest)
        {
            // A body at rest is skipped entirely; only an impulse or added velocity wakes it.
            return;
        }

        // With no drive span the progress is 1 and the drive is off from the first tick; e.g. age
        // 15 over 60 ticks gives 0.25.
        double progress = muscleTicks > 0 ? _age / muscleTicks : 1.0;
        _driving = progress < 1.0;
        if (_driving)
        {
            _following = muscle is not null && muscle.BoneCount == _boneCount;
            if (_following)
            {
                Aim(muscle!);
            }
            else
            {
                _held.CopyTo(_driveTarget, 0);
            }
        }

        // Saved before the survey and the substeps, for the movement measure and for triangle
        // sidedness.
        _position.CopyTo(_tickStart, 0);
        Survey(world);
        // Per-substep rates are the per-tick rates to the power 1/substeps, so damping per tick
        // does not depend on the substep count; e.g. 0.99 over two substeps is about 0.995 each.
        double small = 1.0 / substeps;
        double gravity = Gravity * gravityScale * small;
        // Damping builds as the pose settles (spec 22 §7.1), so a body still turning down on its last
        // support is slowed there instead of carrying that turn on past where it rests.
        double damping = Math.Clamp(_restingTicks / (double)SettleRampTicks, 0.0, 1.0);
        // At the end of the ramp the damping factor is 0.75, giving 0.99 * 0.75 linear per tick.
        double settling = 1 - SettleDamping * damping;
        double linearDamping = Math.Pow(LinearDamping * settling, small);
        double angularDamping = Math.Pow(AngularDamping * settling, small);
        double survives = Math.Pow(1 - JointDamping, small);
        // The recover step runs once per substep and ties each body's velocity and spin to the
        // position and angle it actually moved through.
        for (int sub = 0; sub < substeps; sub++)
        {
            Integrate(small, gravity);
            if (_driving)
            {
                Drive(progress);
            }

            // Contacts are recorded afresh each substep, so _contactCount read after the loop
            // reflects only the last substep.
            _contactCount = 0;
            for (int pass = 0; pass < SolverPasses; pass++)
            {
                // Only the first pass records contacts for the velocity pass.
                SolveContacts(small, pass == 0);
                SolveSelfCollision(small);
                SolveJoints();
            }

            // Recovery must follow all position passes and precede the contact velocity pass,
            // which needs velocities that already include the corrections.
            Recover(small, linearDamping, angularDamping);
            SolveContactVelocities();
            // Joint damping takes out part of the relative spin across each joint, equal and opposite
            // on both sides (spec 22 §7.1).
            DampJoints(survives);
        }

        // A NaN, infinite or runaway tick is caught before the average-movement read so the at-rest
        // threshold is not corrupted by the blow-up; the body is then frozen (spec 22 §10.1).
        if (!IsSane())
        {
            // An invalid body is also marked at rest, so Step returns early for good unless an
            // impulse wakes it.
            IsValid = false;
            IsAtRest = true;
            return;
        }

        double movement = 0;
        for (int body = 0; body < _position.Length; body++)
        {
            movement += Vector3d.Distance(_tickStart[body], _position[body]);
        }

        double averageMovement = movement / _position.Length;

        // Settle damping only builds while there is contact, slow movement and no drive.
        _restingTicks = _contactCount > 0 && averageMovement < SettleSpeedInUnits && !_driving
            ? Math.Min(_restingTicks + 1, SettleRampTicks)
            : Math.Max(0, _restingTicks - 2);
        _age++;
        Track(averageMovement);
    }

    /// <summary>Semi-implicit Euler (integrate position and orientation from the post-force velocity); damping and recovery remain in <see cref="Recover"/> (spec 22 §7.1).</summary>
    private void Integrate(double step, double gravity)
    {
        // Orientations change below, so every cached non-body bone orientation is stale.
        Array.Clear(_worldDone);
        for (int body = 0; body < _position.Length; body++)
        {
            _priorPosition[body] = _position[body];
            _priorOrientation[body] = _orientation[body];
            _repair[body] = Vector3d.Zero;
            _repairSpin[body] = Vector3d.Zero;
            // Gravity goes into velocity before position, making this semi-implicit rather than
            // explicit Euler.
            _velocity[body] += new Vector3d(0, 0, -gravity);
            _position[body] += _velocity[body] * step;
            _orientation[body] = RagdollSolver.Advance(_orientation[body], _spin[body], step);
            // The rotation is marked stale and then read at once, so the world inverse inertia
            // uses the integrated orientation.
            _rotationStale[body] = true;
            Matrix3f rotation = Rotation(body);
            _inverseInertia[body] = rotation * _localInverseInertia[body] * rotation.Transposed();
        }
    }

    /// <summary>
    /// Recovers velocity and spin from the displacement and angle change the integrate and the contact
    /// and joint corrections put together, less the share the contact repairs put in (spec 22 §7.1).
    /// Recover writes velocity and spin only.
    /// </summary>
    private void Recover(double step, double linear, double angular)
    {
        for (int body = 0; body < _position.Length; body++)
        {
            // The contact repair is subtracted so pushing out of the floor does not become an
            // upward velocity; joint corrections are not recorded and do become velocity.
            _velocity[body] = (_position[body] - _priorPosition[body] - _repair[body]) / step * linear;
            _spin[body] = (RagdollSolver.Recover(_priorOrientation[body], _orientation[body], step) - _repairSpin[body] / step) * angular;
        }
    }

    /// <summary>Pushes two bodies apart by one split mass, rotating each the contact arm's share of it (spec 22 §4.2).</summary>
    /// <remarks>
    /// A floor contact passes a negative body, which has no mass and is not moved: only the other body
    /// is pushed out, so a settled figure does not dig into the stone. With <paramref name="repair"/>
    /// set, the correction is also recorded so the recover step does not turn it into velocity
    /// (spec 22 §10.1).
    /// </remarks>
    private void ApplyPositional(int a, int b, Vector3d armA, Vector3d armB, Vector3d normal, double violation,
        bool repair = false)
    {
        // Generalized mass is inverse mass plus the rotational term; a negative index stands for a
        // fixed surface and contributes zero.
        double massA = a < 0 ? 0 : GeneralizedMass(a, armA, normal);
        double massB = b < 0 ? 0 : GeneralizedMass(b, armB, normal);
        double total = massA + massB;
        if (total <= 0)
        {
            return;
        }

        // The violation is shared by the two generalized masses so the seam closes in one
        // application when the linearisation holds.
        Vector3d change = normal * (-violation / total);

        if (a >= 0)
        {
            Vector3d positional = change * _inverseMass[a];
            Vector3d angular = _inverseInertia[a].Rotate(Vector3d.Cross(armA, change));
            _position[a] += positional;
            Turn(a, angular);
            if (repair)
            {
                _repair[a] += positional;
                _repairSpin[a] += angular;
            }
        }

        if (b >= 0)
        {
            Vector3d positional = change * _inverseMass[b];
            Vector3d angular = _inverseInertia[b].Rotate(-Vector3d.Cross(armB, change));
            _position[b] -= positional;
            Turn(b, angular);
            if (repair)
            {
                _repair[b] -= positional;
                _repairSpin[b] += angular;
            }
        }
    }

    private double GeneralizedMass(int body, Vector3d arm, Vector3d normal)
    {
        Vector3d cross = Vector3d.Cross(arm, normal);
        return _inverseMass[body] + Vector3d.Dot(cross, _inverseInertia[body].Rotate(cross));
    }

    private void Turn(int body, Vector3d turn)
    {
        // The turn is applied as a rotation vector over one unit of time, since Advance takes a
        // spin and a step.
        _orientation[body] = RagdollSolver.Advance(_orientation[body], turn, 1.0);
        _rotationStale[body] = true;
    }

    private Matrix3f Rotation(int body)
    {
        // The matrix is rebuilt lazily, so many turns between reads cost one conversion.
        if (_rotationStale[body])
        {
            _rotation[body] = BonePose.ToMatrix(_orientation[body]);
            _rotationStale[body] = false;
        }

        return _rotation[body];
    }

    private Vector3d Turned(int body, Vector3d local)
    {
        Matrix3f matrix = Rotation(body);
        return matrix.Rotate(local);
    }

    private Vector3d Turned(int body, Vector3f local)
    {
        return Turned(body, new Vector3d(local.X, local.Y, local.Z));
    }

    private Vector3f Direction(int body, Vector3f local)
    {
        Matrix3f matrix = Rotation(body);
        return matrix.Rotate(local);
    }

    /// <summary>Whether two bodies' capsules cross, taking each capsule's closest point to the other and those two as the contact pair (spec 22 §4.6).</summary>
    private bool Overlapping(int first, int second)
    {
        CapsuleOf(first, out Vector3d firstStart, out Vector3d firstEnd, out double firstRadius);
        CapsuleOf(second, out Vector3d secondStart, out Vector3d secondEnd, out double secondRadius);

        // Seeded from the other capsule's midpoint, with two alternating rounds, as in
        // SolveSelfCollision.
        Vector3d pointA = Vector3d.ClosestOnSegment(firstStart, firstEnd, (secondStart + secondEnd) * 0.5);
        Vector3d pointB = Vector3d.ClosestOnSegment(secondStart, secondEnd, pointA);
        pointA = Vector3d.ClosestOnSegment(firstStart, firstEnd, pointB);
        pointB = Vector3d.ClosestOnSegment(secondStart, secondEnd, pointA);

        return Vector3d.Distance(pointA, pointB) < firstRadius + secondRadius;
    }

    private bool IsSane()
    {
        for (int body = 0; body < _position.Length; body++)
        {
            Vector3d position = _position[body];
            if (double.IsNaN(position.X) || double.IsNaN(position.Y) || double.IsNaN(position.Z) ||
                double.IsInfinity(position.X) || double.IsInfinity(position.Y) || double.IsInfinity(position.Z))
            {
                return false;
            }

            // Measured from Origin, not the world origin, with squared distances so no root is
            // taken.
            if (Vector3d.DistanceSquared(position, Origin) > RunawayDistanceInUnits * RunawayDistanceInUnits)
            {
                return false;
            }
        }

        return true;
    }

    private void Track(double averageMovement)
    {
        // A body is retired after a fixed number of ticks, or once it has moved less than the threshold
        // for enough ticks in a row while undriven (spec 22 §7.2).
        if (_age >= MaximumActiveTicks)
        {
            IsAtRest = true;
            return;
        }

        // Driven ticks never count as still, so the drive span always runs out before resting can
        // begin.
        if (averageMovement < RestThresholdInUnits && !_driving)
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
    /// Removes part of each joint's relative spin, split evenly and oppositely between its two bodies
    /// (spec 22 §7.1).
    /// </summary>
    private void DampJoints(double survives)
    {
        for (int i = 0; i < _links.Length; i++)
        {
            RagdollJoint link = _links[i];
            // Half the removed relative spin comes off each side, so the pair's total spin is
            // unchanged; e.g. relative spin 4 with survives 0.75 moves 0.5 on each side.
            Vector3d impulse = (_spin[link.Child] - _spin[link.Parent]) * (1 - survives) * 0.5;
            _spin[link.Child] -= impulse;
            _spin[link.Parent] += impulse;
        }
    }

    /// <summary>
    /// One pass over the joints, each bounded to its own freedoms (spec 22 §5.2). From leaf to root, each
    /// limit is checked and then the joint's seam is closed.
    /// </summary>
    private void SolveJoints()
    {
        // Leaves first, so each joint's correction is seen by its parent's joint in the same pass.
        for (int i = _links.Length - 1; i >= 0; i--)
        {
            SolveLimit(i);
            // The limit is solved before the seam is closed, so the seam closing is what the joint
            // holds last in each pass.
            SolveAttachment(_links[i]);
        }
    }

    private void SolveAttachment(RagdollJoint link)
    {
        Vector3d parentArm = Turned(link.Parent, link.ParentAnchor);
        Vector3d childArm = Turned(link.Child, link.ChildAnchor);
        Vector3d offset = _position[link.Parent] + parentArm - (_position[link.Child] + childArm);
        double distance = offset.Length;
        // A closed seam has no direction to push along.
        if (distance <= 0)
        {
            return;
        }

        ApplyPositional(link.Parent, link.Child, parentArm, childArm, offset / distance, distance);
    }

    private Matrix3f JointFrame(int link)
    {
        // The frame the joint's limits are measured in: the parent's orientation turned by the joint's
        // offset (spec 22 §5.2).
        return BonePose.ToMatrix((_orientation[_links[link].Parent] * _jointOffset[link]).Normalized());
    }

    private void SolveLimit(int i)
    {
        RagdollJoint link = _links[i];
        Matrix3f frame = JointFrame(i);

        // A joint with neither axis has nothing to limit.
        Vector3f axis = link.TwistAxis.LengthSquared > 0 ? link.TwistAxis : link.SwingAxis;
        if (axis.LengthSquared <= 0)
        {
            return;
        }

        if (link.Kind == RagdollJointKind.Hinge)
        {
            // The first correction brings the child's bend axis back onto the parent's, so the hinge
            // only turns about that axis and needs no twist of its own (spec 22 §5.2, §10.3).
            Vector3f boot = link.BendAxis;
            Vector3f thisBoot = frame.Rotate(boot);
            Vector3f otherBoot = Direction(link.Child, link.BendAxis);
            Vector3f sideways = Vector3f.Cross(otherBoot, thisBoot);
            float away = sideways.Length;
            // The threshold keeps near-aligned axes from dividing by a tiny length.
            if (away > 1e-6f)
            {
                float angle = MathF.Atan2(away, Vector3f.Dot(otherBoot, thisBoot));
                ApplyAngular(link.Child, link.Parent, sideways / away, angle * LimitStiffness);
            }

            // The bend is measured from the middle of its range, so the angle stays clear of the
            // wrap-around (spec 22 §5.2).
            float middle = (link.BendLow + link.BendHigh) * 0.5f;
            Matrix3f relax = BonePose.ToMatrix(Quaternion32.FromAxisAngle(thisBoot, middle));
            Vector3f swung = frame.Rotate(axis);
            Vector3f read = relax.Rotate(swung);
            Vector3f settled = Direction(link.Child, axis);
            float about = MathF.Atan2(Vector3f.Dot(Vector3f.Cross(read, settled), thisBoot), Vector3f.Dot(read, settled));
            Bound(link, thisBoot, about, link.BendLow - middle, link.BendHigh - middle);
            // Stored in absolute terms so a coupled joint can read how far this one is bent.
            _bend[link.Child] = about + middle;
            return;
        }

        // The swing cone, round or oval, about the joint's swing axis (spec 22 §5.2).
        if (link.SwingLimit > 0)
        {
            Vector3f direction = link.SwingAxis;
            // The reassignment keeps SwingAxis when it is set and falls back to the limit axis
            // otherwise.
            direction = direction.LengthSquared > 0 ? link.SwingAxis : axis;
            Vector3f swung = frame.Rotate(direction);
            Vector3f settled = Direction(link.Child, axis);
            float angle = MathF.Acos(Math.Clamp(Vector3f.Dot(settled, swung), -1f, 1f));
            // An oval cone is used when a side limit is set; otherwise the cone is round at
            // SwingLimit.
            float limit = link.SwingSide > 0 ? OvalLimit(link, frame, swung, settled) : link.SwingLimit;
            if (angle > limit)
            {
                Vector3f away = Vector3f.Cross(settled, swung);
                // Child and swing axes are nearly parallel or opposed; any perpendicular serves as
                // the turning axis.
                if (away.LengthSquared <= 1e-6f)
                {
                    away = RagdollSkeleton.Perpendicular(settled);
                }

                ApplyAngular(link.Child, link.Parent, away.Normalized(), (angle - limit) * LimitStiffness);
            }
        }

        // A coupled joint's flex limit follows how far the joint it is coupled to is bent (spec 22 §5.2).
        if (link.Coupled >= 0)
        {
            Hamstring(link, frame, axis);
        }

        if (link.TwistLow < link.TwistHigh)
        {
            // Twist is read as the child's rotation relative to the joint frame, decomposed about
            // the limit axis.
            Quaternion32 reference = RagdollPose.QuaternionOf(frame).Normalized();
            (float about, _) = RagdollLimits.Decompose(
                (reference.Conjugate() * _orientation[link.Child]).Normalized(), axis);

            Bound(link, Direction(link.Child, axis), about, link.TwistLow, link.TwistHigh);
        }
    }

    /// <summary>
    /// The swing limit of an oval cone in the direction the child has swung: the swing limit along the
    /// frame's Y axis and the side limit across it (spec 22 §5.2).
    /// </summary>
    private static float OvalLimit(RagdollJoint link, Matrix3f frame, Vector3f centre, Vector3f along)
    {
        // The component of the child axis across the cone centre gives the direction of the swing.
        Vector3f away = along - centre * Vector3f.Dot(along, centre);
        if (away.LengthSquared <= 1e-6f)
        {
            return link.SwingLimit;
        }

        Vector3f q = frame.Rotate(Vector3f.UnitY);
        q -= centre * Vector3f.Dot(q, centre);
        if (q.LengthSquared <= 1e-6f)
        {
            return link.SwingLimit;
        }

        q = q.Normalized();
        Vector3f r = Vector3f.Cross(centre, q);
        float cos = Vector3f.Dot(away.Normalized(), q) / link.SwingLimit;
        float sin = Vector3f.Dot(away.Normalized(), r) / link.SwingSide;
        // Ellipse radius in polar form; e.g. SwingLimit 1 and SwingSide 0.5 give 1 along Y and 0.5
        // across it.
        return 1 / MathF.Sqrt(cos * cos + sin * sin);
    }

    private void Hamstring(RagdollJoint link, Matrix3f frame, Vector3f axis)
    {
        // The child's axis read in the joint's frame: its Y and Z components give the flex about X,
        // which is what the coupled limit bounds (spec 22 §5.2).
        Matrix3f inverse = frame.Transposed();
        Vector3f boot = Direction(link.Child, axis);
        Vector3f local = inverse.Rotate(boot);
        // The flex angle is zero when the axis points along -Z in the joint frame.
        float flexed = MathF.Atan2(local.Y, -local.Z);

        // How far the coupled joint is bent, as a share of a right angle, blends the flex limit from
        // straight to bent (spec 22 §5.2).
        float rate = Math.Clamp(_bend[link.Coupled] / (MathF.PI / 2), 0f, 1f);
        float limit = link.FlexStraight + (link.FlexBent - link.FlexStraight) * rate;
        if (flexed > limit)
        {
            boot = Vector3f.UnitX;
            Vector3f correction = frame.Rotate(boot);
            ApplyAngular(link.Child, link.Parent, correction, -(flexed - limit) * LimitStiffness);
        }
    }

    /// <summary>
    /// Corrects an angle that has passed either end of a range, along the given world axis. Past the
    /// high end the correction is <c>-(angle - high)</c>, so the angular solve pulls the child back;
    /// past the low end it is <c>low - angle</c>, positive for the same reason.
    /// </summary>
    private void Bound(RagdollJoint link, Vector3f worldAxis, float angle, float low, float high)
    {
        if (angle > high)
        {
            ApplyAngular(link.Child, link.Parent, worldAxis, -(angle - high) * LimitStiffness);
        }
        else if (angle < low)
        {
            ApplyAngular(link.Child, link.Parent, worldAxis, (low - angle) * LimitStiffness);
        }
    }

    // Drives each joint toward its target, the behaviour's frame when one is followed and the held pose
    // otherwise, with a strength that fades over the drive span by the joint's tone (spec 22 §6.1).
    private void Drive(double progress)
    {
        // Only the rig's joints are driven; any joint past that count, such as the carried item's,
        // is left alone.
        for (int i = _rig.Joints.Count, link = 0; link < i; link++)
        {
            RagdollJoint joint = _links[link];
            float tone = _following ? 1 : joint.Tone;
            // Strength fades quadratically to zero at progress equal to the tone; a tone of zero
            // or less never drives.
            double remaining = tone > 0 ? 1 - progress / tone : 0;
            if (remaining <= 0)
            {
                continue;
            }

            double strength = MuscleStrength * remaining * remaining;
            Quaternion32 error = _orientation[joint.Parent] * _jointOffset[link];
            error = (error.Normalized() * _driveTarget[link]).Normalized();
            error = (error * _orientation[joint.Child].Conjugate()).Normalized();
            // Flipping to a non-negative W takes the shorter of the two equivalent rotations.
            if (error.W < 0)
            {
                error = new Quaternion32(-error.X, -error.Y, -error.Z, -error.W);
            }

            Vector3f axis = error.Vector;
            // Holds the vector part's length, not its square; it is sin of half the angle.
            float squared = axis.Length;
            if (squared <= 1e-6f)
            {
                continue;
            }

            // The full rotation angle from the half-angle components, applied as a share given by
            // strength.
            float angle = 2 * MathF.Atan2(squared, error.W);
            ApplyAngular(joint.Child, joint.Parent, axis / squared, angle * strength);
        }
    }

    /// <summary>Turns two bodies against angular impulses about a shared axis, split between them by inverse inertia (spec 22 §4.2).</summary>
    private void ApplyAngular(int a, int b, Vector3f axis, double violation, bool repair = false)
    {
        Vector3d direction = new(axis.X, axis.Y, axis.Z);
        // Each body's world inverse inertia about the axis.
        double a_meas = Vector3d.Dot(direction, _inverseInertia[a].Rotate(direction));
        double b_meas = Vector3d.Dot(direction, _inverseInertia[b].Rotate(direction));
        double total = a_meas + b_meas;
        // Two bodies with no rotational inertia along the axis cannot be turned.
        if (total <= 0)
        {
            return;
        }

        // Equal and opposite angular impulses, so the pair's angular momentum is unchanged.
        Vector3d delta = direction * (violation / total);
        Vector3d a_spin = _inverseInertia[a].Rotate(delta);
        Vector3d b_spin = _inverseInertia[b].Rotate(-delta);
        Turn(a, a_spin);
        Turn(b, b_spin);
        if (repair)
        {
            _repairSpin[a] += a_spin;
            _repairSpin[b] += b_spin;
        }
    }

    /// <summary>The world orientation of one bone, as the simulation holds it (spec 22 §6.2).</summary>
    public Quaternion32 OrientationOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _boneCount);
        return WorldOf(bone);
    }

    /// <summary>A body's capsule: its axis and radius (spec 22 §4.5).</summary>
    public void CapsuleOf(int body, out Vector3d from, out Vector3d to, out double radius)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(body);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(body, _position.Length);

        Vector3d forward = Turned(body, _aim[body]) * _halfLength[body];
        from = _position[body] - forward;
        to = _position[body] + forward;
        radius = _radius[body];
    }

    /// <summary>The body whose capsule surface is nearest a point, and that body's position (spec 22 §4.5).</summary>
    public int NearestBody(Vector3d point, out Vector3d centre)
    {
        int nearest = 0;
        double least = double.MaxValue;
        // Only the rig's bodies are searched; the carried item is never returned.
        for (int body = 0; body < _bodyCount; body++)
        {
            CapsuleOf(body, out Vector3d from, out Vector3d to, out double radius);
            double gap = Vector3d.Distance(Vector3d.ClosestOnSegment(from, to, point), point) - radius;
            if (gap < least)
            {
                least = gap;
                nearest = body;
            }
        }

        // The centre is the body position, not the capsule point nearest to the query.
        centre = _position[nearest];
        return nearest;
    }

    /// <summary>
    /// Seeds a body from the figure's animated pose: each body placed and turned as the pose holds its
    /// bone, each joint re-anchored where the pose puts it, and the carried item, when given, hung from
    /// the hand bone (spec 22 §6.2, §6.3).
    /// </summary>
    /// <param name="rig">The bodies and joints the figure falls as.</param>
    /// <param name="pose">The figure's pose about its origin, before its facing.</param>
    /// <param name="origin">Where the figure stands, in units; <see cref="Pose"/> is read back about it.</param>
    /// <param name="orientation">The figure's facing, which turns the pose into the world.</param>
    /// <param name="carried">The carried item's body, or <see langword="null"/>.</param>
    /// <param name="handBone">The bone the carried item hangs from.</param>
    /// <exception cref="ArgumentException">The pose is not of the rig's skeleton, or the hand bone is not in it.</exception>
    public static RagdollBody Seed(RagdollSkeleton rig, BonePose pose, Vector3d origin, Matrix3f orientation,
        RagdollBone? carried, int handBone)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(pose);
        int bones = rig.BoneCount;
        if (pose.BoneCount != bones)
        {
            throw new ArgumentException($"The pose has {pose.BoneCount} bones, the rig {bones}.", nameof(pose));
        }

        if (carried is not null)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(handBone);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(handBone, bones);
        }

        // The pose turned into the world about the origin: every bone's rotation and pivot.
        ReadOnlySpan<Matrix3f> rotations = pose.Rotations;
        ReadOnlySpan<Vector3f> positions = pose.Positions;
        ReadOnlySpan<int> parents = rig.Skeleton.Parents;
        var turned = new Matrix3f[bones];
        var placed = new Vector3f[bones];
        var boneLocal = new Quaternion32[bones];
        for (int bone = 0; bone < bones; bone++)
        {
            turned[bone] = orientation * rotations[bone];
            placed[bone] = orientation.Rotate(positions[bone]);
            // The facing cancels out of a bone's rotation under its parent.
            int parent = parents[bone];
            Matrix3f local = parent < 0 ? rotations[bone] : rotations[parent].Transposed() * rotations[bone];
            boneLocal[bone] = RagdollPose.QuaternionOf(local).Normalized();
        }

        int total = rig.BodyCount + (carried is null ? 0 : 1);
        var position = new Vector3d[total];
        var turnedBodies = new Quaternion32[total];
        for (int body = 0; body < rig.BodyCount; body++)
        {
            // A body's position is its capsule centre: its bone's pivot plus the turned centre.
            int bone = rig.BoneOf(body);
            position[body] = origin + (Vector3d)(placed[bone] + turned[bone].Rotate(rig.BodyAt(body).Centre));
            turnedBodies[body] = RagdollPose.QuaternionOf(turned[bone]).Normalized();
        }

        int joints = rig.Joints.Count;
        var links = new RagdollJoint[total > rig.BodyCount ? joints + 1 : joints];
        var offsets = new Quaternion32[links.Length];
        for (int link = 0; link < joints; link++)
        {
            // Each joint sits at its child bone's pivot, measured in the frame of the bone the child
            // hangs from.
            RagdollJoint joint = rig.Joints[link];
            int child = rig.BoneOf(joint.Child);
            int frame = parents[child] < 0 ? rig.BoneOf(joint.Parent) : parents[child];
            (links[link], offsets[link]) = Anchor(rig, joint, joint.Parent, frame, placed[child], turned, placed);
        }

        if (carried is { } item)
        {
            // The item is the slot past the rig's bodies, held in the hand's frame at the hand's pivot
            // through a joint of 30 degrees each way.
            int slot = rig.BodyCount;
            int host = rig.BodyOf(handBone);
            position[slot] = origin + (Vector3d)(placed[handBone] + turned[handBone].Rotate(item.Centre));
            turnedBodies[slot] = RagdollPose.QuaternionOf(turned[handBone]).Normalized();
            var hang = new RagdollJoint(host, slot, default, -item.Centre, item.Aim, 0.5235988f, -0.5235988f, 0.5235988f);
            (links[^1], offsets[^1]) = Anchor(rig, hang, host, handBone, placed[handBone], turned, placed);
        }

        return new RagdollBody(rig, origin, position, turnedBodies, boneLocal, links, offsets, carried);
    }

    /// <summary>An attachment anchor recomputed in a body's capsule frame after that body has moved onto another's (spec 22 §4.6).</summary>
    private static (RagdollJoint Link, Quaternion32 Offset) Anchor(RagdollSkeleton rig, RagdollJoint joint,
        int parentBody, int frameBone, Vector3f at, Matrix3f[] turned, Vector3f[] placed)
    {
        // The body the parent has been moved onto, re-anchored in its own capsule (spec 22 §4.6).
        int parent = rig.BoneOf(parentBody);
        Matrix3f inverse = turned[parent].Transposed();
        // The anchor is made relative to the body centre, since anchors are turned about the body
        // position.
        Vector3f local = inverse.Rotate(at - placed[parent]) - rig.BodyAt(parentBody).Centre;

        // The offset a joint holds is the frame's own rotation relative to its parent's, so each child
        // keeps its resting angle about it through the solve (spec 22 §5.2).
        Quaternion32 offset = frameBone == parent ? Quaternion32.Identity
            : RagdollPose.QuaternionOf(inverse * turned[frameBone]).Normalized();
        var relocated = joint with { ParentAnchor = local };

        return (relocated, offset);
    }

    /// <summary>The body posture as a bone pose, which is what the skeleton's matrices are finally built from (spec 22 §6.2).</summary>
    public BonePose Pose()
    {
        // The world-orientation cache is cleared so every bone is read from the bodies as they stand
        // now (spec 22 §10.1).
        Array.Clear(_worldDone);
        for (int bone = 0; bone < _boneCount; bone++)
        {
            int parent = _rig.Skeleton.Parents[bone];
            // The root bone's world rotation is its local one.
            Quaternion32 parentWorld = parent == -1 ? Quaternion32.Identity : WorldOf(parent);
            _local[bone] = (parentWorld.Conjugate() * WorldOf(bone)).Normalized();
        }

        // The pose is offset by body 0's position relative to Origin.
        Vector3d origin = PositionOf(0) - Origin;
        return BonePose.Evaluate(_rig.Skeleton, _local,
            new Vector3f((float)origin.X, (float)origin.Y, (float)origin.Z));
    }

    /// <summary>Where a body's bone sits: the body's position less its turned centre.</summary>
    private Vector3d PositionOf(int body) => _position[body] - Turned(body, _centre[body]);

    /// <summary>
    /// Aims the drive at the behaviour's frame: each rig joint's target is its child bone's local
    /// rotation in that pose, as the held pose holds the default one (spec 22 §6.1).
    /// </summary>
    private void Aim(BonePose muscle)
    {
        ReadOnlySpan<Matrix3f> rotations = muscle.Rotations;
        ReadOnlySpan<int> parents = muscle.Parents;
        for (int link = 0; link < _held.Length; link++)
        {
            int bone = _rig.BoneOf(_links[link].Child);
            int parent = parents[bone];
            Matrix3f local = parent < 0 ? rotations[bone] : rotations[parent].Transposed() * rotations[bone];
            _driveTarget[link] = RagdollPose.QuaternionOf(local).Normalized();
        }
    }

    /// <summary>A bone's orientation in world space: its own body's if it is a body, otherwise its parent's carried down through the joint's default pose.</summary>
    private Quaternion32 WorldOf(int bone)
    {
        int body = _rig.BodyOf(bone);
        // A bone that owns its body reads that body's orientation directly.
        if (_rig.BoneOf(body) == bone)
        {
            return _orientation[body];
        }

        // Query-time fold composes the parent's world rotation with the bone's joint frame.
        // The standing pose is still the flat defaults carried down through each joint (spec 22 §6.1).
        if (_worldDone[bone])
        {
            return _world[bone];
        }
        // Recurses up the parents until a body bone is reached; each result is cached for the rest
        // of the read.
        Quaternion32 parent = WorldOf(_rig.Skeleton.Parents[bone]);
        Quaternion32 world = (parent * _boneLocal[bone]).Normalized();
        _world[bone] = world;
        _worldDone[bone] = true;
        return world;
    }

    private static Vector3d Lower(Vector3d a, Vector3d b)
    {
        return new Vector3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    }

    private static Vector3d Upper(Vector3d a, Vector3d b)
    {
        return new Vector3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    // Gathers into the caller-owned _nearby list rather than returning a fresh one: surveying once per
    // jump-schedule tick now allocates nothing on the steady tick and the same list absorbs
    // every body each tick (spec 22 §4.3, §10.1).
    private void GatherTriangles(RagdollWorld world)
    {
        _nearby.Clear();
        _nearbyLow.Clear();
        _nearbyHigh.Clear();
        // A world without a triangle source leaves the lists empty, and SolveTriangles then does
        // nothing.
        if (world.Triangles is not { } gather)
        {
            return;
        }

        // One box around every body's capsule, widened by its radius, speed and the slop, bounds the
        // gather (spec 22 §4.3).
        Vector3d min = new(double.MaxValue, double.MaxValue, double.MaxValue);
        Vector3d max = new(double.MinValue, double.MinValue, double.MinValue);
        for (int body = 0; body < _position.Length; body++)
        {
            CapsuleOf(body, out Vector3d arm0, out Vector3d arm1, out double radius);
            // Widened by the body's speed per tick, so triangles it could reach this tick are
            // still gathered.
            double reach = radius + _velocity[body].Length + PenetrationSlop;
            min = Lower(min, Lower(arm0, arm1) - new Vector3d(reach, reach, reach));
            max = Upper(max, Upper(arm0, arm1) + new Vector3d(reach, reach, reach));
        }

        gather(min, max, _nearby);
        foreach (CollisionTriangle triangle in _nearby)
        {
            _nearbyLow.Add(Lower(triangle.A, Lower(triangle.B, triangle.C)));
            _nearbyHigh.Add(Upper(triangle.A, Upper(triangle.B, triangle.C)));
        }
    }


    /// <summary>Resolves one body against nearby triangles, taking the closest point on each triangle to the capsule's segment (spec 22 §4.3).</summary>
    // Each triangle's box is checked against the capsule's box first, from the bounds cached when the
    // triangles were gathered.
    private void SolveTriangles(int body, double budget, bool record)
    {
        if (_nearby.Count == 0)
        {
            return;
        }

        double radius = _radius[body];
        Vector3d onSegment = default, onTriangle = default;
        for (int hit = 0; hit < _nearby.Count; hit++)
        {
            // Rebuilt each triangle because earlier triangles in the loop may already have pushed
            // or turned the body.
            Vector3d forward = Turned(body, _aim[body]) * _halfLength[body];
            Vector3d arm0 = _position[body] - forward;
            Vector3d arm1 = _position[body] + forward;
            Vector3d reach = new(radius, radius, radius);
            Vector3d low = Lower(arm0, arm1) - reach;
            Vector3d high = Upper(arm0, arm1) + reach;

            if (_nearbyHigh[hit].X < low.X || _nearbyLow[hit].X > high.X
                || _nearbyHigh[hit].Y < low.Y || _nearbyLow[hit].Y > high.Y
                || _nearbyHigh[hit].Z < low.Z || _nearbyLow[hit].Z > high.Z)
            {
                continue;
            }

            CollisionTriangle triangle = _nearby[hit];
            Vector3d contact, normal;
            bool degenerateCapsule = triangle.NearestToSegment(arm0, arm1, out onSegment, out onTriangle);
            if (degenerateCapsule)
            {
                contact = onSegment;
                Vector3d faceDiff = Vector3d.Cross(
                    triangle.B - triangle.A, triangle.C - triangle.A);
                double faceMag = faceDiff.Length;
                if (faceMag <= 1e-9)
                {
                    continue;
                }

                normal = faceDiff / faceMag;
                // The face normal is turned toward where the body was at the tick's start, so a
                // body that passed a face is pushed back, not through.
                if (Vector3d.Dot(_tickStart[body] - triangle.A, normal) < 0)
                {
                    normal = -normal;
                }

                double support = Math.Min(Vector3d.Dot(arm0 - triangle.A, normal),
                    Vector3d.Dot(arm1 - triangle.A, normal));
                double overlap = radius - support - PenetrationSlop;
                if (overlap <= 0)
                {
                    continue;
                }
            }
            else
            {
                Vector3d separation = onSegment - onTriangle;
                double distance = separation.Length;
                // Beyond the radius there is no contact; at zero there is no direction to push
                // along.
                if (distance <= 1e-9 || distance >= radius)
                {
                    continue;
                }

                normal = separation / distance;
                double overlap = radius - distance - PenetrationSlop;
                if (overlap <= 0)
                {
                    continue;
                }

                contact = onTriangle;
            }

            Vector3d arm = contact - _position[body];
            Remember(record, body, arm, normal);
            // The correction is recomputed from the same values as the test above and capped by
            // the per-substep budget.
            ApplyPositional(-1, body, Vector3d.Zero, arm, normal,
                Math.Min(radius - (degenerateCapsule
                    ? Math.Min(Vector3d.Dot(arm0 - triangle.A, normal), Vector3d.Dot(arm1 - triangle.A, normal))
                    : Vector3d.Distance(onSegment, onTriangle)) - PenetrationSlop, budget),
                repair: true);
        }
    }
}
