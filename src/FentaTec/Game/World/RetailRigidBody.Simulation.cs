/*
 * Advances a rigid body one tick and resolves its contacts against a world that answers ray casts
 * and upward probes. Step pushes a weight force and lets Integrate fold every pending force into
 * velocity and body-frame angular momentum and rotate the orientation quaternion. It then damps,
 * and may run Collide, which sweeps each active collision point along its velocity, answers the
 * first approaching hit with Impulse and ContactFriction, and returns. Step then moves the
 * position, commits it and asks Clear to probe the new pose, rolling back to the previous pose
 * when a probe hits a surface. The Previous pose fields must hold the tick's start when Step runs,
 * and Step leaves them that way for the next tick.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Rigid body with collision points, wing surfaces and contact impulses.</summary>
/// <remarks>
/// Mass, moments, the sleep thresholds and the wing surfaces belong to the concrete body type.
/// </remarks>
public abstract class RetailRigidBody
{
    /// <summary>Number of collision points.</summary>
    public const int PointCount = 22;
    public const float Gravity = 44.600887f;

    /// <summary>Mass of the body's type, pulled down by gravity.</summary>
    protected abstract float TypeMass { get; }

    /// <summary>Sleep velocity for <c>MayRest</c>.</summary>
    protected abstract float SleepSpeed { get; }

    /// <summary>Sleep spin for <c>MayRest</c>.</summary>
    protected abstract float SleepSpin { get; }

    /// <summary>Wing surfaces fed to <c>ApplyAero</c>; empty for a non-flying body.</summary>
    protected abstract Wing[] AeroSurfaces { get; }

    /// <summary>
    /// Scratch buffers shared by Collide and Clear, filled densely: slot p holds the p-th tested
    /// point, and _indices[p] maps it back to Points. Clear overwrites what Collide left, so it
    /// must run only after Collide has finished with them.
    /// </summary>
    private protected readonly Vector3d[] _starts = new Vector3d[PointCount];
    private protected readonly Vector3d[] _ends = new Vector3d[PointCount];
    private protected readonly RetailRayResult[] _results = new RetailRayResult[PointCount];
    private protected readonly int[] _indices = new int[PointCount];
    // Rotated point offsets from the body position, three floats per tested point.
    private protected readonly float[] _offsets = new float[PointCount * 3];
    /// <summary>
    /// Per tested point, the world-frame velocity found by PointVelocity at its offset, read back
    /// in Collide's reach test.
    /// </summary>
    private protected readonly float[] _pointVelocities = new float[PointCount * 3];

    /// <summary>
    /// Field initializers have already created the arrays, so this only fills every point slot with
    /// a fresh RetailCarPoint; Collide and Clear read Points[i] without null checks.
    /// </summary>
    protected RetailRigidBody()
    {
        for (int i = 0; i < PointCount; i++) Points[i] = new RetailCarPoint();
    }

    public object? Owner { get; set; }
    public RetailRayModel? RayModel { get; set; }
    /// <summary>
    /// Set through Commit: Step passes BroadPhaseRadius, while RestoreMotion passes the current
    /// value back.
    /// </summary>
    public float Radius { get; set; }
    /// <summary>
    /// Reset to zero whenever Integrate rebuilds M from a quaternion or RestoreMotion replaces it.
    /// </summary>
    public int MatrixCounter { get; set; }
    /// <summary>
    /// World position in doubles; Step adds Velocity to it at most once per tick.
    /// </summary>
    public double[] Position { get; } = new double[3];
    /// <summary>
    /// Row-major 3×3 orientation: a body-local point p sits at world offset M·p, so the third row
    /// (M[6], M[7], M[8]) is the world vertical seen in the body frame.
    /// </summary>
    public float[] M { get; } = new float[9];
    /// <summary>Model extents used for the broad-phase radius.</summary>
    public float[] Dimensions { get; } = new float[3];
    /// <summary>
    /// Scale on the largest extent in BroadPhaseRadius.
    /// </summary>
    public float ModelRadius { get; set; } = 1f;
    public float Mass { get; set; }
    public float InverseMass { get; set; }
    public float[] InverseInertia { get; } = new float[3];
    /// <summary>
    /// World-frame linear velocity, also the per-tick displacement when Step moves the body.
    /// </summary>
    public float[] Velocity { get; } = new float[3];
    /// <summary>
    /// Approximate length of Velocity from ApproxLength, kept in step with Direction by
    /// UpdateSpeed.
    /// </summary>
    public float Speed { get; set; }
    public float[] Direction { get; } = new float[3];
    /// <summary>
    /// Angular momentum in the body frame: Impulse turns world torques into it with the transpose
    /// of M, and Integrate scales it by InverseInertia before rotating the result into
    /// AngularVelocity.
    /// </summary>
    public float[] Momentum { get; } = new float[3];
    public float[] LastForce { get; } = new float[3];
    /// <summary>
    /// World-frame spin; Integrate leaves it unchanged when Momentum is exactly zero.
    /// </summary>
    public float[] AngularVelocity { get; } = new float[3];
    /// <summary>
    /// Forces waiting for the next Integrate, which empties the list; PushedForces gets the same
    /// entries but is cleared here only by RestoreMotion.
    /// </summary>
    public List<PointForce> Forces { get; } = [];
    public List<PointForce> PushedForces { get; } = [];
    /// <summary>
    /// Number of forces the last Integrate consumed, zero when none were pending.
    /// </summary>
    public int IntegratedForceCount { get; set; }
    public RetailCarPoint[] Points { get; } = new RetailCarPoint[PointCount];
    /// <summary>
    /// Collide resets this to zero once it has points to test; Collide and Clear each add one per
    /// contact they mark.
    /// </summary>
    public int ContactCount { get; set; }
    /// <summary>
    /// Zero turns Collide into a no-op; Clear does not check it.
    /// </summary>
    public int CollideEnabled { get; set; }
    /// <summary>
    /// One-shot flag: IsAsleep reads and clears it, and RestoreMotion sets it.
    /// </summary>
    public bool Wake { get; set; }
    /// <summary>
    /// Pose at the start of the tick; Step rolls back to it on rejection and overwrites it with the
    /// committed pose at the end.
    /// </summary>
    public float[] PreviousM { get; } = new float[9];
    public double[] PreviousPosition { get; } = new double[3];
    public int PreviousMatrixCounter { get; set; }
    public float[] DeltaM { get; } = new float[9];
    public double[] Displacement { get; } = new double[3];
    public int DeltaMatrixCounter { get; set; }
    /// <summary>Whether <see cref="Step"/> runs <see cref="Collide"/>.</summary>
    public bool RunCollide { get; set; }
    /// <summary>Keeps the vertical velocity at zero and the body's up axis fixed.</summary>
    public bool Planar { get; set; }

    /// <summary>Velocity of the point at offset (rx, ry, rz) into its out parameters.</summary>
    protected void PointVelocity(float rx, float ry, float rz, out float x, out float y, out float z)
    {
        // The kernel gets this body's current Velocity and AngularVelocity; Collide and
        // ApproachTest pass offsets already rotated into the world frame by M.
        Vector3f v = RigidBodyKernels.PointVelocity<X87>(Vector(Velocity), Vector(AngularVelocity), new Vector3f(rx, ry, rz));
        x = v.X; y = v.Y; z = v.Z;
    }

    /// <summary>Clears <see cref="Wake"/>; resting requires none of contacts, demand and speed.</summary>
    protected bool IsAsleep()
    {
        // Wake is read before it is cleared, so a wake request affects only this one call.
        bool wake = Wake;
        Wake = false;
        return RigidBodyKernels.MayRest<X87>(
            ContactCount, wake, Forces.Count, Speed, SleepSpeed,
            Vector(AngularVelocity), SleepSpin);
    }

    /// <summary>
    /// <c>ApplyAero(float x, float y, float z)</c> — a force per wing from the velocity resolved into the body frame.
    /// </summary>
    protected void ApplyAero(float wx, float wy, float wz)
    {
        float[] m = M;
        // Multiplies by the transpose of M, turning the world-frame vector (wx, wy, wz) into body
        // coordinates, where the wing normals are given.
        float vxr = ((X87)m[6] * (X87)wz + (X87)m[3] * (X87)wy + (X87)m[0] * (X87)wx).F;
        float vyr = ((X87)m[7] * (X87)wz + (X87)m[1] * (X87)wx + (X87)m[4] * (X87)wy).F;
        float vzr = ((X87)m[8] * (X87)wz + (X87)m[2] * (X87)wx + (X87)m[5] * (X87)wy).F;
        X87 length = ApproxLength(vxr, vyr, vzr);
        // vsq is the squared approximate length scaled by 0.000327; for (100, 0, 0) with M the
        // identity, ApproxLength gives 100 and vsq is 3.27.
        float vsq = (length * length * (X87)0.000327f).F;
        // Zero input has zero length and nothing to normalise, so no force is pushed.
        if (vsq <= 0)
            return;
        float[] nv = [vxr, vyr, vzr];
        Normalise(nv);
        float external = vsq;
        foreach (Wing w in AeroSurfaces)
        {
            // Wings with zero or negative area are skipped.
            if (w.Area <= 0)
                continue;
            Vector3f n = w.Normal;
            // Force size is the cosine between direction and wing normal times area times vsq,
            // always along the normal; in the example a wing of area 2 with normal (1, 0, 0) gets
            // (6.54, 0, 0) at its position, and a wing facing away is pushed the other way.
            X87 dot = ((X87)nv[1] * (X87)n.Y + (X87)nv[2] * (X87)n.Z + (X87)nv[0] * (X87)n.X) * (X87)w.Area * (X87)external;
            Push(new PointForce(new Vector3f(((X87)n.X * dot).F, ((X87)n.Y * dot).F, ((X87)n.Z * dot).F), w.Position));
        }
    }

    /// <summary>
    /// Gravity, integration and damping, optional <see cref="Collide"/>, then commits the new pose unless
    /// <see cref="Clear"/> rejects it, and records the displacement and the relative rotation.
    /// </summary>
    protected void Step(IRetailCarWorld world, float g, float kv, float kL)
    {
        float[] m = M;
        // Captures the third row of M before integration; the planar branch puts it back so the
        // body's up axis cannot tilt.
        float mo0 = m[6], mo1 = m[7], mo2 = m[8];
        // Start position; it stays as is unless the speed test moves it.
        double cx = Position[0], cy = Position[1], cz = Position[2];

        GravityIntegrateDamp(g, kv, kL);
        if (RunCollide)
            Collide(world, g, kL);
        if (Planar)
        {
            // Planar bodies lose their vertical velocity after any collision response too, and
            // Speed is recomputed to match.
            Velocity[2] = 0f;
            UpdateSpeed();
        }

        // The position advances by one Velocity only above a speed of 40.96; at a speed of 30 the
        // body keeps its start position this tick.
        if (Speed > 40.96f)
        {
            cx = ((X87)Velocity[0] + (X87)cx).Value;
            cy = ((X87)Velocity[1] + (X87)cy).Value;
            cz = ((X87)Velocity[2] + (X87)cz).Value;
        }
        if (Planar)
        {
            // Rebuilds the first row as row1 × mo and then the second row as mo × new row0, so
            // both are perpendicular to the restored third row.
            m[0] = ((X87)mo2 * (X87)m[4] - (X87)mo1 * (X87)m[5]).F;
            m[1] = (-((X87)mo2 * (X87)m[3] - (X87)mo0 * (X87)m[5])).F;
            m[2] = ((X87)mo1 * (X87)m[3] - (X87)mo0 * (X87)m[4]).F;
            m[3] = ((X87)mo1 * (X87)m[2] - (X87)mo2 * (X87)m[1]).F;
            m[4] = (-((X87)mo0 * (X87)m[2] - (X87)mo2 * (X87)m[0])).F;
            m[5] = ((X87)mo0 * (X87)m[1] - (X87)mo1 * (X87)m[0]).F;
            m[6] = mo0;
            m[7] = mo1;
            m[8] = mo2;
        }

        // The pose has to be in Position and M before Clear, since Clear probes from them.
        Commit(cx, cy, cz, BroadPhaseRadius());
        // On a probe hit the pose returns to the previous one, including MatrixCounter; velocity
        // and momentum changes from this tick stay.
        if (!Clear(world))
        {
            Commit(PreviousPosition[0], PreviousPosition[1], PreviousPosition[2], BroadPhaseRadius());
            Array.Copy(PreviousM, m, 9);
            MatrixCounter = PreviousMatrixCounter;
        }

        // Zero after a rollback, since Position then equals PreviousPosition.
        Displacement[0] = ((X87)Position[0] - (X87)PreviousPosition[0]).Value;
        Displacement[1] = ((X87)Position[1] - (X87)PreviousPosition[1]).Value;
        Displacement[2] = ((X87)Position[2] - (X87)PreviousPosition[2]).Value;

        // DeltaM = M * transpose(oldM): the relative rotation between the two poses.
        float[] o = PreviousM;
        float m0 = o[0], m1 = o[1], m2 = o[2], m3 = o[3], m4 = o[4], m5 = o[5], m6 = o[6], m7 = o[7], m8 = o[8];
        float[] d = DeltaM;
        d[0] = ((X87)m[2] * (X87)m2 + (X87)m[0] * (X87)m0 + (X87)m[1] * (X87)m1).F;
        d[1] = ((X87)m[2] * (X87)m5 + (X87)m3 * (X87)m[0] + (X87)m[1] * (X87)m4).F;
        d[2] = ((X87)m7 * (X87)m[1] + (X87)m8 * (X87)m[2] + (X87)m[0] * (X87)m6).F;
        d[3] = ((X87)m[3] * (X87)m0 + (X87)m2 * (X87)m[5] + (X87)m[4] * (X87)m1).F;
        d[4] = ((X87)m[5] * (X87)m5 + (X87)m[4] * (X87)m4 + (X87)m[3] * (X87)m3).F;
        d[5] = ((X87)m8 * (X87)m[5] + (X87)m7 * (X87)m[4] + (X87)m[3] * (X87)m6).F;
        d[6] = ((X87)m1 * (X87)m[7] + (X87)m[6] * (X87)m0 + (X87)m2 * (X87)m[8]).F;
        d[7] = ((X87)m[8] * (X87)m5 + (X87)m[7] * (X87)m4 + (X87)m[6] * (X87)m3).F;
        d[8] = ((X87)m[6] * (X87)m6 + (X87)m8 * (X87)m[8] + (X87)m7 * (X87)m[7]).F;
        DeltaMatrixCounter = PreviousMatrixCounter + MatrixCounter + 1;

        // The committed pose becomes the next tick's start, which Collide and the rollback rely
        // on.
        Array.Copy(Position, PreviousPosition, 3);
        Array.Copy(m, PreviousM, 9);
        PreviousMatrixCounter = MatrixCounter;
    }

    /// <summary><c>ApplyForce(g * TypeMass upward)</c>, <c>Integrate</c>, damping, speed.</summary>
    protected void GravityIntegrateDamp(float g, float kv, float kL)
    {
        float[] m = M;
        // Weight −g·TypeMass along the world vertical in body coordinates, applied at the body
        // origin; with g = 10 and TypeMass 2 the force is −20 times (M[6], M[7], M[8]).
        X87 upward = -((X87)g * (X87)TypeMass);
        Push(Force((upward * (X87)m[6]).F, (upward * (X87)m[7]).F, (upward * (X87)m[8]).F,
            0f, 0f, 0f));
        // Integrate consumes this weight together with any force pushed earlier in the tick.
        Integrate();
        // Damping is a plain factor per tick: kv = 0.99 turns a velocity component of 10 into 9.9,
        // and kL does the same to Momentum.
        for (int i = 0; i < 3; i++) Momentum[i] = ((X87)Momentum[i] * (X87)kL).F;
        for (int i = 0; i < 3; i++) Velocity[i] = ((X87)Velocity[i] * (X87)kv).F;
        UpdateSpeed();
    }

    /// <summary>
    /// Force accumulation, the spin from the momentum, the quaternion spin increment renormalised twice,
    /// then <see cref="RigidBodyKernels.ToMatrix"/>.
    /// </summary>
    protected void Integrate()
    {
        float[] m = M;
        (float qx, float qy, float qz, float qw) = RigidBodyKernels.ToQuaternion<X87>(m);
        int count = Forces.Count;
        IntegratedForceCount = count;

        if (count > 0)
        {
            Vector3f vt = Vector(Velocity);
            Vector3f wt = Vector(Momentum);
            // SumForces updates the velocity and momentum copies in place and returns the total
            // force, which is kept in LastForce.
            Vector3f ft = RigidBodyKernels.SumForces<X87>(CollectionsMarshal.AsSpan(Forces), m, InverseMass, ref vt, ref wt);
            Forces.Clear();
            Store(ft, LastForce);
            Store(vt, Velocity);
            Store(wt, Momentum);
        }

        float[] mom = Momentum;
        // With zero momentum neither AngularVelocity, M nor MatrixCounter changes.
        if (mom[0] != 0 || mom[1] != 0 || mom[2] != 0)
        {
            float[] inv = InverseInertia;
            // Body-frame spin is InverseInertia times Momentum component by component; the zero
            // terms leave a diagonal product.
            float qa = ((X87)0f * (X87)mom[2] + (X87)0f * (X87)mom[1] + (X87)inv[0] * (X87)mom[0]).F;
            float qb = ((X87)0f * (X87)mom[2] + (X87)inv[1] * (X87)mom[1] + (X87)0f * (X87)mom[0]).F;
            float qc = ((X87)inv[2] * (X87)mom[2] + (X87)0f * (X87)mom[1] + (X87)0f * (X87)mom[0]).F;
            float[] w = AngularVelocity;
            // M times that body spin gives the world-frame AngularVelocity.
            w[0] = ((X87)qb * (X87)m[1] + (X87)m[0] * (X87)qa + (X87)qc * (X87)m[2]).F;
            w[1] = ((X87)m[3] * (X87)qa + (X87)qc * (X87)m[5] + (X87)qb * (X87)m[4]).F;
            w[2] = ((X87)m[7] * (X87)qb + (X87)qc * (X87)m[8] + (X87)qa * (X87)m[6]).F;

            // Half the spin enters the quaternion increment; the partial products p0 to p5 are
            // shared between the four increment components.
            X87 hx = (X87)w[0] * (X87)0.5f;
            X87 hy = (X87)w[1] * (X87)0.5f;
            X87 hz = (X87)w[2] * (X87)0.5f;
            float hzf = hz.F;
            float p0 = ((hz - hy) * ((X87)qy - (X87)qz)).F;
            float p1 = (((X87)qz + (X87)qy) * -hx).F;
            float p2 = (((X87)hzf + hy) * ((X87)qw - (X87)qx)).F;
            float p3 = (((X87)hzf + hx) * ((X87)qy + (X87)qx)).F;
            float p4 = (((X87)qw - (X87)qz) * hy).F;
            X87 p5 = ((X87)qz + (X87)qw) * -hy;
            float p5f = p5.F;
            X87 sum = p5 + (X87)p4 + (X87)p3;
            float half = ((((X87)hzf - hx) * ((X87)qx - (X87)qy) + sum) * (X87)0.5f).F;
            X87 dx = ((X87)qx + (X87)qw) * hx + (X87)half - sum;
            float dy = ((X87)half + (X87)p1 - (X87)p5f).F;
            float dz = ((X87)half + (X87)p2 - (X87)p4).F;
            float dw = ((X87)half + (X87)p0 - (X87)p3).F;
            // The increment is added to the old quaternion, then the result is normalised twice
            // before ToMatrix writes M.
            qx = (dx + (X87)qx).F;
            qy = ((X87)dy + (X87)qy).F;
            qz = ((X87)dz + (X87)qz).F;
            X87 qwx = (X87)dw + (X87)qw;
            RigidBodyKernels.NormaliseQuaternion<X87>(ref qx, ref qy, ref qz, ref qwx);
            RigidBodyKernels.NormaliseQuaternion<X87>(ref qx, ref qy, ref qz, ref qwx);
            RigidBodyKernels.ToMatrix<X87>(qx, qy, qz, qwx, m);
            MatrixCounter = 0;
        }
        UpdateSpeed();
    }

    /// <summary>
    /// <c>SetBox</c>: mass, inverse box moments of inertia and inverse mass from the box's three extents.
    /// </summary>
    public void SetBox(float mass, float a, float b, float c)
    {
        // Box moments m(b²+a²)/12, m(c²+a²)/12 and m(c²+b²)/12 go into InverseInertia in reverse
        // order, index 0 taking the (b, c) moment; mass 12 with extents 1, 2, 3 gives moments 5,
        // 10, 13, so InverseInertia is 1/13, 1/10, 1/5 and InverseMass 1/12.
        float b2 = b * b;
        float c2 = c * c;
        FentaTec.Core.Numerics.X87 halfFootSquared = (FentaTec.Core.Numerics.X87)a * (FentaTec.Core.Numerics.X87)a;
        float ixx = (((FentaTec.Core.Numerics.X87)b2 + halfFootSquared) * (FentaTec.Core.Numerics.X87)mass * (FentaTec.Core.Numerics.X87)(1.0f / 12.0f)).F;
        float iyy = (((FentaTec.Core.Numerics.X87)c2 + halfFootSquared) * (FentaTec.Core.Numerics.X87)mass * (FentaTec.Core.Numerics.X87)(1.0f / 12.0f)).F;
        float izz = (((FentaTec.Core.Numerics.X87)c2 + (FentaTec.Core.Numerics.X87)b2) * (FentaTec.Core.Numerics.X87)mass * (FentaTec.Core.Numerics.X87)(1.0f / 12.0f)).F;
        Mass = mass;
        InverseInertia[0] = ((FentaTec.Core.Numerics.X87)1.0f / (FentaTec.Core.Numerics.X87)izz).F;
        InverseInertia[1] = ((FentaTec.Core.Numerics.X87)1.0f / (FentaTec.Core.Numerics.X87)iyy).F;
        InverseInertia[2] = ((FentaTec.Core.Numerics.X87)1.0f / (FentaTec.Core.Numerics.X87)ixx).F;
        InverseMass = ((FentaTec.Core.Numerics.X87)1.0f / (FentaTec.Core.Numerics.X87)mass).F;
    }

    protected static PointForce Force(float fx, float fy, float fz, float px, float py, float pz)
        => new(new Vector3f(fx, fy, fz), new Vector3f(px, py, pz));

    /// <summary><c>pushForce(x, y, z, px, py, pz)</c>: collected for <see cref="Integrate"/> and kept in <see cref="PushedForces"/>.</summary>
    protected void Push(PointForce force)
    {
        Forces.Add(force);
        PushedForces.Add(force);
    }

    private static Vector3f Vector(float[] v) => new(v[0], v[1], v[2]);

    private static void Store(in Vector3f v, float[] into)
    {
        into[0] = v.X;
        into[1] = v.Y;
        into[2] = v.Z;
    }

    protected void UpdateSpeed()
    {
        float[] v = Velocity;
        // Speed uses the approximate length while Direction is normalised by the kernel, so Speed
        // can exceed the true length of Velocity.
        X87 len = ApproxLength(v[0], v[1], v[2]);
        Speed = len.F;
        // A zero velocity clears Direction instead of normalising it, which ContactFriction then
        // sees as no travel direction.
        if (len.Value > 0)
        {
            Direction[0] = v[0];
            Direction[1] = v[1];
            Direction[2] = v[2];
            Normalise(Direction);
        }
        else
        {
            Direction[0] = Direction[1] = Direction[2] = 0f;
        }
    }

    /// <summary>Octagon approximation of a 3-vector's length.</summary>
    protected static X87 ApproxLength(float vx, float vy, float vz)
    {
        // Sorts the absolute components into max, mid and min; on ties the later branches win,
        // which yields the same sum.
        float ax = Math.Abs(vx), ay = Math.Abs(vy), az = Math.Abs(vz);
        float max, mid, min;
        if (ax > ay && ax > az)
        {
            max = ax;
            min = ay > az ? az : ay;
            mid = ay > az ? ay : az;
        }
        else if (ay > az)
        {
            max = ay;
            min = ax > az ? az : ax;
            mid = ax > az ? ax : az;
        }
        else
        {
            max = az;
            min = ax > ay ? ay : ax;
            mid = ax > ay ? ax : ay;
        }
        // Result is max plus weighted mid and min: (3, 4, 0) gives 4 + 0.41421357·3 ≈ 5.243
        // against a true length of 5, while (1, 1, 1) gives about 1.732.
        return (X87)max + ((X87)min * (X87)0.31783724f + (X87)mid * (X87)0.41421357f);
    }

    /// <summary>
    /// Writes the normalised vector back into the same three elements.
    /// </summary>
    protected static void Normalise(float[] v) => Store(RigidBodyKernels.Normalise<X87>(Vector(v)), v);

    /// <summary><c>Matrix3RotZf</c>.</summary>
    protected static void RotZ(Span<float> r, float angle)
    {
        // Angle in radians, as Math.Sin and Math.Cos take it; rows are (c, −s, 0), (s, c, 0), (0,
        // 0, 1), so π/2 gives r[1] = −1 and r[3] = 1.
        float s = FentaTec.Core.Numerics.X87.ToFloat(Math.Sin(angle));
        float c = FentaTec.Core.Numerics.X87.ToFloat(Math.Cos(angle));
        r[0] = c;
        r[1] = FentaTec.Core.Numerics.X87.ToFloat(-Math.Sin(angle));
        r[2] = 0f;
        r[3] = s;
        r[4] = c;
        r[5] = 0f;
        r[6] = 0f;
        r[7] = 0f;
        r[8] = 1f;
    }

    /// <summary>
    /// <c>Collide</c>. At entry <c>PreviousM</c>/<c>PreviousPosition</c> are still the tick's start;
    /// <see cref="Step"/> commits the swept result afterwards and restores them on rejection, so nothing is
    /// copied here.
    /// </summary>
    protected void Collide(IRetailCarWorld world, float g, float kL)
    {
        // A zero flag skips everything, leaving ContactCount and the point contact flags as they
        // were.
        if (CollideEnabled == 0)
            return;

        float[] m = M;
        int count = 0;
        for (int i = 0; i < PointCount; i++)
        {
            RetailCarPoint cp = Points[i];
            // Only points that are both collision points and currently colliding are tested; their
            // Contact flag is cleared before the sweep.
            if (!cp.IsCollisionPoint || !cp.Collides)
                continue;

            cp.Contact = false;
            float[] pos = cp.Position;
            // World offset M·pos, then the world start Position + offset.
            float ox = ((X87)m[2] * (X87)pos[2] + (X87)m[1] * (X87)pos[1] + (X87)m[0] * (X87)pos[0]).F;
            float oy = ((X87)m[5] * (X87)pos[2] + (X87)m[4] * (X87)pos[1] + (X87)m[3] * (X87)pos[0]).F;
            float oz = ((X87)m[8] * (X87)pos[2] + (X87)m[7] * (X87)pos[1] + (X87)m[6] * (X87)pos[0]).F;
            double wx = ((X87)Position[0] + (X87)ox).Value;
            double wy = ((X87)Position[1] + (X87)oy).Value;
            double wz = ((X87)Position[2] + (X87)oz).Value;

            PointVelocity(ox, oy, oz, out float vx, out float vy, out float vz);
            _offsets[3 * count] = ox; _offsets[3 * count + 1] = oy; _offsets[3 * count + 2] = oz;
            _pointVelocities[3 * count] = vx; _pointVelocities[3 * count + 1] = vy; _pointVelocities[3 * count + 2] = vz;
            _indices[count] = i;
            _starts[count] = new Vector3d(wx, wy, wz);
            // Each ray ends where the point would be after one tick at its current velocity.
            _ends[count] = new Vector3d(((X87)vx + (X87)wx).Value, ((X87)vy + (X87)wy).Value, ((X87)vz + (X87)wz).Value);
            count++;
        }
        // With no active points ContactCount keeps its old value.
        if (count == 0)
            return;

        ContactCount = 0;
        Span<RetailRayResult> results = _results.AsSpan(0, count);
        // Results are cleared so hits left from an earlier cast or from Clear cannot leak into
        // this one.
        results.Clear();
        world.CastRays(this, _starts.AsSpan(0, count), _ends.AsSpan(0, count), results);

        // declined keeps the answer of the most recent veto, so a later point without a struck
        // object still sees true from an earlier declined one.
        bool declined = false;
        for (int p = 0; p < count; p++)
        {
            ref RetailRayResult r = ref results[p];
            if (!r.Hit)
                continue;

            // A surface with nonzero SurfaceForce is accepted at any distance; other hits must
            // pass the reach test below.
            bool surfaceHit = r.HasSurface && r.SurfaceForce != 0f;
            if (r.Struck is not null)
            {
                // A declined contact is turned into a miss and gets no response.
                declined = world.VetoContact(this, in r);
                if (declined)
                {
                    r.Hit = false;
                    continue;
                }
            }

            bool accepted;
            if (!surfaceHit)
            {
                float vx = _pointVelocities[3 * p], vy = _pointVelocities[3 * p + 1], vz = _pointVelocities[3 * p + 2];
                // Reach test: the point's speed plus 40.96 must exceed the hit distance; velocity
                // (3, 0, 4) gives 45.96, so a hit at 30 is kept and one at 50 becomes a miss.
                accepted = (X87.Sqrt((X87)vx * (X87)vx + (X87)vz * (X87)vz + (X87)vy * (X87)vy) + (X87)40.96f).Value > r.Distance;
            }
            else
            {
                accepted = true;
            }
            r.Hit = accepted;
            if (!accepted)
                continue;

            RetailCarPoint cp = Points[_indices[p]];
            cp.Distance = X87.ToFloat(r.Distance);
            // The world normal is normalised before it is stored on the point and used in the
            // response.
            float[] n = [r.NormalX, r.NormalY, r.NormalZ];
            Normalise(n);
            Array.Copy(n, cp.Normal, 3);

            float rx = _offsets[3 * p], ry = _offsets[3 * p + 1], rz = _offsets[3 * p + 2];
            // Only a point moving into the surface at normal speed −1 or less gets a response;
            // slower or separating hits keep Hit and the stored normal but add no contact.
            if (ApproachTest(n, rx, ry, rz, out float vn) != 2)
                continue;

            ContactCount++;
            cp.Contact = true;
            // Impulse runs first so friction uses the Direction refreshed from the post-impulse
            // velocity.
            Impulse(n, rx, ry, rz, vn, cp.Restitution);
            ContactFriction(n, g, cp.FrictionY, kL);

            // `Velocity * 0.25` after a vetoed contact.
            if (declined)
            {
                for (int i = 0; i < 3; i++) Velocity[i] = ((X87)Velocity[i] * (X87)0.25f).F;
                UpdateSpeed();
            }
            // The first responded contact ends the call, so at most one contact per tick gets an
            // impulse and friction.
            return;
        }
    }

    /// <summary>
    /// <c>ApproachTest</c>: point velocity onto the normal, classified against the <c>±1</c> deadband.
    /// </summary>
    /// <returns>Zero when <c>speed &gt; 1</c>, one inside the band, two when <c>speed &lt;= -1</c>.</returns>
    protected int ApproachTest(float[] n, float rx, float ry, float rz, out float normalSpeed)
    {
        PointVelocity(rx, ry, rz, out float vx, out float vy, out float vz);
        // Normal speed is v·n: with n = (0, 0, 1), a velocity (0, 0, −3) gives −3 and code 2,
        // while −0.5 gives 1 and 2 gives 0.
        X87 speed = (X87)vz * (X87)n[2] + (X87)vy * (X87)n[1] + (X87)vx * (X87)n[0];
        normalSpeed = speed.F;
        if (speed.Value > 1d)
            return 0;
        return speed.Value > -1d ? 1 : 2;
    }

    /// <summary>
    /// Contact impulse along the normal for the point at offset (rx, ry, rz) with normal speed <paramref name="d"/>
    /// and restitution <paramref name="e"/>, applied to momentum, spin and velocity.
    /// </summary>
    protected void Impulse(float[] n, float rx, float ry, float rz, float d, float e)
    {
        float[] m = M;
        float invM = InverseMass;
        float ix = InverseInertia[0], iy = InverseInertia[1], iz = InverseInertia[2];
        // Computes j = −(1+e)·d / (invM + n·((I⁻¹(r × n)) × r)), with r × n rotated into the body
        // frame by the transpose of M, scaled by InverseInertia and rotated back by M.
        X87 cx = (X87)ry * (X87)n[2] - (X87)n[1] * (X87)rz;
        X87 cy = -((X87)rx * (X87)n[2] - (X87)n[0] * (X87)rz);
        X87 cz = (X87)n[1] * (X87)rx - (X87)n[0] * (X87)ry;
        float kx = (cx * (X87)m[0] + cz * (X87)m[6] + cy * (X87)m[3]).F;
        float ky = (cx * (X87)m[1] + cz * (X87)m[7] + cy * (X87)m[4]).F;
        X87 kz = cx * (X87)m[2] + cz * (X87)m[8] + cy * (X87)m[5];
        float tx = ((X87)0f * kz + (X87)0f * (X87)ky + (X87)ix * (X87)kx).F;
        float ty = ((X87)0f * kz + (X87)iy * (X87)ky + (X87)0f * (X87)kx).F;
        X87 tz = kz * (X87)iz + (X87)0f * (X87)ky + (X87)0f * (X87)kx;
        float qx = ((X87)ty * (X87)m[1] + (X87)tx * (X87)m[0] + tz * (X87)m[2]).F;
        float qy = ((X87)ty * (X87)m[4] + (X87)tx * (X87)m[3] + tz * (X87)m[5]).F;
        X87 qz = (X87)ty * (X87)m[7] + (X87)tx * (X87)m[6] + tz * (X87)m[8];
        float twOExy = ((X87)qy * (X87)rz - qz * (X87)ry).F;
        X87 twOExz = -((X87)qx * (X87)rz - qz * (X87)rx);
        X87 twOExx = (X87)qx * (X87)ry - (X87)qy * (X87)rx;
        // Example: invM 0.5, r parallel to n (no angular term), d = −4 and e = 0.5 give j = 6 /
        // 0.5 = 12, so Velocity gains 6 along n and the normal speed goes from −4 to 2, that is
        // −e·d.
        X87 jz = -(((X87)e + (X87)1f) * (X87)d);
        X87 denom = twOExz * (X87)n[1] + (X87)twOExy * (X87)n[0] + twOExx * (X87)n[2] + (X87)invM;
        X87 impulse = jz / denom;
        float ix2 = (impulse * (X87)n[0]).F;
        float iy2 = (impulse * (X87)n[1]).F;
        float iz2 = (impulse * (X87)n[2]).F;
        // Torque r × J goes into body-frame Momentum through the transpose of M; AngularVelocity
        // is then recomputed from it the same way Integrate does.
        X87 tox = (X87)iz2 * (X87)ry - (X87)iy2 * (X87)rz;
        X87 toy = -((X87)iz2 * (X87)rx - (X87)ix2 * (X87)rz);
        X87 toz = (X87)iy2 * (X87)rx - (X87)ix2 * (X87)ry;
        float omx = (toz * (X87)m[6] + toy * (X87)m[3] + tox * (X87)m[0]).F;
        float omy = (toz * (X87)m[7] + toy * (X87)m[4] + tox * (X87)m[1]).F;
        X87 omz = tox * (X87)m[2] + toz * (X87)m[8] + toy * (X87)m[5];
        float nmx = ((X87)omx + (X87)Momentum[0]).F;
        Momentum[0] = nmx;
        float nmy = ((X87)omy + (X87)Momentum[1]).F;
        Momentum[1] = nmy;
        X87 nmz = omz + (X87)Momentum[2];
        Momentum[2] = nmz.F;
        float wx = (nmz * (X87)0f + (X87)nmy * (X87)0f + (X87)nmx * (X87)ix).F;
        float wy = (nmz * (X87)0f + (X87)nmy * (X87)iy + (X87)nmx * (X87)0f).F;
        float wz = (nmz * (X87)iz + (X87)nmy * (X87)0f + (X87)nmx * (X87)0f).F;
        float[] wv = AngularVelocity;
        wv[0] = ((X87)m[1] * (X87)wy + (X87)m[0] * (X87)wx + (X87)m[2] * (X87)wz).F;
        wv[1] = ((X87)m[4] * (X87)wy + (X87)wz * (X87)m[5] + (X87)wx * (X87)m[3]).F;
        wv[2] = ((X87)m[7] * (X87)wy + (X87)wz * (X87)m[8] + (X87)wx * (X87)m[6]).F;
        // Linear change is J·invM in the world frame.
        X87 dvx = (X87)ix2 * (X87)invM;
        float dvy = ((X87)iy2 * (X87)invM).F;
        float dvz = ((X87)iz2 * (X87)invM).F;
        Velocity[0] = ((X87)Velocity[0] + dvx).F;
        Velocity[1] = ((X87)Velocity[1] + (X87)dvy).F;
        Velocity[2] = ((X87)Velocity[2] + (X87)dvz).F;
        UpdateSpeed();
    }

    /// <summary>
    /// <c>ContactFriction</c>. A tangent in the contact plane from the travel direction; the velocity along it
    /// is reduced by at most <c>|g * n.z| * mu</c>, then the momentum is damped by <paramref name="kL"/>.
    /// </summary>
    protected void ContactFriction(float[] n, float g, float mu, float kL)
    {
        // The friction limit is |g·n.z|·mu, so a wall with n.z = 0 or g = 0 returns at once,
        // skipping even the momentum damping.
        X87 maxF = X87.Abs((X87)g * (X87)n[2]);
        if (maxF.Value == 0)
            return;
        maxF *= (X87)mu;
        float[] dir = Direction;
        // c = Direction × n; lenSq holds its length, not its square.
        float cx = ((X87)dir[1] * (X87)n[2] - (X87)dir[2] * (X87)n[1]).F;
        float cy = (-((X87)dir[0] * (X87)n[2] - (X87)dir[2] * (X87)n[0])).F;
        float cz = ((X87)dir[0] * (X87)n[1] - (X87)dir[1] * (X87)n[0]).F;
        float lenSq = X87.Sqrt((X87)cy * (X87)cy + (X87)cz * (X87)cz + (X87)cx * (X87)cx).F;
        float t0 = 0, t1 = 0, t2 = 0;
        // Below 1e-5 (travel along the normal, or a cleared Direction) the tangent stays zero, so
        // the velocity is unchanged but momentum is still damped.
        if (!(lenSq < 1e-05f))
        {
            X87 czd = (X87)cz;
            if (cx != 0 || cy != 0 || cz != 0)
            {
                X87 inv = (X87)1d / (X87)lenSq;
                cx = ((X87)cx * inv).F;
                cy = ((X87)cy * inv).F;
                czd = (X87)cz * inv;
            }
            // t = c × n is a unit tangent in the contact plane pointing against the in-plane part
            // of the travel direction, so parallel is zero or negative.
            t0 = ((X87)cy * (X87)n[2] - czd * (X87)n[1]).F;
            t1 = (-((X87)cx * (X87)n[2] - czd * (X87)n[0])).F;
            t2 = ((X87)cx * (X87)n[1] - (X87)cy * (X87)n[0]).F;
        }
        X87 parallel = (X87)t0 * (X87)Velocity[0] + (X87)t2 * (X87)Velocity[2] + (X87)t1 * (X87)Velocity[1];
        float proj = parallel.F;
        // Adding t times min(limit, |parallel|) removes tangential speed without reversing it:
        // with g = 10, n = (0, 0, 1), mu = 0.5 and Velocity (3, 0, −1), t = (−1, 0, 0), parallel =
        // −3 and Velocity becomes (0, 0, −1); from (8, 0, −1) the step is capped at 5, leaving 3.
        X87 half = maxF.Value > Math.Abs(parallel.Value) ? (X87)Math.Abs(proj) : maxF;
        float fx = ((X87)t0 * half).F, fy = ((X87)t1 * half).F;
        X87 fz = (X87)t2 * half;
        Velocity[0] = ((X87)fx + (X87)Velocity[0]).F;
        Velocity[1] = ((X87)fy + (X87)Velocity[1]).F;
        Velocity[2] = (fz + (X87)Velocity[2]).F;
        UpdateSpeed();
        // Momentum is scaled by kL again, on top of the scaling in GravityIntegrateDamp.
        for (int i = 0; i < 3; i++) Momentum[i] = ((X87)Momentum[i] * (X87)kL).F;
    }

    /// <summary>
    /// <c>Clear</c>: probes from every collision point of the current pose; returns false, marking that point
    /// in contact, as soon as one finds a surface.
    /// </summary>
    protected bool Clear(IRetailCarWorld world)
    {
        float[] m = M;
        int count = 0;
        for (int i = 0; i < PointCount; i++)
        {
            RetailCarPoint cp = Points[i];
            if (!cp.IsCollisionPoint || !cp.Collides)
                continue;
            // Same filter and scratch buffers as Collide, now from the pose Step has just
            // committed.
            _indices[count] = i;
            float[] pos = cp.Position;
            X87 ox = (X87)m[2] * (X87)pos[2] + (X87)m[1] * (X87)pos[1] + (X87)m[0] * (X87)pos[0];
            float oy = ((X87)m[5] * (X87)pos[2] + (X87)m[4] * (X87)pos[1] + (X87)m[3] * (X87)pos[0]).F;
            float oz = ((X87)m[8] * (X87)pos[2] + (X87)m[7] * (X87)pos[1] + (X87)m[6] * (X87)pos[0]).F;
            _starts[count] = new Vector3d(((X87)Position[0] + ox).Value, ((X87)Position[1] + (X87)oy).Value, ((X87)Position[2] + (X87)oz).Value);
            count++;
        }
        // No active points means nothing can reject the pose.
        if (count == 0)
            return true;

        Span<RetailRayResult> results = _results.AsSpan(0, count);
        results.Clear();
        // Each start is probed with a reach of 20480.0; any hit with a surface rejects the pose.
        world.ProbeUp(this, _starts.AsSpan(0, count), 20480.0, results);
        for (int p = 0; p < count; p++)
        {
            if (results[p] is { Hit: true, HasSurface: true })
            {
                // Only the first such point is marked and counted; later points are not examined.
                Points[_indices[p]].Contact = true;
                ContactCount++;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The largest model dimension scaled by <see cref="ModelRadius"/>, used as the broad-phase radius.
    /// </summary>
    protected float BroadPhaseRadius()
    {
        float[] b = Dimensions;
        // Largest of the three extents times ModelRadius: extents (2, 5, 3) with ModelRadius 1
        // give 5.
        float best = b[2] < b[1] ? b[1] : b[2];
        best = b[0] > best ? b[0] : best;
        return ((X87)ModelRadius * (X87)best).F;
    }

    /// <summary>The body's dynamical state: position, orientation, velocity, momentum and spin.</summary>
    public readonly record struct Motion(
        Vector3d Position,
        Matrix3f Orientation,
        Vector3f Velocity,
        Vector3f Momentum,
        Vector3f Spin);

    /// <summary>The body's current dynamical state.</summary>
    public Motion CurrentMotion => new(
        new Vector3d(Position[0], Position[1], Position[2]),
        new Matrix3f(M[0], M[1], M[2], M[3], M[4], M[5], M[6], M[7], M[8]),
        new Vector3f(Velocity[0], Velocity[1], Velocity[2]),
        new Vector3f(Momentum[0], Momentum[1], Momentum[2]),
        new Vector3f(AngularVelocity[0], AngularVelocity[1], AngularVelocity[2]));

    /// <summary>
    /// Puts the dynamical vectors back, makes them the previous pose too, clears the pending forces and the
    /// displacement, wakes the body and refreshes the speed.
    /// </summary>
    public void RestoreMotion(in Motion motion)
    {
        // Keeps the current Radius rather than recomputing the broad-phase radius.
        Commit(motion.Position.X, motion.Position.Y, motion.Position.Z, Radius);
        Matrix3f o = motion.Orientation;
        float[] comps = [o.M11, o.M12, o.M13, o.M21, o.M22, o.M23, o.M31, o.M32, o.M33];
        Array.Copy(comps, M, 9);
        // Copying orientation and position into the previous pose too makes the next Step start
        // from the restored pose and roll back to it.
        Array.Copy(comps, PreviousM, 9);
        MatrixCounter = 0;
        PreviousMatrixCounter = 0;
        Array.Copy(Position, PreviousPosition, 3);
        (Velocity[0], Velocity[1], Velocity[2]) = (motion.Velocity.X, motion.Velocity.Y, motion.Velocity.Z);
        (Momentum[0], Momentum[1], Momentum[2]) = (motion.Momentum.X, motion.Momentum.Y, motion.Momentum.Z);
        (AngularVelocity[0], AngularVelocity[1], AngularVelocity[2]) =
            (motion.Spin.X, motion.Spin.Y, motion.Spin.Z);
        // Pending and recorded forces are dropped so they don't act on the restored state.
        Forces.Clear();
        PushedForces.Clear();
        Array.Clear(Displacement);
        // The next IsAsleep call passes this wake request on to MayRest.
        Wake = true;
        UpdateSpeed();
    }

    /// <summary>
    /// Sets the position and the radius together.
    /// </summary>
    protected void Commit(double x, double y, double z, float radius)
    {
        Position[0] = x;
        Position[1] = y;
        Position[2] = z;
        Radius = radius;
    }
}
