using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Physics;

/// <summary>
/// A free-moving body whose collision surface is its convex hull, tested against the world's
/// collision triangles, and which tumbles and spins when it hits something.
/// </summary>
/// <remarks>
/// <para><b>Units</b></para>
/// <para>
/// Distances are world units, <c>4096</c> per metre. Masses are kilograms. Time is one tick,
/// <c>1/30</c> second.
/// </para>
/// </remarks>
public sealed class RigidMeshBody
{
    /// <summary>Downward acceleration in world units per tick squared (<c>9.8 m/s^2</c> at 30 Hz).</summary>
    public const double GravityPerTick = 44.60088888888889;

    /// <summary>World units per metre.</summary>
    public const double UnitsPerMetre = 4096.0;

    /// <summary>Physics ticks per second; the engine steps the world at 30 Hz.</summary>
    public const double TicksPerSecond = 30.0;

    /// <summary>
    /// Newton's coefficient of restitution for mesh contacts, in <c>[0, 1]</c>.
    /// </summary>
    public const double Restitution = 0.3;

    /// <summary>Approach speeds below this, in world units per tick, do not bounce.</summary>
    /// <remarks>
    /// About one metre a second, so a body let drop onto the ground settles rather than
    /// chattering; a faster arrival bounces freely.
    /// </remarks>
    public const double RestitutionThreshold = 2.0 * UnitsPerMetre / 60.0;

    /// <summary>
    /// Kinetic friction at a mesh contact, in <c>[0, 1]</c>.
    /// </summary>
    /// <remarks>
    /// This is what makes a struck object <em>tumble</em>: a tangential impulse at an offset
    /// arm puts the body spinning. Rolling resistance then damps the spin so a body laid on
    /// the ground does not rotate for ever.
    /// </remarks>
    public const double Friction = 0.55;

    /// <summary>Fraction of angular momentum removed per second while in contact.</summary>
    public const double RollingResistancePerSecond = 1.2;

    /// <summary>Penetration, in world units, that is left uncorrected to hold a resting pile.</summary>
    public const double PenetrationSlop = 2.0;

    /// <summary>Share of the remaining penetration removed each tick (Baumgarte stabilisation).</summary>
    public const double PositionCorrection = 0.4;

    /// <summary>Linear speed, in world units per tick, below which a touching body may sleep.</summary>
    public const double SleepLinear = 2.7306666666666666;

    /// <summary>Angular speed, in radians per tick, below which a touching body may sleep.</summary>
    public const double SleepAngular = 0.1 / 30.0;

    /// <summary>Ticks a body must stay this quiet, resting on something, before it sleeps.</summary>
    public const int SleepTicks = 8;

    /// <summary>Ticks a body must spend touching nothing before it is deemed lost.</summary>
    public const int LostTicks = 20 * 30;

    /// <summary>
    /// The approach speed, in world units per tick, above which a first contact is reported as an impact.
    /// </summary>
    public const double ImpactSoundSpeed = 95.57333333333332;

    /// <summary>
    /// Gauss-Seidel passes over the contacts per substep; each pass feeds the previous pass's
    /// impulses forward, so fewer passes leave stacked contacts softer.
    /// </summary>
    const int VelocityIterations = 10;
    const int MaximumSubsteps = 24;
    /// <summary>
    /// A substep may move the body at most this far, so a vertex cannot cross a thin triangle
    /// between two contact searches. At 200 units of travel a tick this asks for 5 substeps.
    /// </summary>
    const double MaximumTravelPerSubstep = 40.0;
    const int PositionIterations = 4;
    /// <summary>
    /// Contacts beyond this count are dropped, keeping the deepest. The solver's stackalloc spans
    /// are sized by the count, so the cap also bounds stack use.
    /// </summary>
    const int MaximumContacts = 24;
    const double SpeculativeMarginUnits = 4.0;
    /// <summary>
    /// A vertex or edge probe deeper than this is treated as having passed through the surface, and
    /// is ignored rather than pushed back out.
    /// </summary>
    const double MaximumVertexDepthUnits = 400.0;

    // == The body's shape ===============================================================================

    readonly Vector3d[] _hull;
    /// <summary>
    /// Faces are shifted into the same centroid-relative frame as _hull so that the edge pass can
    /// test points against them in body space.
    /// </summary>
    readonly HullFace[] _faces;
    readonly Vector3d _centreLocal;
    readonly double _inverseMass;
    /// <summary>
    /// Body-frame inverse inertia. It is rotated into the world frame each substep by
    /// InverseInertiaWorld.
    /// </summary>
    readonly Matrix3d _inverseInertiaBody;
    /// <summary>
    /// Farthest hull vertex from the centroid. It bounds how far any point can sweep when the body
    /// spins: omega times radius.
    /// </summary>
    readonly double _radius;

