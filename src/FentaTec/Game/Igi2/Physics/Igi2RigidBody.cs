/*
 * Integrates one rigid body, with all arithmetic done through the X87Single type. Init or InitBox
 * sets the mass and the inverse diagonal inertia. Callers queue point forces with AddForce and
 * then call Update with a 12-float matrix. Update reads a quaternion from that matrix, folds the
 * queued forces into velocity and angular momentum, and empties the queue. It then turns the
 * momentum into a world angular velocity through the matrix, steps the quaternion, renormalizes it
 * and writes it back into the same array. Either way it ends by refreshing the approximate speed
 * and the direction of travel.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Physics;

/// <summary>
/// Point-mass rigid body with a diagonal inverse-inertia tensor, queued point forces and an
/// orientation quaternion advanced in its 12-float matrix each update.
/// </summary>
public sealed class Igi2RigidBody
{
    /// <summary>
    /// Emptied by each Update that applies forces and by Init.
    /// </summary>
    private readonly List<PointForce> _forces = [];

    private static readonly float MiddleWeight = 0.41421357f;
    private static readonly float SmallestWeight = 0.31783724f;
    /// <summary>
    /// One twelfth computed with X87Single division; it scales the box inertia sums.
    /// </summary>
    private static readonly float Twelfth = ((X87Single)1.0f / (X87Single)12).F;

    public float Mass { get; private set; }
    public float InverseMass { get; private set; }
    public float Speed { get; private set; }
    public Vector3f InverseInertia { get; set; }
    public Vector3f Velocity { get; set; }
    public Vector3f VelocityDirection { get; private set; }
    public Vector3f AngularMomentum { get; set; }
    public Vector3f TotalForce { get; private set; }
    public Vector3f AngularVelocity { get; set; }
    public IReadOnlyList<PointForce> Forces => _forces;
    public int PreviousForceCount { get; private set; }

    /// <summary>Resets the body and sets its mass and diagonal inertia.</summary>
    public void Init(float mass, float ixx, float iyy, float izz)
    {
        Mass = mass;
        Velocity = default;
        VelocityDirection = default;
        AngularMomentum = default;
        TotalForce = default;
        AngularVelocity = default;
        Speed = 0f;
        // The queue and previous count are reset as well, so forces queued before Init are
        // dropped.
        _forces.Clear();
        PreviousForceCount = 0;
        InverseInertia = new Vector3f(
            ((X87Single)1f / (X87Single)ixx).F,
            ((X87Single)1f / (X87Single)iyy).F,
            ((X87Single)1f / (X87Single)izz).F);
        InverseMass = ((X87Single)1f / (X87Single)mass).F;
    }

    /// <summary>
    /// Box inertia from the x/y/z extents: mass times the sum of two squared extents over twelve.
    /// </summary>
    public void InitBox(float mass, float x, float y, float z)
    {
        X87Single xx = (X87Single)x * (X87Single)x;
        X87Single yy = (X87Single)y * (X87Single)y;
        X87Single zz = (X87Single)z * (X87Single)z;
        // Example with mass 12 and extents 1, 2, 3: ixx = 5, iyy = 10, izz = 13. Init then
        // receives 13, 10, 5, giving InverseInertia (1/13, 1/10, 1/5).
        float ixx = ((yy + xx) * (X87Single)mass * (X87Single)Twelfth).F;
        float iyy = ((zz + xx) * (X87Single)mass * (X87Single)Twelfth).F;
        float izz = ((zz + yy) * (X87Single)mass * (X87Single)Twelfth).F;
        Init(mass, izz, iyy, ixx);
    }

    /// <summary>Queues a point force for the next update.</summary>
    public void AddForce(in PointForce force) => _forces.Add(force);

    /// <summary>
    /// Approximates the speed from the velocity and stores the unit direction of travel.
    /// </summary>
    public void UpdateSpeedApproximation()
    {
        Vector3f v = Velocity;
        Speed = FastLength(v).F;
        // Zero and NaN both fail this test, leaving a zero direction.
        if (!(Speed > 0f))
        {
            VelocityDirection = default;
            return;
        }

        // The direction uses an exact normalisation, not FastLength.
        VelocityDirection = RigidBodyKernels.Normalise<X87Single>(v);
    }

    /// <summary>Velocity of a point on the body: velocity + angvel × arm.</summary>
    public Vector3f PointVelocity(Vector3f arm) => RigidBodyKernels.PointVelocity<X87Single>(Velocity, AngularVelocity, arm);

    /// <summary>Applies the queued forces, derives the angular velocity from the momentum, advances
    /// the orientation quaternion in the matrix and renormalizes it. Returns false when there is no
    /// angular momentum.</summary>
    public bool Update(float[] m)
    {
        ArgumentNullException.ThrowIfNull(m);

        var (qx, qy, qz, w) = RigidBodyKernels.ToQuaternion<X87Single>(m);
        X87Single qw = (X87Single)w;
        int forces = _forces.Count;
        // Records how many forces this update consumed, including zero.
        PreviousForceCount = forces;
        if (forces > 0)
        {
            Vector3f v = Velocity;
            Vector3f angular = AngularMomentum;
            TotalForce = RigidBodyKernels.SumForces<X87Single>(
                CollectionsMarshal.AsSpan(_forces), m, InverseMass, ref v, ref angular);
            _forces.Clear();
            Velocity = v;
            AngularMomentum = angular;
        }

        Vector3f L = AngularMomentum;
        // With zero momentum the matrix is left unchanged and Update returns false, but the speed
        // is still refreshed.
        if (IsZero(L))
        {
            UpdateSpeedApproximation();
            return false;
        }

        Vector3f I = InverseInertia;
        X87Single hx = (X87Single)L.Z * (X87Single)0.0f;
        X87Single hy = (X87Single)L.Y * (X87Single)0.0f;
        // Body-space angular velocity: each inverse inertia component times the matching momentum
        // component.
        float wx = ((X87Single)I.X * (X87Single)L.X + hy + hx).F;
        X87Single hz = (X87Single)L.X * (X87Single)0.0f;
        float wy = ((X87Single)I.Y * (X87Single)L.Y + hz + hx).F;
        float wz = ((X87Single)I.Z * (X87Single)L.Z + hz + hy).F;
        // Each world component is a dot product of one matrix row (m[0..2], m[3..5], m[6..8]) with
        // the body angular velocity.
        float ax = ((X87Single)m[1] * (X87Single)wy + (X87Single)wz * (X87Single)m[2]
            + (X87Single)m[0] * (X87Single)wx).F;
        float ay = ((X87Single)m[5] * (X87Single)wz + (X87Single)m[4] * (X87Single)wy
            + (X87Single)m[3] * (X87Single)wx).F;
        float az = ((X87Single)wz * (X87Single)m[8] + (X87Single)wy * (X87Single)m[7]
            + (X87Single)m[6] * (X87Single)wx).F;
        AngularVelocity = new Vector3f(ax, ay, az);

        // Half the angular velocity feeds the quaternion derivative step below.
        X87Single hx2 = (X87Single)ax * (X87Single)0.5f;
        X87Single hy2 = (X87Single)ay * (X87Single)0.5f;
        X87Single hz2 = (X87Single)az * (X87Single)0.5f;
        X87Single dqx = (hz2 - hy2) * ((X87Single)qy - (X87Single)qz);
        X87Single dqy = -((X87Single)qz + (X87Single)qy) * hx2;
        X87Single dqz = (hz2 + hy2) * (qw - (X87Single)qx);
        X87Single dqw = (hz2 + hx2) * ((X87Single)qy + (X87Single)qx);
        X87Single dqx2 = (qw - (X87Single)qz) * hy2;
        X87Single dqy2 = -((X87Single)qz + qw) * hy2;
        X87Single dqz2 = dqy2 + dqx2 + dqw;
        X87Single dqw2 = ((hz2 - hx2) * ((X87Single)qx - (X87Single)qy) + dqz2) * (X87Single)0.5f;
        float nqx = (((X87Single)qx + qw) * hx2 + dqw2 - dqz2 + (X87Single)qx).F;
        float nqy = (dqy + dqw2 - dqy2 + (X87Single)qy).F;
        float nqz = (dqz + dqw2 - dqx2 + (X87Single)qz).F;
        X87Single nqw = qw + dqw2 + dqx - dqw;
        RigidBodyKernels.NormaliseQuaternion<X87Single>(ref nqx, ref nqy, ref nqz, ref nqw);
        RigidBodyKernels.NormaliseQuaternion<X87Single>(ref nqx, ref nqy, ref nqz, ref nqw);
        // The renormalized quaternion is written back into the caller's array, so m is both input
        // and output.
        RigidBodyKernels.ToMatrix<X87Single>(nqx, nqy, nqz, nqw, m);
        UpdateSpeedApproximation();
        return true;
    }

    /// <summary>
    /// Approximate vector length: the largest absolute component plus the smallest times
    /// <see cref="SmallestWeight"/> and the middle one times <see cref="MiddleWeight"/>.
    /// </summary>
    public static X87Single FastLength(Vector3f v)
    {
        // Absolute values are taken by sign test, which keeps negative zero as it is.
        float ax = v.X < 0f ? -v.X : v.X;
        float ay = v.Y < 0f ? -v.Y : v.Y;
        float az = v.Z < 0f ? -v.Z : v.Z;
        float max;
        float mid;
        float min;
        // Strict comparisons send ties to later branches, so equal components still yield one max,
        // one mid and one min.
        if (ax > ay && ax > az)
        {
            max = ax;
            if (ay > az)
            {
                mid = ay;
                min = az;
            }
            else
            {
                mid = az;
                min = ay;
            }
        }
        else if (ay > az)
        {
            max = ay;
            if (ax > az)
            {
                mid = ax;
                min = az;
            }
            else
            {
                mid = az;
                min = ax;
            }
        }
        else
        {
            max = az;
            if (ax > ay)
            {
                mid = ax;
                min = ay;
            }
            else
            {
                mid = ay;
                min = ax;
            }
        }

        // Example (3, -4, 1): 4 + 1 × 0.3178 + 3 × 0.4142 ≈ 5.56, against an exact length of about
        // 5.10.
        return (X87Single)max + (X87Single)min * (X87Single)SmallestWeight
            + (X87Single)mid * (X87Single)MiddleWeight;
    }

    /// <summary>Reciprocal of the vector's length.</summary>
    public static X87Single InverseLength(Vector3f v) =>
        (X87Single)1.0 / (X87Single.Sqrt((X87Single)v.X * (X87Single)v.X
            + (X87Single)v.Y * (X87Single)v.Y + (X87Single)v.Z * (X87Single)v.Z));

    /// <summary>
    /// Multiplies each component by s and rounds it back to float.
    /// </summary>
    public static Vector3f Scale(Vector3f v, X87Single s) =>
        new(((X87Single)v.X * s).F, ((X87Single)v.Y * s).F, ((X87Single)v.Z * s).F);

    /// <summary>
    /// Exact comparison; negative zero also counts as zero.
    /// </summary>
    public static bool IsZero(Vector3f v) => v.X == 0f && v.Y == 0f && v.Z == 0f;
}
