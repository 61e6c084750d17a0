/*
 * Simulates a dropped gun as a rigid body over its collider mesh. Each Step splits the tick into
 * substeps of gravity, motion and rotation. Each substep then runs up to three contact passes that
 * try the ground first and a swept wall test second, each resolved by impulses on linear velocity
 * and spin. Ground queries go through a per-body memo wrapper around the world, emptied at the
 * start of each Step. After twelve consecutive quiet Steps in contact the body freezes and later
 * Steps return at once.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Physics;

public sealed class DroppedGunMeshBody
{
    /// <summary>
    /// With InverseInertia this small, the angular term of an effective mass only rivals
    /// InverseMass once the lever arm reaches about 1,580 units (1e-7 × 1580² ≈ 0.25).
    /// </summary>
    private const double InverseMass = 0.25;
    private const double InverseInertia = .0000001;
    private const double Restitution = .08;
    private const double Friction = .68;
    private const double GroundMemoCellUnits = 409.6;
    private readonly DroppedGunCollider _collider;
    private RagdollWorld? _memoSource;
    private RagdollWorld? _memoWorld;
    private Quaternion32 _orientation;
    private Vector3d _velocity;
    private Vector3d _spin;
    /// <summary>
    /// Counts consecutive Steps that ended in contact with low speed and spin; any other Step
    /// resets it to zero.
    /// </summary>
    private int _quietContactTicks;
    /// <summary>
    /// Memoizes ground queries by cell, cleared each Step: a cached height is reused only for the
    /// very point it was queried at.
    /// </summary>
    private readonly Dictionary<long, (bool Hit, double Z)> _groundMemo = new();
    /// <summary>
    /// Exact probe point stored per cell key and compared on each lookup, so another point in the
    /// same cell never reads this point's height.
    /// </summary>
    private readonly Dictionary<long, (double X, double Y, double Z)> _groundMemoPoints = new();

    internal DroppedGunMeshBody(
        DroppedGunCollider collider, Vector3d origin, Matrix3f orientation,
        Vector3d velocity, Vector3d spin)
    {
        _collider = collider;
        Position = origin;
        // Orientation is kept as a normalized quaternion; the Orientation property rebuilds a
        // matrix from it on every read.
        _orientation = RagdollPose.QuaternionOf(orientation).Normalized();
        _velocity = velocity;
        _spin = spin;
    }

    public Vector3d Position { get; private set; }
    public Matrix3f Orientation => BonePose.ToMatrix(_orientation);
    public bool IsAtRest { get; private set; }

    public void Step(RagdollWorld world, int substeps = 4)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (IsAtRest) return;
        _groundMemo.Clear();
        _groundMemoPoints.Clear();
        world = MemoizedWorld(world);
        // Each substep covers a fraction of one tick, e.g. 4 substeps give dt = 0.25; a substeps
        // count of zero or less runs no substep at all.
        double dt = 1.0 / Math.Max(substeps, 1);
        bool touchedGround = false;
        for (int substep = 0; substep < substeps; substep++)
        {
            var previousPosition = Position;
            // Captured before the move, so the wall sweep covers both translation and rotation
            // within this substep.
            var previousOrientation = Orientation;
            _velocity -= new Vector3d(
                0, 0, DroppedGunPhysics.GravityPerTick * dt);
            Position += _velocity * dt;
            _orientation = RagdollSolver.Advance(_orientation, _spin, dt);
            // Three passes let a push-out that exposes a new contact be resolved in the same
            // substep; a pass that finds neither contact ends the loop.
            for (int pass = 0; pass < 3; pass++)
            {
                var orientation = Orientation;
                if (_collider.TryGroundContact(Position, orientation, world, out var localPoint, out var penetration))
                {
                    // Ground contacts always use +Z as the normal, whatever the slope of the
                    // ground.
                    ResolveContact(localPoint, Vector3d.UnitZ, penetration);
                    touchedGround = true;
                    // A ground hit skips the wall sweep for this pass, so the sweep runs only in a
                    // pass without ground penetration.
                    continue;
                }
                if (!_collider.TrySurfaceContact(
                        previousPosition, previousOrientation, Position, orientation, world,
                        out localPoint, out var wallNormal, out penetration))
                    break;
                ResolveContact(localPoint, wallNormal, penetration);
                touchedGround = true;
            }
            // Damping is per substep, so more substeps damp more per tick: 4 substeps keep 0.985^4
            // ≈ 0.941 of velocity.
            _velocity *= .985;
            _spin *= .965;
        }
        // Speed and spin are tested once per Step after all substeps, and wall contacts count as
        // contact here too; nothing in this class clears IsAtRest once set.
        if (touchedGround && _velocity.Length < 7 && _spin.Length < .025)
        {
            _quietContactTicks++;
            if (_quietContactTicks >= 12)
            {
                _velocity = default;
                _spin = default;
                IsAtRest = true;
            }
        }
        else
            _quietContactTicks = 0;
    }

    /// <summary>
    /// Normal-only impulse resolution: penetration cannot continue into the surface and an outward
    /// normal rebound is scaled by <see cref="Restitution"/>. Tangential sliding friction is separate
    /// and capped at the normal impulse times <see cref="Friction"/>.
    /// </summary>
    private void ResolveContact(Vector3f localPoint, Vector3d normal, double penetration)
    {
        if (normal.LengthSquared <= 0) return;
        normal /= Math.Sqrt(normal.LengthSquared);
        // The push-out happens before the velocity test, so a contact that is already separating
        // is still moved out of the surface.
        Position += normal * penetration;
        var arm = Orientation.Transposed().Transform(localPoint);
        var armVector = new Vector3d(arm.X, arm.Y, arm.Z);
        var pointVelocity = _velocity + Vector3d.Cross(_spin, armVector);
        double normalVelocity = Vector3d.Dot(pointVelocity, normal);
        if (normalVelocity >= 0) return;
        double normalEffectiveMass =
            InverseMass + InverseInertia * Vector3d.Cross(armVector, normal).LengthSquared;
        // Example: normal velocity -10 with a short arm gives effective mass ≈ 0.25, impulse 1.08
        // × 10 / 0.25 = 43.2 and a velocity change of 10.8, leaving +0.8 along the normal.
        double normalImpulse = -(1 + Restitution) * normalVelocity / normalEffectiveMass;
        ApplyImpulse(armVector, normal * normalImpulse);

        pointVelocity = _velocity + Vector3d.Cross(_spin, armVector);
        var tangentialVelocity = pointVelocity - normal * Vector3d.Dot(pointVelocity, normal);
        double tangentialSpeed = tangentialVelocity.Length;
        if (tangentialSpeed <= 1e-6) return;
        var tangent = tangentialVelocity / tangentialSpeed;
        double tangentialEffectiveMass = InverseMass +
            InverseInertia * Vector3d.Cross(armVector, tangent).LengthSquared;
        double requiredImpulse = tangentialSpeed / tangentialEffectiveMass;
        // Continuing the example, the friction impulse is at most 43.2 × 0.68 ≈ 29.4, so a 20-unit
        // slide that needs 80 to stop loses only about 7.3 of its speed.
        double limitedImpulse = Math.Min(requiredImpulse, normalImpulse * Friction);
        ApplyImpulse(armVector, tangent * -limitedImpulse);
    }

    private void ApplyImpulse(Vector3d arm, Vector3d impulse)
    {
        _velocity += impulse * InverseMass;
        // Inertia is a single scalar, so the angular response is the same about every axis.
        _spin += Vector3d.Cross(arm, impulse) * InverseInertia;
    }

    /// <summary>Returns a memo-wrapped world identical in predicate to <paramref name="world"/>.</summary>
    private RagdollWorld MemoizedWorld(RagdollWorld world)
    {
        // The wrapper is rebuilt only when a different world object is passed.
        if (ReferenceEquals(_memoSource, world) && _memoWorld is not null) return _memoWorld;
        _memoSource = world;
        var ground = world.Ground;
        // Without a ground delegate there is nothing to memoize, and the world itself is used.
        _memoWorld = ground is null
            ? world
            : new RagdollWorld(world.Cast, (double x, double y, double z, out double groundZ) =>
            {
                long key = MemoKey(x, y, z);
                if (_groundMemo.TryGetValue(key, out var cached) &&
                    _groundMemoPoints.TryGetValue(key, out var point) && point == (x, y, z))
                {
                    groundZ = cached.Z;
                    return cached.Hit;
                }
                bool hit = ground(x, y, z, out groundZ);
                _groundMemo[key] = (hit, groundZ);
                _groundMemoPoints[key] = (x, y, z);
                return hit;
            });
        return _memoWorld;
    }

    /// <summary>One cell of <see cref="GroundMemoCellUnits"/> per axis: a cell caches the last probe point queried in it.</summary>
    private static long MemoKey(double x, double y, double z)
    {
        // Floor keeps cells from straddling zero: x = -1 maps to cell -1 and x = 1000 to cell 2
        // (1000 / 409.6 ≈ 2.44).
        long cx = (long)Math.Floor(x / GroundMemoCellUnits);
        long cy = (long)Math.Floor(y / GroundMemoCellUnits);
        long cz = (long)Math.Floor(z / GroundMemoCellUnits);
        // Each cell coordinate keeps its low 21 bits, so cells 2^21 apart on an axis share a key
        // and replace each other's cached query.
        return ((cx & 0x1FFFFF) << 42) | ((cy & 0x1FFFFF) << 21) | (cz & 0x1FFFFF);
    }
}