    // == Motion =========================================================================================

    /// <summary>World position of the centre of mass.</summary>
    Vector3d _centre;

    /// <summary>Attitude of the hull.</summary>
    QuaternionD _orientation;

    /// <summary>Linear velocity in world space.</summary>
    Vector3d _velocity;

    /// <summary>Angular momentum about the centre of mass, in the world frame.</summary>
    /// <remarks>
    /// Stored rather than angular <em>velocity</em> because momentum is what an impulse
    /// changes, and angular velocity is recovered through the current inertia tensor.
    /// </remarks>
    Vector3d _angularMomentum;

    /// <summary>
    /// Consecutive quiet ticks spent in contact; reset by any contact-free tick or fast tick.
    /// </summary>
    int _quietTicks;
    /// <summary>
    /// Consecutive ticks with no contact, counted towards LostTicks.
    /// </summary>
    int _ticksWithoutContact;
    /// <summary>
    /// Whether the previous tick touched anything. An impact is only reported on the tick the body
    /// first meets a surface, not while it keeps sliding.
    /// </summary>
    bool _wasTouching;

    /// <summary>The triangles currently captured as candidate contacts, in the world frame.</summary>
    readonly List<CollisionTriangle> _triangles = new();

    /// <summary>Unit normals of <see cref="_triangles"/>, computed once per step.</summary>
    readonly List<Vector3d> _triangleNormals = new();

    /// <summary>Contacts found this step.</summary>
    readonly List<Contact> _contacts = new();

    /// <summary>
    /// Quantised, order-sorted endpoints of triangle edges already tested this substep. An edge
    /// shared by two triangles is therefore handled once.
    /// </summary>
    readonly HashSet<(long, long, long, long, long, long)> _edgeKeys = new();

    /// <summary>
    /// Creates a body from a convex hull, a mass and a starting pose.
    /// </summary>
    /// <param name="hull">
    /// Convex hull of a surface model, in that model's own coordinates.
    /// </param>
    /// <param name="massKilograms">Body mass in kilograms.</param>
    /// <param name="origin">World position the hull's own origin is placed at.</param>
    /// <param name="orientation">Initial attitude.</param>
    /// <param name="velocity">Initial linear velocity, in world units per tick.</param>
    /// <param name="angularVelocity">Initial angular velocity, in world-frame radians per tick.</param>
    public RigidMeshBody(
        ConvexHull hull,
        double massKilograms,
        Vector3d origin,
        Matrix3f orientation,
        Vector3d velocity,
        Vector3d angularVelocity)
    {
        ArgumentNullException.ThrowIfNull(hull);
        // Zero mass would make the inverse mass infinite, and a negative mass would reverse every
        // impulse.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(massKilograms);

        // Work about the hull's centroid rather than the origin of the points: a body whose
        // centre of mass does not sit at its centre of rotation visibly precesses.
        _centreLocal = hull.Centroid;
        _hull = hull.Vertices.Select(vertex => vertex - _centreLocal).ToArray();
        _faces = hull.Faces.Select(face =>
        {
            HullFace shifted = face;
            // A face plane n.x = d moved by -c becomes n.x = d - n.c. Subtracting the dot product
            // keeps each plane fixed to the same hull points.
            shifted.Offset = face.Offset - Vector3d.Dot(face.Normal, _centreLocal);
            return shifted;
        }).ToArray();

        _radius = _hull.Max(vertex => vertex.Length);
        _inverseMass = 1.0 / massKilograms;
        // UnitInertia is taken as the inertia per kilogram, so scaling by mass gives the body
        // tensor. It must be invertible.
        _inverseInertiaBody = (hull.UnitInertia * massKilograms).Inverted();

        Matrix3d rotation = Matrix3d.From(orientation);
        // The quaternion is built from the double matrix. Reading it back with ToMatrix below
        // makes the centre placement use the same rotation that later steps use.
        _orientation = QuaternionD.FromMatrix(rotation);

        // The hull origin being supplied is where it should sit; recover the centre of mass.
        rotation = _orientation.ToMatrix();
        _centre = origin + rotation.Transform(_centreLocal);
        _velocity = velocity;

        Matrix3d worldInertia = rotation * (hull.UnitInertia * massKilograms) * rotation.Transposed();
        // Angular velocity is stored as L = I_world * omega, to match _angularMomentum.
        _angularMomentum = worldInertia.Transform(angularVelocity);
    }

