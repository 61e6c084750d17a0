/*
 * Advances one dynamic body each time Update is called. Gravity and damping are applied to an
 * Igi2RigidBody first. Then each contact point on the body is traced along its travel for one step
 * through the world query, and the first accepted hit gets an impulse and friction. After that the
 * body moves by its velocity if it is fast enough, can be held level, and is lifted out of any
 * ground that covers its contact points. The constructor sizes the box inertia from the type or
 * from the model's magic vertices, then places each contact point. Arithmetic runs through
 * X87Single, so the order of terms in each sum is kept as written and affects rounding.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Physics;

/// <summary>A dynamic body: rigid motion plus contact resolution.</summary>
public sealed class Igi2PhysicsObject
{
    /// <summary>
    /// Size of every per-point buffer below; the constructor drops contact point definitions past
    /// this count.
    /// </summary>
    public const int MaxContactPoints = 22;
    /// <summary>
    /// Speed a step must exceed before Update moves Position. AddContactForces also adds it as
    /// slack to a point's travel when deciding whether a hit is close enough.
    /// </summary>
    public const float StillSpeed = 40.96f;
    /// <summary>
    /// Height above each contact point where the ground probes in AssertNoIntersection start, so
    /// penetration up to this depth can be found.
    /// </summary>
    public const double IntersectionReach = 2048.0;
    /// <summary>
    /// Multiplies each component of the box inverse inertia in the constructor.
    /// </summary>
    private static readonly float InertiaScale;
    public PhysicsObjectType Type { get; }
    public Igi2RigidBody Body { get; } = new Igi2RigidBody();
    public Vector3d Position { get; set; }
    /// <summary>
    /// 3x3 rotation stored row by row, starting as identity. The array itself is returned, so
    /// in-place writes such as those in HoldLevel show through it.
    /// </summary>
    public float[] Orientation { get; } = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
    public Vector3f Scale { get; }
    /// <summary>
    /// Bit mask passed to both world queries; all bits are set by default.
    /// </summary>
    public uint CollisionGroups { get; set; } = 0xffff_ffffu;
    public bool IsCollisionDetectionEnabled { get; set; } = true;
    /// <summary>
    /// Pool of contact point objects allocated once; only those filled from the type are marked
    /// used.
    /// </summary>
    private readonly Igi2PhysicsContactPoint[] _points = new Igi2PhysicsContactPoint[MaxContactPoints];
    /// <summary>
    /// Reused line buffers with one line per active point, packed without gaps, so a line index
    /// differs from its point index once any point is skipped.
    /// </summary>
    private readonly WorldLineTrace _contactLines = new(MaxContactPoints);
    private readonly WorldLineTrace _groundLines = new(MaxContactPoints);
    /// <summary>
    /// World-space offsets from Position to each queued point, indexed like the queued lines.
    /// </summary>
    private readonly Vector3f[] _arms = new Vector3f[MaxContactPoints];
    private readonly Vector3f[] _armVelocities = new Vector3f[MaxContactPoints];
    /// <summary>
    /// Maps a queued line back to its index in _points.
    /// </summary>
    private readonly int[] _lineOwners = new int[MaxContactPoints];
    /// <summary>
    /// Per-line search distance handed to NextZ, set to minus IntersectionReach.
    /// </summary>
    private readonly double[] _groundDistances = new double[MaxContactPoints];

    /// <summary>
    /// When typeModel is given it is used only for sizing; contact positions always come from
    /// model.
    /// </summary>
    public Igi2PhysicsObject(
        PhysicsObjectType type,
        MefModel? model,
        Vector3d position,
        Vector3f scale,
        MefModel? typeModel = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        Type = type;
        Position = position;
        Scale = scale;
        for (var i = 0; i < MaxContactPoints; i++)
        {
            _points[i] = new Igi2PhysicsContactPoint();
        }

        // A type size with any zero axis is replaced as a whole by the extents of its contact
        // vertices.
        var size = type.Size;
        if (size.X == 0 || size.Y == 0 || size.Z == 0)
        {
            size = SizeFromModel(type, typeModel ?? model);
        }

        // Sizes are multiplied by 4096 before the box inertia is built from the mass.
        Body.InitBox(type.Mass, size.X * 4096.0f, size.Y * 4096.0f, size.Z * 4096.0f);
        var inverse = Body.InverseInertia;
        Body.InverseInertia = new Vector3f(inverse.X * InertiaScale, inverse.Y * InertiaScale, inverse.Z * InertiaScale);
        // Only the first MaxContactPoints definitions are copied; the rest of the pool stays
        // unused.
        var count = Math.Min(type.ContactPoints.Count, MaxContactPoints);
        for (var i = 0; i < count; i++)
        {
            var contact = type.ContactPoints[i];
            var point = _points[i];
            point.Type = contact.Type;
            point.Material = contact.Material;
            point.Bounce = contact.Bounce;
            point.IsActive = true;
            point.IsUsed = true;
            point.IsContact = false;
            point.FrictionX = contact.FrictionX;
            point.FrictionY = contact.FrictionY;
            point.ZDisplacement = 0f;
            // The local position is the model's magic vertex scaled per axis; a null model or a
            // missing vertex gives the origin.
            point.LocalPosition = MagicVertex(model, contact.MagicVertex, scale);
        }

        // Snapshot so the first Update measures DeltaPosition from the spawn position; ToArray
        // copies, so later edits to Orientation leave it unchanged.
        LastPosition = position;
        LastOrientation = Orientation.ToArray();
    }

    public IReadOnlyList<Igi2PhysicsContactPoint> ContactPoints => _points;
    public int ContactCount { get; private set; }
    public bool IsForceZ { get; set; }
    public bool IsMovingContactPoint { get; set; }
    public Vector3d LastPosition { get; private set; }
    public float[] LastOrientation { get; private set; }
    public Vector3f DeltaPosition { get; private set; }

    public void Update(float gravity, float airResistance, float spinResistance, Igi2PhysicsWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The third orientation row is saved before any forces run, so HoldLevel can restore the
        // tilt the body had at the start of the step.
        var ox = Orientation[6];
        var oy = Orientation[7];
        var oz = Orientation[8];
        var next = Position;
        // Order matters: gravity and damping change Velocity first, contact tracing then uses that
        // velocity from the pre-move Position, and only afterwards is the body moved.
        AddNonContactForces(gravity, airResistance, spinResistance);
        if (IsCollisionDetectionEnabled)
        {
            AddContactForces(gravity, spinResistance, world);
        }

        // With IsForceZ the vertical velocity is dropped before integration, so the body only
        // slides in X and Y.
        if (IsForceZ)
        {
            Body.Velocity = new Vector3f(Body.Velocity.X, Body.Velocity.Y, 0);
            Body.UpdateSpeedApproximation();
        }

        // Velocity is a per-step displacement added straight to the position. At or below
        // StillSpeed the body stays put this step, though its velocity is kept.
        if (Body.Speed > StillSpeed)
        {
            var speed = Body.Velocity;
            next = new Vector3d(
                ((X87Single)speed.X + (X87Single)next.X).Value,
                ((X87Single)speed.Y + (X87Single)next.Y).Value,
                ((X87Single)speed.Z + (X87Single)next.Z).Value);
        }

        if (IsForceZ)
        {
            HoldLevel(ox, oy, oz);
        }

        // The lift is measured from the contact points at the pre-move Position but applied to the
        // Z of next.
        AssertNoIntersection(world, ref next);
        Position = next;
        // DeltaPosition is the movement since the last Update or ResetLast; LastPosition then
        // becomes the new position.
        DeltaPosition = new Vector3f(
            ((X87Single)next.X - (X87Single)LastPosition.X).F,
            ((X87Single)next.Y - (X87Single)LastPosition.Y).F,
            ((X87Single)next.Z - (X87Single)LastPosition.Z).F);
        LastPosition = next;
        LastOrientation = Orientation.ToArray();
    }

    /// <summary>
    /// Makes the next DeltaPosition measure from the current pose, for example after Position was
    /// set directly.
    /// </summary>
    public void ResetLast()
    {
        LastPosition = Position;
        LastOrientation = Orientation.ToArray();
    }

    /// <summary>
    /// Marks the body as touching something, as a single contact, for IsIdle.
    /// </summary>
    public void NoteContact() => ContactCount = 1;

    public bool IsIdle()
    {
        // The moving-point flag is read once and cleared, so each time it is set it counts against
        // resting for one IsIdle call only.
        var wasMovingPoint = IsMovingContactPoint;
        IsMovingContactPoint = false;
        return RigidBodyKernels.MayRest<X87Single>(ContactCount, wasMovingPoint, Body.Forces.Count, Body.Speed, Type.RestSpeed, Body.AngularVelocity, Type.RestAngularVelocitySquared);
    }

    private static Vector3f SizeFromModel(PhysicsObjectType type, MefModel? model)
    {
        // Bounding box over the contact points' magic vertices, where a missing vertex counts as
        // the origin. Example: vertices (-1,0,2) and (3,4,2) give size (4,4,0).
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        var value = default(Vector3f);
        foreach (var contact in type.ContactPoints)
        {
            Vector3f p;
            p = model is not null && model.TryGetMagicVertex(contact.MagicVertex, out value) ? value : default;
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
            maxZ = Math.Max(maxZ, p.Z);
        }

        return new Vector3f(
            (float)Math.Abs(maxX - minX),
            (float)Math.Abs(maxY - minY),
            (float)Math.Abs(maxZ - minZ));
    }

    private static Vector3f MagicVertex(MefModel? model, int index, Vector3f scale)
    {
        if (model is null)
        {
            return default;
        }

        var vertex = default(Vector3f);
        Vector3f value;
        value = model.TryGetMagicVertex(index, out vertex) ? vertex : default;
        return new Vector3f(
            scale.X * value.X,
            scale.Y * value.Y,
            scale.Z * value.Z);
    }

    private void AddNonContactForces(float gravity, float airResistance, float spinResistance)
    {
        var orientation = Orientation;
        // The force is (0,0,-gravity*mass) mapped through the third orientation row, since the
        // zero terms drop the other rows. With identity orientation it points straight down along
        // -Z.
        var vertical = -gravity * Type.Mass;
        var worldX = orientation[0] * 0 + orientation[3] * 0 + vertical * orientation[6];
        var worldY = orientation[1] * 0 + orientation[4] * 0 + vertical * orientation[7];
        var worldZ = orientation[2] * 0 + orientation[5] * 0 + vertical * orientation[8];
        Body.AddForce(new PointForce(new Vector3f(worldX, worldY, worldZ), default));
        Body.Update(orientation);
        // Damping is multiplicative and comes after the body update: a spinResistance of 0.9 keeps
        // 90% of angular momentum each step, and airResistance does the same to velocity.
        Body.AngularMomentum = Igi2RigidBody.Scale(Body.AngularMomentum, (X87Single)spinResistance);
        Body.Velocity = Igi2RigidBody.Scale(Body.Velocity, (X87Single)airResistance);
        Body.UpdateSpeedApproximation();
    }

    /// <summary>
    /// Returns 0 when nothing was resolved, otherwise 1 or 2 depending on how fast the resolved
    /// point approached.
    /// </summary>
    private int AddContactForces(float gravity, float spinFriction, Igi2PhysicsWorld world)
    {
        var orientation = Orientation;
        var position = Position;
        var queued = 0;
        // Builds one line per used, active point, from its world position to where its point
        // velocity would carry it in one step.
        for (var arm = 0; arm < MaxContactPoints; arm++)
        {
            var point = _points[arm];
            if (!point.IsUsed || !point.IsActive)
            {
                continue;
            }

            // IsContact is cleared for every active point on each call, so only a point resolved
            // in this call ends up flagged.
            point.IsContact = false;
            var local = point.LocalPosition;
            var absolute = new Vector3f(
                ((X87Single)orientation[2] * (X87Single)local.Z + (X87Single)orientation[1] * (X87Single)local.Y + (X87Single)orientation[0] * (X87Single)local.X).F,
                ((X87Single)orientation[5] * (X87Single)local.Z + (X87Single)orientation[4] * (X87Single)local.Y + (X87Single)orientation[3] * (X87Single)local.X).F,
                ((X87Single)orientation[8] * (X87Single)local.Z + (X87Single)orientation[7] * (X87Single)local.Y + (X87Single)orientation[6] * (X87Single)local.X).F);
            var start = new Vector3d(
                ((X87Single)absolute.X + (X87Single)position.X).Value,
                ((X87Single)absolute.Y + (X87Single)position.Y).Value,
                ((X87Single)absolute.Z + (X87Single)position.Z).Value);
            var velocity = Body.PointVelocity(absolute);
            _contactLines.Starts[queued] = start;
            _contactLines.Ends[queued] = new Vector3d(
                ((X87Single)velocity.X + (X87Single)start.X).Value,
                ((X87Single)velocity.Y + (X87Single)start.Y).Value,
                ((X87Single)velocity.Z + (X87Single)start.Z).Value);
            _arms[queued] = absolute;
            _armVelocities[queued] = velocity;
            _lineOwners[queued] = arm;
            queued++;
        }

        // With no active points, ContactCount keeps its previous value.
        if (queued == 0)
        {
            return 0;
        }

        ContactCount = 0;
        _contactLines.Count = queued;
        _contactLines.Includes = world.Includes;
        world.Query.TraceLines(_contactLines, CollisionGroups);
        var moveAfterHit = false;
        for (var query = 0; query < queued; query++)
        {
            var hit = _contactLines.Intersections[query];
            if (!hit.IsHit)
            {
                continue;
            }

            // Leaving a material with non-zero density makes the hit count regardless of distance.
            var leaveDense = hit.LeaveMaterial is { } leave && world.Materials[leave] is { } material && material.QMaterial.Density != 0;
            var skipContact = false;
            if (hit.HitObject is { } otherObject)
            {
                // The world's Hit callback is told about struck objects. A true result skips this
                // contact and stays in moveAfterHit for later lines, until the next object hit
                // overwrites it.
                moveAfterHit = world.Hit?.Invoke(otherObject.Owner, this) ?? false;
                skipContact = moveAfterHit;
            }

            var travel = _armVelocities[query];
            // Otherwise a hit counts only if its distance is under the travel length plus
            // StillSpeed. Example: travel 100 accepts a hit at 120 (limit 140.96) and skips one at
            // 150.
            if (skipContact || (!leaveDense && !((X87Single.Sqrt((X87Single)travel.X * (X87Single)travel.X + (X87Single)travel.Y * (X87Single)travel.Y + (X87Single)travel.Z * (X87Single)travel.Z) + (X87Single)StillSpeed).Value > hit.Distance)))
            {
                continue;
            }

            var point = _points[_lineOwners[query]];
            point.Distance = ((X87Single)hit.Distance).F;
            var normal = RigidBodyKernels.Normalise<X87Single>(hit.Normal);
            point.Normal = normal;
            var pointVelocity = Body.PointVelocity(_arms[query]);
            // Normal component of the point velocity; a positive value means the point is moving
            // away from the surface.
            var relation = ((X87Single)pointVelocity.X * (X87Single)normal.X + (X87Single)pointVelocity.Z * (X87Single)normal.Z + (X87Single)pointVelocity.Y * (X87Single)normal.Y).F;
            // Above 1 the point is separating, so the line is skipped.
            if (relation > 1.0f)
            {
                continue;
            }

            // 1 for a near-resting touch (relation between -1 and 1), 2 for an approach faster
            // than 1.
            var result = relation > -1.0f ? 1 : 2;
            ContactCount++;
            point.IsContact = true;
            // Only the first accepted line is resolved (impulse, then friction, then return), so
            // ContactCount is at most 1 after a call.
            CollisionResponse(normal, _arms[query], relation, point.Bounce);
            FrictionResponse(normal, gravity, point.FrictionY, spinFriction);
            if (moveAfterHit)
            {
                // Quarters the velocity when an earlier callback returned true.
                Body.Velocity = Igi2RigidBody.Scale(Body.Velocity, (X87Single)0.25f);
                Body.UpdateSpeedApproximation();
            }

            return result;
        }

        return 0;
    }
    /// <summary>
    /// Computes the scalar impulse j = -(1+bounce)*relation / (InverseMass + n.((I^-1(r x n)) x
    /// r)), applying the diagonal inverse inertia in the body frame: r x n is rotated into that
    /// frame, scaled per axis and rotated back. Example: bounce 0.5, relation -10, InverseMass 0.5
    /// and no rotational term give j = 15/0.5 = 30.
    /// </summary>
    private void CollisionResponse(Vector3f n, Vector3f r, float relation, float bounce)
    {
        var orientation = Orientation;
        var inverseWorld = Body.InverseInertia;
        var cx = (X87Single)n.Z * (X87Single)r.Y - (X87Single)r.Z * (X87Single)n.Y;
        var cy = -((X87Single)n.Z * (X87Single)r.X - (X87Single)r.Z * (X87Single)n.X);
        var cz = (X87Single)n.Y * (X87Single)r.X - (X87Single)n.X * (X87Single)r.Y;
        float bx = (cx * (X87Single)orientation[0] + cz * (X87Single)orientation[6] + cy * (X87Single)orientation[3]).F;
        float by = (cx * (X87Single)orientation[1] + cz * (X87Single)orientation[7] + cy * (X87Single)orientation[4]).F;
        var bz = cz * (X87Single)orientation[8] + cy * (X87Single)orientation[5] + cx * (X87Single)orientation[2];
        // The terms multiplied by zero stand for the off-diagonal entries of the inverse inertia,
        // which are zero.
        var ax = (X87Single)0f * bz;
        var ay = (X87Single)by * (X87Single)0f;
        float az = ((X87Single)inverseWorld.X * (X87Single)bx + ay + ax).F;
        var dx = (X87Single)bx * (X87Single)0f;
        var dy = (X87Single)inverseWorld.Y * (X87Single)by + dx + ax;
        var dz = bz * (X87Single)inverseWorld.Z + dx + ay;
        float exx = ((X87Single)az * (X87Single)orientation[0] + dy * (X87Single)orientation[1] + dz * (X87Single)orientation[2]).F;
        float exy = (dz * (X87Single)orientation[5] + dy * (X87Single)orientation[4] + (X87Single)az * (X87Single)orientation[3]).F;
        var exz = dz * (X87Single)orientation[8] + dy * (X87Single)orientation[7] + (X87Single)az * (X87Single)orientation[6];
        var crossX = (X87Single)exy * (X87Single)r.Z - exz * (X87Single)r.Y;
        var crossY = -((X87Single)exx * (X87Single)r.Z - exz * (X87Single)r.X);
        float crossZ = ((X87Single)exx * (X87Single)r.Y - (X87Single)exy * (X87Single)r.X).F;
        var reflected = -(((X87Single)bounce + (X87Single)1.0f) * (X87Single)relation);
        var denom = crossX * (X87Single)n.X + crossY * (X87Single)n.Y + (X87Single)crossZ * (X87Single)n.Z + (X87Single)Body.InverseMass;
        float impulse = (reflected / denom).F;
        // move is the impulse vector n*j.
        float moveX = ((X87Single)n.X * (X87Single)impulse).F;
        float moveY = ((X87Single)n.Y * (X87Single)impulse).F;
        var moveZ = (X87Single)n.Z * (X87Single)impulse;
        {
            // Angular momentum is kept in the body frame: r x move is rotated into that frame and
            // added. Angular velocity is then rebuilt in world space as orientation times inverse
            // inertia times the new momentum.
            var tx = moveZ * (X87Single)r.Y - (X87Single)moveY * (X87Single)r.Z;
            var ty = -(moveZ * (X87Single)r.X - (X87Single)moveX * (X87Single)r.Z);
            var tz = (X87Single)moveY * (X87Single)r.X - (X87Single)moveX * (X87Single)r.Y;
            float angularAdditionX = (tz * (X87Single)orientation[6] + ty * (X87Single)orientation[3] + tx * (X87Single)orientation[0]).F;
            float angularAdditionY = (tx * (X87Single)orientation[1] + tz * (X87Single)orientation[7] + ty * (X87Single)orientation[4]).F;
            var angularAdditionZ = tx * (X87Single)orientation[2] + tz * (X87Single)orientation[8] + ty * (X87Single)orientation[5];
            var angularMomentum = Body.AngularMomentum;
            float mx = ((X87Single)angularAdditionX + (X87Single)angularMomentum.X).F;
            float my = ((X87Single)angularAdditionY + (X87Single)angularMomentum.Y).F;
            float mz = (angularAdditionZ + (X87Single)angularMomentum.Z).F;
            Body.AngularMomentum = new Vector3f(mx, my, mz);
            var angularMoveWorldX = (X87Single)mz * (X87Single)0f;
            var angularMoveWorldY = (X87Single)my * (X87Single)0f;
            float angularMoveWorldZ = ((X87Single)mx * (X87Single)inverseWorld.X + angularMoveWorldY + angularMoveWorldX).F;
            var moveInertiaX = (X87Single)mx * (X87Single)0f;
            float moveInertiaY = ((X87Single)my * (X87Single)inverseWorld.Y + moveInertiaX + angularMoveWorldX).F;
            float moveInertiaZ = ((X87Single)mz * (X87Single)inverseWorld.Z + moveInertiaX + angularMoveWorldY).F;
            float angularVelocityX = ((X87Single)moveInertiaZ * (X87Single)orientation[2] + (X87Single)moveInertiaY * (X87Single)orientation[1] + (X87Single)orientation[0] * (X87Single)angularMoveWorldZ).F;
            float angularVelocityY = ((X87Single)moveInertiaZ * (X87Single)orientation[5] + (X87Single)moveInertiaY * (X87Single)orientation[4] + (X87Single)angularMoveWorldZ * (X87Single)orientation[3]).F;
            float angularVelocityZ = ((X87Single)moveInertiaZ * (X87Single)orientation[8] + (X87Single)moveInertiaY * (X87Single)orientation[7] + (X87Single)angularMoveWorldZ * (X87Single)orientation[6]).F;
            Body.AngularVelocity = new Vector3f(angularVelocityX, angularVelocityY, angularVelocityZ);
        }
        // mass holds InverseMass, so the linear change is move times InverseMass: in the example
        // above, 30*0.5 = 15 along n.
        var mass = Body.InverseMass;
        var translationalX = (X87Single)moveX * (X87Single)mass;
        var translationalY = (X87Single)moveY * (X87Single)mass;
        float translationalZ = (moveZ * (X87Single)mass).F;
        var velocity = Body.Velocity;
        Body.Velocity = new Vector3f(
            ((X87Single)velocity.X + translationalX).F,
            ((X87Single)velocity.Y + translationalY).F,
            ((X87Single)velocity.Z + (X87Single)translationalZ).F);
        Body.UpdateSpeedApproximation();
        var normal = RigidBodyKernels.Normalise<X87Single>(n);
        velocity = Body.Velocity;
        // If the velocity still points into the surface after the impulse, its normal component is
        // removed and the tangential part kept.
        var toward = (X87Single)normal.Z * (X87Single)velocity.Z + (X87Single)normal.Y * (X87Single)velocity.Y + (X87Single)normal.X * (X87Single)velocity.X;
        if (toward.Value < 0)
        {
            float resolvedX = (-((X87Single)normal.X * toward)).F;
            float resolvedY = (-(toward * (X87Single)normal.Y)).F;
            float resolvedZ = (-(toward * (X87Single)normal.Z)).F;
            Body.Velocity = new Vector3f(
                ((X87Single)resolvedX + (X87Single)velocity.X).F,
                ((X87Single)resolvedY + (X87Single)velocity.Y).F,
                ((X87Single)resolvedZ + (X87Single)velocity.Z).F);
            Body.UpdateSpeedApproximation();
        }
    }

    private void FrictionResponse(Vector3f n, float gravity, float friction, float spinFriction)
    {
        // Friction strength is the normal share of gravity, |gravity*n.Z|*friction. A vertical
        // wall (n.Z = 0) or zero gravity returns early, which also skips the spin damping.
        var pressure = (X87Single)gravity * (X87Single)n.Z;
        if (pressure.Value < 0)
        {
            pressure = -pressure;
        }

        if (pressure.Value == 0)
        {
            return;
        }

        pressure *= (X87Single)friction;
        var velocity = Body.VelocityDirection;
        // u is the velocity direction crossed with n. If it is shorter than 1e-5, the velocity
        // lies along the normal or is zero and no friction direction exists.
        float ux = ((X87Single)velocity.Y * (X87Single)n.Z - (X87Single)velocity.Z * (X87Single)n.Y).F;
        float uy = (-((X87Single)velocity.X * (X87Single)n.Z - (X87Single)velocity.Z * (X87Single)n.X)).F;
        float uz = ((X87Single)velocity.X * (X87Single)n.Y - (X87Single)velocity.Y * (X87Single)n.X).F;
        float length = X87Single.Sqrt((X87Single)uy * (X87Single)uy + (X87Single)uz * (X87Single)uz + (X87Single)ux * (X87Single)ux).F;
        Vector3f direction;
        if (length < 9.99999974737875E-06)
        {
            direction = default;
        }
        else
        {
            var tangent = new Vector3f(ux, uy, uz);
            if (!Igi2RigidBody.IsZero(tangent))
            {
                var inverse = (X87Single)1.0 / (X87Single)length;
                tangent = new Vector3f(((X87Single)ux * inverse).F, ((X87Single)uy * inverse).F, (inverse * (X87Single)uz).F);
            }

            // For a unit n, u x n is minus the tangential part of the velocity direction, so
            // direction points against sliding.
            direction = new Vector3f(
                ((X87Single)tangent.Y * (X87Single)n.Z - (X87Single)tangent.Z * (X87Single)n.Y).F,
                (-((X87Single)tangent.X * (X87Single)n.Z - (X87Single)tangent.Z * (X87Single)n.X)).F,
                ((X87Single)tangent.X * (X87Single)n.Y - (X87Single)tangent.Y * (X87Single)n.X).F);
        }

        var relation = Body.Velocity;
        // |direction.v| is the tangential speed; friction removes at most pressure from it and
        // never reverses it. Example: tangential speed 30 with pressure 50 stops sliding, while
        // pressure 10 leaves 20.
        float dot = ((X87Single)direction.Y * (X87Single)relation.Y + (X87Single)direction.X * (X87Single)relation.X + (X87Single)direction.Z * (X87Single)relation.Z).F;
        var magnitude = dot < 0 ? -(X87Single)dot : (X87Single)dot;
        var movement = pressure.Value > magnitude.Value ? magnitude : pressure;
        Body.Velocity = new Vector3f(
            ((X87Single)direction.X * movement + (X87Single)relation.X).F,
            ((X87Single)direction.Y * movement + (X87Single)relation.Y).F,
            (movement * (X87Single)direction.Z + (X87Single)relation.Z).F);
        Body.UpdateSpeedApproximation();
        // The spinResistance passed from Update is applied here a second time when a contact is
        // resolved.
        Body.AngularMomentum = Igi2RigidBody.Scale(Body.AngularMomentum, (X87Single)spinFriction);
    }

    /// <summary>
    /// For each active point, probes down from IntersectionReach above the point at the current
    /// Position. It lifts the given position by the deepest penetration found and removes any
    /// velocity into each hit surface.
    /// </summary>
    private bool AssertNoIntersection(Igi2PhysicsWorld world, ref Vector3d position)
    {
        var orientation = Orientation;
        var body = Position;
        var queued = 0;
        for (var arm = 0; arm < MaxContactPoints; arm++)
        {
            var point = _points[arm];
            if (!point.IsUsed || !point.IsActive)
            {
                continue;
            }

            var local = point.LocalPosition;
            var azX = (X87Single)orientation[2] * (X87Single)local.Z + (X87Single)orientation[1] * (X87Single)local.Y + (X87Single)orientation[0] * (X87Single)local.X;
            var azY = (X87Single)orientation[5] * (X87Single)local.Z + (X87Single)orientation[4] * (X87Single)local.Y + (X87Single)orientation[3] * (X87Single)local.X;
            float azZ = ((X87Single)orientation[8] * (X87Single)local.Z + (X87Single)orientation[7] * (X87Single)local.Y + (X87Single)orientation[6] * (X87Single)local.X).F;
            _groundLines.Starts[queued] = new Vector3d(
                (azX + (X87Single)body.X).Value,
                (azY + (X87Single)body.Y).Value,
                ((X87Single)azZ + (X87Single)body.Z + (X87Single)IntersectionReach).Value);
            _groundDistances[queued] = -IntersectionReach;
            queued++;
        }

        if (queued == 0)
        {
            return false;
        }

        _groundLines.Count = queued;
        _groundLines.Includes = world.Includes;
        world.Query.NextZ(_groundLines, _groundDistances.AsSpan(0, queued), CollisionGroups);
        // queued rounded down to a multiple of four. Lines below it sum the inward dot product in
        // a different order from the rest, which can change the rounded result.
        var linesPerPass = queued / 4 * 4;
        var maximumReach = (X87Single)0.0;
        for (var query = 0; query < queued; query++)
        {
            var hit = _groundLines.Intersections[query];
            if (!hit.IsHit)
            {
                continue;
            }

            // Height of the hit surface above the point itself. Example: a point at Z 100 probes
            // from 2148, and a hit at Z 110 gives 2048 - 2038 = 10.
            var reach = (X87Single)IntersectionReach - ((X87Single)_groundLines.Starts[query].Z - (X87Single)hit.Position.Z);
            // maximumReach starts at zero, so hits below their point never lower the body.
            if (reach.Value > maximumReach.Value)
            {
                maximumReach = reach;
            }

            // Every hit, including ones below the point, removes velocity into its normal here;
            // the normal is used as returned.
            var normal = hit.Normal;
            var current = Body.Velocity;
            var inward = query < linesPerPass
                ? (X87Single)normal.Z * (X87Single)current.Z + (X87Single)normal.Y * (X87Single)current.Y + (X87Single)normal.X * (X87Single)current.X
                : (X87Single)normal.Y * (X87Single)current.Y + (X87Single)normal.Z * (X87Single)current.Z + (X87Single)normal.X * (X87Single)current.X;
            if (inward.Value < 0)
            {
                float correctionX = ((X87Single)normal.X * inward).F;
                float correctionY = ((X87Single)normal.Y * inward).F;
                float correctionZ = ((X87Single)normal.Z * inward).F;
                Body.Velocity = new Vector3f(
                    ((X87Single)current.X - (X87Single)correctionX).F,
                    ((X87Single)current.Y - (X87Single)correctionY).F,
                    ((X87Single)current.Z - (X87Single)correctionZ).F);
            }
        }

        // Only Z changes; the result is true when a lift happened.
        position = new Vector3d(position.X, position.Y, (maximumReach + (X87Single)position.Z).Value);
        return maximumReach.Value > 0.0;
    }

    /// <summary>
    /// Sets the third orientation row back to the saved value and rebuilds the other rows by cross
    /// products: row0 = row1 x o, then row1 = o x row0, keeping the heading of the current second
    /// row. Example: o = (0,0,1) with row1 (0,1,0) gives row0 (1,0,0) and row1 (0,1,0). Rows are
    /// not renormalised.
    /// </summary>
    private void HoldLevel(float ox, float oy, float oz)
    {
        var matrix = Orientation;
        matrix[0] = ((X87Single)oz * (X87Single)matrix[4] - (X87Single)oy * (X87Single)matrix[5]).F;
        matrix[1] = (-((X87Single)oz * (X87Single)matrix[3] - (X87Single)ox * (X87Single)matrix[5])).F;
        matrix[2] = ((X87Single)oy * (X87Single)matrix[3] - (X87Single)ox * (X87Single)matrix[4]).F;
        matrix[3] = ((X87Single)oy * (X87Single)matrix[2] - (X87Single)oz * (X87Single)matrix[1]).F;
        matrix[4] = (-((X87Single)ox * (X87Single)matrix[2] - (X87Single)oz * (X87Single)matrix[0])).F;
        matrix[5] = ((X87Single)ox * (X87Single)matrix[1] - (X87Single)oy * (X87Single)matrix[0]).F;
        matrix[6] = ox;
        matrix[7] = oy;
        matrix[8] = oz;
    }
}