    /// <summary>World position of the hull origin.</summary>
    public Vector3d Position => _centre - _orientation.ToMatrix().Transform(_centreLocal);

    /// <summary>Attitude of the hull as a 3x3 orientation block.</summary>
    public Matrix3f Orientation => _orientation.ToMatrix().ToMatrix3f();

    /// <summary>World position of the centre of mass.</summary>
    public Vector3d CentreOfMass => _centre;

    /// <summary>Linear velocity in world units per tick.</summary>
    public Vector3d Velocity => _velocity;

    /// <summary>Angular velocity in world-frame radians per tick.</summary>
    public Vector3d AngularVelocity => InverseInertiaWorld(_orientation.ToMatrix()).Transform(_angularMomentum);

    /// <summary>Whether the body has settled as much as this simulation will let it.</summary>
    public bool IsAtRest { get; private set; }

    /// <summary>Approach speed of the impact reported this tick, or zero when there was none.</summary>
    public double LastImpactSpeed { get; private set; }

    /// <summary>World point of the last reported impact.</summary>
    public Vector3d LastImpactPosition { get; private set; }

    /// <summary>Total kinetic energy, in kilogram square world units per tick squared.</summary>
    public double KineticEnergy
    {
        get
        {
            Vector3d omega = AngularVelocity;
            // Linear term is m*v^2/2, written as 1/(2*invMass). Rotational term is omega.L/2.
            return 0.5 * _velocity.LengthSquared / _inverseMass
                 + 0.5 * Vector3d.Dot(omega, _angularMomentum);
        }
    }

    /// <summary>Steps the body over one tick, detecting and resolving mesh contacts.</summary>
    /// <param name="gather">
    /// Adds every collision triangle whose box overlaps the query box to the list given.
    /// </param>
    /// <param name="substeps">Least number of contact refreshes per tick.</param>
    public void Step(CollisionTriangleGather gather, int substeps = 4)
    {
        // Cleared every tick, so the caller sees only an impact from this tick.
        LastImpactSpeed = 0.0;
        // A sleeping body stays frozen until something else changes IsAtRest. It is never set back
        // to false here.
        if (IsAtRest)
        {
            return;
        }

        double travel = _velocity.Length + GravityPerTick;
        travel += AngularVelocity.Length * _radius;
        // The number of substeps grows with this tick's worst-case travel, and the caller's figure
        // is a minimum. For example, 300 units of travel gives ceil(300/40) = 8 substeps. The
        // clamp caps it at 24, so very fast bodies may still move more than 40 units a substep.
        substeps = Math.Clamp(Math.Max(substeps, (int)Math.Ceiling(travel / MaximumTravelPerSubstep)), 1, MaximumSubsteps);

        double dt = 1.0 / substeps;

        _triangles.Clear();
        if (gather is not null)
        {
            // Reach = how far the body can travel this tick (gravity + motion) plus its own
            // radius, the distance its rotation can sweep, and a margin.
            double stepTravel = _velocity.Length + GravityPerTick;
            double radiusPlusTravel = _radius + stepTravel;
            double maximumAngularRadius = AngularVelocity.Length * _radius;
            double reach = radiusPlusTravel + maximumAngularRadius + 16.0;
            // The query box spans both the start and the ballistic end of the tick, widened on
            // every side by the reach.
            Vector3d end = _centre + _velocity;
            var low = new Vector3d(
                Math.Min(_centre.X, end.X) - reach,
                Math.Min(_centre.Y, end.Y) - reach,
                Math.Min(_centre.Z, end.Z) - reach);
            var high = new Vector3d(
                Math.Max(_centre.X, end.X) + reach,
                Math.Max(_centre.Y, end.Y) + reach,
                Math.Max(_centre.Z, end.Z) + reach);
            // Triangles are gathered once per tick. The substeps below reuse this list, so the
            // reach must cover the whole tick's motion.
            gather(low, high, _triangles);
        }

        _triangleNormals.Clear();
        foreach (CollisionTriangle triangle in _triangles)
        {
            Vector3d cross = Vector3d.Cross(triangle.B - triangle.A, triangle.C - triangle.A);
            double length = cross.Length;
            // A degenerate triangle gets a zero normal, which FindContacts uses to skip it.
            _triangleNormals.Add(length > 1e-9 ? cross / length : default);
        }

        bool touched = false;
        double impact = 0.0;
        Vector3d impactAt = default;

        for (int step = 0; step < substeps; step++)
        {
            // Semi-implicit: gravity is applied before the contacts are solved.
            _velocity += new Vector3d(0, 0, -GravityPerTick * dt);

            Matrix3d rotation = _orientation.ToMatrix();
            Matrix3d inverseInertia = InverseInertiaWorld(rotation);
            Vector3d omega = inverseInertia.Transform(_angularMomentum);

            _contacts.Clear();
            FindContacts(rotation, omega, dt);

            Vector3d pseudoVelocity = default;
            Vector3d pseudoOmega = default;

            if (_contacts.Count > 0)
            {
                touched = true;

                // Impact speed is measured here, before the solve, because this is the only point
                // where the approach velocity has not yet been cancelled.
                Prepare(inverseInertia, omega, dt, ref impact, ref impactAt);
                SolveVelocities(inverseInertia);
                // The position solve runs after the velocity solve and only adds pseudo
                // velocities. These move the body this substep and are then discarded.
                SolvePositions(inverseInertia, dt, out pseudoVelocity, out pseudoOmega);

                // Rolling resistance is what stops a struck body from spinning forever.
                _angularMomentum *= Math.Max(0.0, 1.0 - RollingResistancePerSecond * dt / TicksPerSecond);
            }

            // The real angular velocity, to spin the surface, and the pseudo one, to move the
            // body. Position correction must not become angular momentum - that is how a body
            // that is merely settling ends up spinning by itself.
            Vector3d realOmega = inverseInertia.Transform(_angularMomentum);
            _centre += (_velocity + pseudoVelocity) * dt;
            _orientation = _orientation.Integrate(realOmega + pseudoOmega, dt);
        }

        // An impact counts only when it is hard enough and is the first contact after an airborne
        // tick, so resting jitter makes no sound.
        if (impact > ImpactSoundSpeed && !_wasTouching)
        {
            LastImpactSpeed = impact;
            LastImpactPosition = impactAt;
        }

        _wasTouching = touched;
        UpdateSleep(touched);
    }

    /// <summary>
    /// Decides, and keeps, whether a touching body has settled - and whether an airborne one
    /// has been lost, so its tick can stop.
    /// </summary>
    void UpdateSleep(bool touched)
    {
        if (!touched)
        {
            // Airborne: never put to sleep for being momentarily quiet - that is a body
            // still on its way up.
            _quietTicks = 0;
            // For example, 600 ticks, or 20 s, at 30 Hz without touching anything and the body is
            // frozen where it is.
            if (++_ticksWithoutContact >= LostTicks)
            {
                GoToSleep();
            }
            return;
        }

        _ticksWithoutContact = 0;

        // Both the linear and the angular speed must be under their limits on the same tick for it
        // to count as quiet.
        if (_velocity.Length >= SleepLinear ||
            AngularVelocity.Length >= SleepAngular)
        {
            _quietTicks = 0;
            return;
        }

        if (++_quietTicks >= SleepTicks)
        {
            GoToSleep();
        }
    }

    void GoToSleep()
    {
        // Motion is zeroed as well as flagged, so that KineticEnergy and Velocity read zero for a
        // sleeping body.
        _velocity = default;
        _angularMomentum = default;
        IsAtRest = true;
    }

    // == Collision ======================================================================================

    /// <summary>Inverse inertia expressed in the world frame.</summary>
    Matrix3d InverseInertiaWorld(Matrix3d rotation) => rotation * _inverseInertiaBody * rotation.Transposed();

    /// <summary>Fills <see cref="_contacts"/> from the captured triangles.</summary>
    void FindContacts(Matrix3d rotation, Vector3d omega, double dt)
    {
        if (_triangles.Count < 1)
        {
            return;
        }

        // World-space vertices are needed for every triangle and for the edge pass, so they
        // are transformed once rather than per polygon. The stack avoids per-tick allocation
        // for hulls of up to 128 vertices.
        Span<Vector3d> world = _hull.Length <= 128 ? stackalloc Vector3d[_hull.Length] : new Vector3d[_hull.Length];
        // The hull's world bounding box, seeded with extreme values so that the first vertex sets
        // it.
        Vector3d pointLow = new(double.MaxValue);
        Vector3d pointHigh = new(double.MinValue);
        for (int index = 0; index < _hull.Length; index++)
        {
            Vector3d point = _centre + rotation.Transform(_hull[index]);
            world[index] = point;
            pointLow = new Vector3d(Math.Min(pointLow.X, point.X), Math.Min(pointLow.Y, point.Y), Math.Min(pointLow.Z, point.Z));
            pointHigh = new Vector3d(Math.Max(pointHigh.X, point.X), Math.Max(pointHigh.Y, point.Y), Math.Max(pointHigh.Z, point.Z));
        }

        double speed = _velocity.Length + omega.Length * _radius;
        // The box is widened by this substep's worst-case point travel plus the margin, so
        // speculative contacts ahead of the motion are still found.
        double reach = speed * dt + SpeculativeMarginUnits;
        var low = new Vector3d(pointLow.X - reach, pointLow.Y - reach, pointLow.Z - reach);
        var high = new Vector3d(pointHigh.X + reach, pointHigh.Y + reach, pointHigh.Z + reach);

        for (int i = 0; i < _triangles.Count; i++)
        {
            CollisionTriangle triangle = _triangles[i];
            Vector3d normal = _triangleNormals[i];
            if (normal.LengthSquared == 0 || !triangle.Overlaps(low, high))
            {
                continue;
            }

            // Turn the face normal towards the body's centre.
            if (Vector3d.Dot(_centre - triangle.A, normal) < 0)
            {
                normal = -normal;
            }

            VertexContacts(triangle, normal, world, omega, dt);
        }

        // Edge contacts use the unwidened hull box, since an edge has to actually pass through the
        // hull to count.
        EdgeContacts(rotation, pointLow, pointHigh);

        if (_contacts.Count > MaximumContacts)
        {
            // Keep the deepest, which are the contacts that matter for resolution.
            _contacts.Sort((a, b) => a.Separation.CompareTo(b.Separation));
            _contacts.RemoveRange(MaximumContacts, _contacts.Count - MaximumContacts);
        }
    }

    /// <summary>Hull vertices pressed into the plane of a triangle.</summary>
    void VertexContacts(CollisionTriangle triangle, Vector3d normal, Span<Vector3d> world, Vector3d omega, double dt)
    {
        for (int index = 0; index < world.Length; index++)
        {
            Vector3d point = world[index];
            double depth = Vector3d.Dot(point - triangle.A, normal);

            // A vertex far below the plane is through the surface rather than touching it.
            if (depth < -MaximumVertexDepthUnits)
            {
                continue;
            }

            Vector3d arm = point - _centre;
            Vector3d approach = _velocity + Vector3d.Cross(omega, arm);

            // Speculative contact: within this tick's travel of the plane still counts.
            double recede = Math.Max(0.0, -Vector3d.Dot(approach, normal)) * dt;
            if (depth > recede + SpeculativeMarginUnits)
            {
                continue;
            }

            Vector3d projected = point - normal * depth;
            // Vertices whose foot falls outside the triangle are left to the neighbouring
            // triangles or to the edge pass.
            if (!InsideTriangle(projected, triangle, normal))
            {
                continue;
            }

            // For a vertex contact the point is its foot on the plane, and separation is the
            // signed height above it.
            AddContact(new Contact(projected, normal, depth, index));
        }
    }

    /// <summary>
    /// Triangle edges that pass through the hull - a long thin triangle edge-on through the
    /// body, which no vertex pass sees at all.
    /// </summary>
    void EdgeContacts(Matrix3d rotation, Vector3d low, Vector3d high)
    {
        // Each edge is tested once, even where neighbouring triangles share it. The key is
        // quantised to 1/4 unit, so it welds floating-point noise between neighbours' shared
        // edges.
        _edgeKeys.Clear();

        foreach (CollisionTriangle triangle in _triangles)
        {
            EdgeContact(triangle.A, triangle.B, rotation, low, high);
            EdgeContact(triangle.B, triangle.C, rotation, low, high);
            EdgeContact(triangle.C, triangle.A, rotation, low, high);
        }
    }

    void EdgeContact(Vector3d a, Vector3d b, Matrix3d rotation, Vector3d low, Vector3d high)
    {
        // An edge whose box misses the hull's box cannot touch it.
        if (Math.Max(a.X, b.X) < low.X || Math.Min(a.X, b.X) > high.X ||
            Math.Max(a.Y, b.Y) < low.Y || Math.Min(a.Y, b.Y) > high.Y ||
            Math.Max(a.Z, b.Z) < low.Z || Math.Min(a.Z, b.Z) > high.Z)
        {
            return;
        }

        (long X, long Y, long Z) rounded = Quantise(a);
        (long X, long Y, long Z) farRounded = Quantise(b);

        // Canonical, sorted order: EDGE(a, b) must hash equal to EDGE(b, a) because the
        // two triangles that share it walk it in opposite directions.
        (long, long, long, long, long, long) key = rounded.CompareTo(farRounded) <= 0
            ? (rounded.X, rounded.Y, rounded.Z, farRounded.X, farRounded.Y, farRounded.Z)
            : (farRounded.X, farRounded.Y, farRounded.Z, rounded.X, rounded.Y, rounded.Z);

        if (!_edgeKeys.Add(key))
        {
            return;
        }

        // Edge endpoints are brought into the body frame with the transpose, which is the inverse
        // of a rotation matrix.
        Vector3d aLocal = rotation.TransformTransposed(a - _centre);
        Vector3d bLocal = rotation.TransformTransposed(b - _centre);

        double enterT = 0.0;
        double exitT = 1.0;

        foreach (HullFace face in _faces)
        {
            double dA = Vector3d.Dot(face.Normal, aLocal) - face.Offset;
            double dB = Vector3d.Dot(face.Normal, bLocal) - face.Offset;

            // Both endpoints lie outside one face plane, so the segment misses the convex hull.
            if (dA > 0.0 && dB > 0.0)
            {
                return;
            }

            if (dA > 0.0)
            {
                // Clipping the segment: t where dA + t(dB - dA) = 0. For example, dA = 3 and dB =
                // -1 gives t = 0.75.
                enterT = Math.Max(enterT, dA / (dA - dB));
            }
            else if (dB > 0.0)
            {
                exitT = Math.Min(exitT, dA / (dA - dB));
            }

            // The entry and exit ranges no longer overlap, so the segment misses the hull.
            if (enterT > exitT)
            {
                return;
            }
        }

        // Take the midpoint of the overlap as a single probe point and measure the face it is
        // nearest.
        Vector3d mid = aLocal + (bLocal - aLocal) * ((enterT + exitT) * 0.5);
        double depth = double.MaxValue;
        Vector3d pushOut = default;
        foreach (HullFace face in _faces)
        {
            // Overlap is the distance inside each face plane. The smallest one gives the
            // shallowest way out and the face to push along.
            double overlap = face.Offset - Vector3d.Dot(face.Normal, mid);
            if (overlap < depth)
            {
                depth = overlap;
                pushOut = face.Normal;
            }
        }

        if (depth <= 0.0 || depth > MaximumVertexDepthUnits)
        {
            return;
        }

        // The face normal points out of the hull. The contact normal is its reverse, pointing from
        // the edge into the body, in world space.
        Vector3d normal = -rotation.Transform(pushOut);
        // A vertex index of -1 marks an edge contact, which AddContact never merges. Separation is
        // negative, meaning the body is penetrated.
        AddContact(new Contact(_centre + rotation.Transform(mid), normal, -depth, -1));
    }

    void AddContact(Contact contact)
    {
        // The same hull vertex under near-parallel normals, with cosine above 0.95, counts as one
        // contact. Adjacent coplanar triangles therefore do not double its impulse; the deeper one
        // is kept.
        if (contact.Vertex >= 0)
        {
            for (int index = 0; index < _contacts.Count; index++)
            {
                Contact existing = _contacts[index];
                if (existing.Vertex == contact.Vertex && Vector3d.Dot(existing.Normal, contact.Normal) > 0.95)
                {
                    if (contact.Separation < existing.Separation)
                    {
                        _contacts[index] = contact;
                    }
                    return;
                }
            }
        }

        _contacts.Add(contact);
    }

    // == Solver =========================================================================================

    void Prepare(Matrix3d inverseInertia, Vector3d omega, double dt, ref double hardest, ref Vector3d hardestAt)
    {
        for (int index = 0; index < _contacts.Count; index++)
        {
            Contact contact = _contacts[index];
            Vector3d arm = contact.Point - _centre;
            Tangents(contact.Normal, out Vector3d tangent1, out Vector3d tangent2);

            double approach = Vector3d.Dot(_velocity + Vector3d.Cross(omega, arm), contact.Normal);

            // Only a contact within the speculative margin of the surface counts as an impact.
            if (-approach > hardest && contact.Separation <= SpeculativeMarginUnits)
            {
                hardest = -approach;
                hardestAt = contact.Point;
            }

            // A contact still apart asks only to close the gap this substep, so it lands without
            // an impulse. A penetrating one asks for zero: penetration is left to the position
            // solve.
            double bias = contact.Separation > 0 ? -contact.Separation / dt : 0.0;
            // Bounce only when the approach exceeds the threshold and would close the gap within
            // this substep. The target is then e times the approach speed, at least the closing
            // speed.
            if (approach < -RestitutionThreshold && -approach * dt >= contact.Separation)
            {
                bias = Math.Max(bias, -Restitution * approach);
            }

            _contacts[index] = contact with
            {
                Arm = arm,
                Tangent1 = tangent1,
                Tangent2 = tangent2,
                NormalMass = EffectiveMass(inverseInertia, arm, contact.Normal),
                Tangent1Mass = EffectiveMass(inverseInertia, arm, tangent1),
                Tangent2Mass = EffectiveMass(inverseInertia, arm, tangent2),
                TargetSpeed = bias,
            };
        }
    }

    void SolveVelocities(Matrix3d inverseInertia)
    {
        // Accumulated impulses start at zero each substep, so nothing carries warm-start data
        // between substeps or ticks.
        Span<double> normalImpulses = stackalloc double[_contacts.Count];
        Span<double> tangent1Impulses = stackalloc double[_contacts.Count];
        Span<double> tangent2Impulses = stackalloc double[_contacts.Count];

        for (int iteration = 0; iteration < VelocityIterations; iteration++)
        {
            for (int index = 0; index < _contacts.Count; index++)
            {
                Contact contact = _contacts[index];
                Vector3d omega = inverseInertia.Transform(_angularMomentum);
                Vector3d approach = _velocity + Vector3d.Cross(omega, contact.Arm);

                // The normal term never pulls: the contact is a surface, not a string.
                double normalChange = contact.NormalMass * (contact.TargetSpeed - Vector3d.Dot(approach, contact.Normal));
                double previous = normalImpulses[index];
                // The clamp acts on the accumulated total rather than on each increment. A later
                // pass can then take back an overshoot without ever pulling.
                double total = Math.Max(previous + normalChange, 0.0);
                normalChange = total - previous;
                normalImpulses[index] = total;
                ApplyImpulse(contact.Arm, contact.Normal * normalChange);

                // Tangential, clamped to the Coulomb cone against the accumulated normal.
                omega = inverseInertia.Transform(_angularMomentum);
                approach = _velocity + Vector3d.Cross(omega, contact.Arm);

                double tangent1Impulse = tangent1Impulses[index] - contact.Tangent1Mass * Vector3d.Dot(approach, contact.Tangent1);
                double tangent2Impulse = tangent2Impulses[index] - contact.Tangent2Mass * Vector3d.Dot(approach, contact.Tangent2);

                // The limit is set from the normal impulse accumulated so far, so friction firms
                // up as the normal pass converges.
                double limit = Friction * normalImpulses[index];
                double magnitude = Math.Sqrt(tangent1Impulse * tangent1Impulse + tangent2Impulse * tangent2Impulse);
                if (magnitude > limit && magnitude > 0)
                {
                    tangent1Impulse *= limit / magnitude;
                    tangent2Impulse *= limit / magnitude;
                }

                ApplyImpulse(
                    contact.Arm,
                    contact.Tangent1 * (tangent1Impulse - tangent1Impulses[index]) +
                    contact.Tangent2 * (tangent2Impulse - tangent2Impulses[index]));

                tangent1Impulses[index] = tangent1Impulse;
                tangent2Impulses[index] = tangent2Impulse;
            }
        }
    }

    /// <summary>
    /// Pseudo-velocity solve that separates the body from what it overlaps without adding real motion.
    /// </summary>
    void SolvePositions(Matrix3d inverseInertia, double dt, out Vector3d velocity, out Vector3d omega)
    {
        velocity = default;
        Vector3d pseudoAngularMomentum = default;
        // Pseudo impulses live only in the local velocity and momentum, never in _velocity or
        // _angularMomentum.
        Span<double> impulses = stackalloc double[_contacts.Count];

        for (int iteration = 0; iteration < PositionIterations; iteration++)
        {
            for (int index = 0; index < _contacts.Count; index++)
            {
                Contact contact = _contacts[index];
                // Only penetration deeper than the slop is corrected. For example, at a separation
                // of -10 with slop 2, 8 units remain to push out.
                double separation = -contact.Separation - PenetrationSlop;
                if (separation <= 0.0)
                {
                    continue;
                }

                // For example, 40% of 8 units over dt = 0.25 gives a pseudo speed of 12.8 units a
                // tick.
                double bias = PositionCorrection * separation / dt;
                Vector3d pseudoOmega = inverseInertia.Transform(pseudoAngularMomentum);
                double approach = Vector3d.Dot(velocity + Vector3d.Cross(pseudoOmega, contact.Arm), contact.Normal);

                double change = contact.NormalMass * (bias - approach);
                double previous = impulses[index];
                double total = Math.Max(previous + change, 0.0);
                change = total - previous;
                impulses[index] = total;

                Vector3d impulse = contact.Normal * change;
                velocity += impulse * _inverseMass;
                pseudoAngularMomentum += Vector3d.Cross(contact.Arm, impulse);
            }
        }

        omega = inverseInertia.Transform(pseudoAngularMomentum);
    }

    void ApplyImpulse(Vector3d arm, Vector3d impulse)
    {
        _velocity += impulse * _inverseMass;
        _angularMomentum += Vector3d.Cross(arm, impulse);
    }

    double EffectiveMass(Matrix3d inverseInertia, Vector3d arm, Vector3d direction)
    {
        // This is the inverse effective mass along the direction: invMass + d.((I^-1 (r x d)) x
        // r).
        Vector3d through = inverseInertia.Transform(Vector3d.Cross(arm, direction));
        Vector3d lever = Vector3d.Cross(through, arm);

        // Translational inverse mass plus the rotational term.
        double effective = _inverseMass + Vector3d.Dot(direction, lever);
        // A zero or negative value would mean no resistance along the direction, so the contact is
        // given zero mass and then applies no impulse.
        return effective > 0.0 ? 1.0 / effective : 0.0;
    }

    static void Tangents(Vector3d normal, out Vector3d t1, out Vector3d t2)
    {
        // The seed axis must not be near-parallel to the normal, or the cross product collapses. Z
        // is used unless the normal is within about 25 degrees of it.
        Vector3d seed = Math.Abs(normal.Z) < 0.9 ? Vector3d.UnitZ : Vector3d.UnitX;
        t1 = Vector3d.Cross(seed, normal).Normalized();
        t2 = Vector3d.Cross(normal, t1);
    }

    static bool InsideTriangle(Vector3d p, CollisionTriangle t, Vector3d normal)
    {
        Vector3d c1 = Vector3d.Cross(t.B - t.A, p - t.A);
        Vector3d c2 = Vector3d.Cross(t.C - t.B, p - t.B);
        Vector3d c3 = Vector3d.Cross(t.A - t.C, p - t.C);
        double d1 = Vector3d.Dot(c1, normal);
        double d2 = Vector3d.Dot(c2, normal);
        double d3 = Vector3d.Dot(c3, normal);

        // Boundary tolerance scales with the size of the triangle.
        double scale = Vector3d.Cross(t.B - t.A, t.C - t.A).Length * 1e-9;
        // The point is accepted with either winding. All three edge tests agreeing in sign means
        // it lies inside, whichever side the normal faces.
        return (d1 >= -1e-6 - scale && d2 >= -1e-6 - scale && d3 >= -1e-6 - scale) ||
               (d1 <= scale && d2 <= scale && d3 <= scale);
    }

    /// <summary>
    /// 0.25-unit grid. For example, 10.1 becomes 40 and 10.12 becomes 40, so nearly coincident
    /// endpoints share a key.
    /// </summary>
    static (long X, long Y, long Z) Quantise(Vector3d v) =>
        ((long)Math.Round(v.X * 4), (long)Math.Round(v.Y * 4), (long)Math.Round(v.Z * 4));

    readonly record struct Contact(Vector3d Point, Vector3d Normal, double Separation, int Vertex)
    {
        public Vector3d Point { get; init; } = Point;
        public Vector3d Normal { get; init; } = Normal;

        /// <summary>Negative below the plane.</summary>
        public double Separation { get; init; } = Separation;

        public int Vertex { get; init; } = Vertex;

        // Filled in by Prepare before each use.
        public Vector3d Arm { get; init; }
        public Vector3d Tangent1 { get; init; }
        public Vector3d Tangent2 { get; init; }
        public double NormalMass { get; init; }
        public double Tangent1Mass { get; init; }
        public double Tangent2Mass { get; init; }
        public double TargetSpeed { get; init; }
    }
}
