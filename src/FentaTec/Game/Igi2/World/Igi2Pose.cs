/*
 * Models a placed rigid frame as a double-precision origin plus nine orientation floats stored row
 * by row, so entry (row, column) sits at index 3 × row + column. The factories and `Attach` build
 * these frames, and `Attach` turns an attachment record into a child frame by composing it with
 * the parent's orientation. The static helpers convert between that nine-float layout, angles,
 * direction vectors, quaternions and `Matrix3f`, and interpolate quaternions. Most arithmetic goes
 * through `X87Single` with a fixed term order; `.F` yields the float result and `.Value` a double.
 * Reordering a sum can change the low bits of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>A placed IGI 2 rigid frame: origin plus row-major orientation.</summary>
public sealed partial class Igi2Pose
{
    /// <summary>
    /// The array is kept as given, so each factory here hands over a newly built array.
    /// </summary>
    private Igi2Pose(Vector3d position, float[] orientation)
    {
        Position = position;
        Orientation = orientation;
    }

    public Vector3d Position { get; }

    /// <summary>The nine row-major orientation floats.</summary>
    public IReadOnlyList<float> Orientation { get; }

    /// <summary>A pose from a position and three rotation angles.</summary>
    public static Igi2Pose FromAngles(Vector3d position, Vector3f angles) =>
        new(position, EngineEuler.Rotation(angles.X, angles.Y, angles.Z));

    /// <summary>A pose from a caller-supplied orientation frame, stored as nine row-major words:
    /// M11 M12 M13 / M21 M22 M23 / M31 M32 M33.</summary>
    public static Igi2Pose FromMatrix(Vector3d position, Matrix3f frame)
    {
        // Index is 3 × row + column. For example, M23 lands at index 5, and `ToMatrix` reads it
        // back from the same slot.
        float[] words =
        {
            frame.M11, frame.M12, frame.M13,
            frame.M21, frame.M22, frame.M23,
            frame.M31, frame.M32, frame.M33,
        };
        return new Igi2Pose(position, words);
    }

    /// <summary>Place a child at an attachment entry.</summary>
    /// <remarks>The child's frame is the record's relative orientation (see
    /// <see cref="Igi2AttachedParts.RelativeOrientation"/>) composed with this orientation, every
    /// term carried out in the engine's x87 precision.</remarks>
    public Igi2Pose Attach(MefAttachment attachment)
    {
        // Names r00…r22 use zero-based row and column, so r01 is M12 of the relative frame.
        Matrix3f r = RelativeOrientation(attachment.Orientation);
        float r00 = r.M11, r01 = r.M12, r02 = r.M13;
        float r10 = r.M21, r11 = r.M22, r12 = r.M23;
        float r20 = r.M31, r21 = r.M32, r22 = r.M33;
        IReadOnlyList<float> p = Orientation;

        // Both helpers take the dot product of one parent row with one column of r. `Lower` sums
        // the same three products in y, z, x order, which can round differently from `Top`.
        float Top(float rx, float ry, float rz) =>
            ((X87Single)rx * (X87Single)p[0] + (X87Single)ry * (X87Single)p[1] + (X87Single)rz * (X87Single)p[2]).F;
        float Lower(int row, float rx, float ry, float rz) =>
            ((X87Single)ry * (X87Single)p[row + 1] + (X87Single)rz * (X87Single)p[row + 2]
                + (X87Single)rx * (X87Single)p[row]).F;

        Vector3f u = attachment.Position;
        X87Single ux = (X87Single)u.X, uy = (X87Single)u.Y, uz = (X87Single)u.Z;
        // The child's offset is rotated by the parent's rows, then added to the parent's origin.
        // With an identity parent at (10,0,0) and offset (1,2,3), the child sits at (11,2,3).
        X87Single vx = (X87Single)p[0] * ux + (X87Single)p[1] * uy + (X87Single)p[2] * uz;
        X87Single vy = (X87Single)p[4] * uy + (X87Single)p[5] * uz + (X87Single)p[3] * ux;
        X87Single vz = (X87Single)p[7] * uy + (X87Single)p[8] * uz + (X87Single)p[6] * ux;
        var position = new Vector3d(
            (vx + (X87Single)Position.X).Value,
            (vy + (X87Single)Position.Y).Value,
            (vz + (X87Single)Position.Z).Value);

        // Entry (i, j) is parent row i dotted with column j of r, so the child frame is parent ×
        // relative. With an identity parent, the child takes r unchanged.
        float[] orientation =
        {
            Top(r00, r10, r20), Top(r01, r11, r21), Top(r02, r12, r22),
            Lower(3, r00, r10, r20), Lower(3, r01, r11, r21), Lower(3, r02, r12, r22),
            Lower(6, r00, r10, r20), Lower(6, r01, r11, r21), Lower(6, r02, r12, r22),
        };
        return new Igi2Pose(position, orientation);
    }

    /// <summary>The relative frame for an attachment record.</summary>
    public static Matrix3f RelativeOrientation(Matrix3f record) =>
        Igi2AttachedParts.RelativeOrientation(record);

    /// <summary>The yaw angle of a heading in the XY plane.</summary>
    public static float Gamma(float m0, float m3) => EngineEuler.Gamma(m0, m3);

    /// <summary>Recover the three angles from a nine-word rotation.</summary>
    public static (float X, float Y, float Z) Angles(IReadOnlyList<float> m) =>
        EngineEuler.Angles(m);

    /// <summary>Rotate a nine-word rotation by a yaw angle.</summary>
    public static float[] RotateGamma(IReadOnlyList<float> m, float angle)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Sine and cosine are taken once and shared by all three rows.
        X87Single s2 = X87Single.Sin((X87Single)angle);
        X87Single c2 = X87Single.Cos((X87Single)angle);
        X87Single negatedS2 = -s2;
        var n = new float[9];
        for (int i = 0; i < 3; i++)
        {
            X87Single yaw0 = (X87Single)m[i * 3], yaw1 = (X87Single)m[i * 3 + 1], yaw2 = (X87Single)m[i * 3 + 2]; // yaw row i
            // The zero-weighted products add nothing for finite inputs, but an infinite or NaN
            // third component still turns the first two outputs into NaN.
            X87Single sum = yaw2 * (X87Single)0f;
            // Each row is multiplied by [[c,−s,0],[s,c,0],[0,0,1]], and the third entry is kept.
            // With angle π/2, the row (1,0,0) becomes about (0,−1,0).
            n[i * 3] = (c2 * yaw0 + s2 * yaw1 + sum).F;
            n[i * 3 + 1] = (negatedS2 * yaw0 + c2 * yaw1 + sum).F;
            n[i * 3 + 2] = ((yaw0 + yaw1) * (X87Single)0f + yaw2).F;
        }
        return n;
    }

    /// <summary>The yaw angle of a direction vector.</summary>
    public static float DirectionGamma(Vector3f direction) =>
        direction.X == 0.0f ? 0.0f : X87Single.Atan2((X87Single)direction.Y, (X87Single)direction.X).F;

    /// <summary>The angle between two vectors.</summary>
    public static float Angle(Vector3f a, Vector3f b)
    {
        // Either vector being all zeros gives 0 rather than dividing by a zero length.
        if (a.X == 0.0f && a.Y == 0.0f && a.Z == 0.0f || b.X == 0.0f && b.Y == 0.0f && b.Z == 0.0f)
        {
            return 0.0f;
        }
        X87Single dot = (X87Single)a.Z * (X87Single)b.Z + (X87Single)a.Y * (X87Single)b.Y
            + (X87Single)a.X * (X87Single)b.X;
        X87Single lengths =
            X87Single.Sqrt((X87Single)a.X * (X87Single)a.X + (X87Single)a.Y * (X87Single)a.Y + (X87Single)a.Z * (X87Single)a.Z)
            * X87Single.Sqrt((X87Single)b.X * (X87Single)b.X + (X87Single)b.Y * (X87Single)b.Y + (X87Single)b.Z * (X87Single)b.Z);
        // Taking the cosine as a double keeps one rounding before the range checks.
        double cosine = (dot / lengths).Value;
        if (cosine >= 1.0)
        {
            return 0.0f;
        }
        // The negated test also sends NaN to π, since every comparison with NaN is false.
        if (!(cosine > -1.0))
        {
            return 3.1415927f;
        }
        // For example, (1,0,0) and (0,1,0) give a dot of 0, and so π/2.
        return (float)Math.Acos(cosine);
    }

    /// <summary>
    /// Returns the angle from the +y axis to (x, y), negative when x is positive. (0,1) gives 0,
    /// (0,−1) gives π, and (1,0) gives −π/2.
    /// </summary>
    public static float CalcGamma(double x, double y)
    {
        if (x == 0 && y == 0)
        {
            return 0.0f;
        }
        X87Single inverse = (X87Single)1d / X87Single.Sqrt((X87Single)y * (X87Single)y + (X87Single)x * (X87Single)x);
        X87Single sine = (X87Single)x * inverse;
        float gamma = Acos(((X87Single)y * inverse).F);
        // The sign comes from the sine term, so an x of exactly zero keeps the positive acos
        // result.
        return sine.Value > 0.0 ? -gamma : gamma;
    }

    /// <summary>
    /// Returns the angle of (y, z) measured from +y, signed by z. For example, (0,−2) gives −π/2
    /// and (1,0) gives 0.
    /// </summary>
    public static float CalcAlpha(double y, double z)
    {
        if (y == 0 && z == 0)
        {
            return 0.0f;
        }
        X87Single inverse = (X87Single)1d / X87Single.Sqrt((X87Single)y * (X87Single)y + (X87Single)z * (X87Single)z);
        float alpha = Acos(((X87Single)y * inverse).F);
        // A z of exactly zero yields the unsigned angle.
        return (inverse * (X87Single)z).Value < 0.0 ? -alpha : alpha;
    }

    /// <summary>A matrix from a direction vector.</summary>
    public static float[] FromDirection(Vector3f y)
    {
        // The given vector becomes the middle column (indices 1, 4, 7) without being normalised.
        // The other two columns are built from cross products so that all three are mutually
        // perpendicular.
        float mX = y.X, mY = y.Y, mZ = y.Z;
        X87Single r21 = (X87Single)mZ * (X87Single)0d;
        float r0, r1, r2, r3, r4, r7;
        // Near ±z, crossing with the z axis would collapse towards zero, so this branch crosses
        // with the x axis instead.
        if (Math.Abs(mZ) > 0.949999988079071)
        {
            X87Single m00 = (X87Single)mX * (X87Single)0d;
            // These three values form the third column, the x axis crossed with the given vector
            // (0, −mZ, mY), scaled to unit length below.
            r1 = (r21 - (X87Single)mY * (X87Single)0d).F;
            r3 = (-((X87Single)mZ - m00)).F;
            r4 = ((X87Single)mY - m00).F;
            if (r1 != 0.0f || r3 != 0.0f || r4 != 0.0f)
            {
                X87Single inverse = (X87Single)1d / X87Single.Sqrt(
                    (X87Single)r3 * (X87Single)r3 + (X87Single)r4 * (X87Single)r4 + (X87Single)r1 * (X87Single)r1);
                r1 = ((X87Single)r1 * inverse).F;
                r3 = ((X87Single)r3 * inverse).F;
                r4 = ((X87Single)r4 * inverse).F;
            }
            // The first column is the given vector crossed with the third column.
            r0 = ((X87Single)mY * (X87Single)r4 - (X87Single)mZ * (X87Single)r3).F;
            r2 = (-((X87Single)mX * (X87Single)r4 - (X87Single)mZ * (X87Single)r1)).F;
            r7 = ((X87Single)mX * (X87Single)r3 - (X87Single)mY * (X87Single)r1).F;
            // Normalises the third axis in place. It is a no-op when all three values are zero.
            Normalise(ref r0, ref r2, ref r7);
        }
        else
        {
            // The first column is the given vector crossed with the z axis, (mY, −mX, 0). An
            // all-zero input leaves it zero, and `Normalise` then returns early.
            r0 = ((X87Single)mY - r21).F;
            r2 = (-((X87Single)mX - r21)).F;
            r7 = ((X87Single)mX * (X87Single)0d - (X87Single)mY * (X87Single)0d).F;
            Normalise(ref r0, ref r2, ref r7);

            // The third column is the first column crossed with the given vector. For example,
            // (0,1,0) yields the identity, apart from signed zeros.
            r1 = ((X87Single)mZ * (X87Single)r2 - (X87Single)mY * (X87Single)r7).F;
            r3 = (-((X87Single)mZ * (X87Single)r0 - (X87Single)mX * (X87Single)r7)).F;
            r4 = ((X87Single)mY * (X87Single)r0 - (X87Single)mX * (X87Single)r2).F;
            if (r1 != 0.0f || r3 != 0.0f || r4 != 0.0f)
            {
                X87Single inverse = (X87Single)1d / X87Single.Sqrt(
                    (X87Single)r1 * (X87Single)r1 + (X87Single)r3 * (X87Single)r3 + (X87Single)r4 * (X87Single)r4);
                r1 = ((X87Single)r1 * inverse).F;
                r3 = ((X87Single)r3 * inverse).F;
                r4 = ((X87Single)r4 * inverse).F;
            }
        }
        // Columns are scattered back into row-major order. A zero input returns nine zeros.
        return new[] { r0, mX, r1, r2, mY, r3, r7, mZ, r4 };
    }

    private static readonly X87Single AcosEdge;
    private static readonly X87Single AcosA;
    private static readonly X87Single AcosB;
    private static readonly X87Single AcosC;
    private static readonly X87Single AcosD;
    private static readonly X87Single AcosE;
    private static readonly X87Single AcosPi;
    private static readonly X87Single AcosHalfPi;

    /// <summary>
    /// Evaluates √t times a quadratic over a cubic in t, built from the `Acos*` coefficients, with
    /// t² shared by both.
    /// </summary>
    private static X87Single AcosTail(X87Single t)
    {
        X87Single t2 = t * t;
        X87Single numerator = X87Single.Sqrt(t) * (t * AcosA - t2 * AcosB - AcosC);
        X87Single denominator = t2 * t - t2 * AcosD + t * AcosE - AcosC;
        return numerator / denominator;
    }

    /// <summary>
    /// Each output is a signed 2×2 cofactor divided by the determinant, which gives the transpose
    /// of the inverse. For an orthonormal rotation, this returns the input. For example, the
    /// identity maps to itself.
    /// </summary>
    public static float[] InverseTranspose(IReadOnlyList<float> m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Unlike the other cofactor products, mj stays at extended precision rather than being
        // rounded to float.
        X87Single mj = (X87Single)m[3] * (X87Single)m[7];
        float mt = ((X87Single)m[6] * (X87Single)m[5]).F;
        float mu = ((X87Single)m[8] * (X87Single)m[4]).F;
        float mv = ((X87Single)m[5] * (X87Single)m[7]).F;
        float ml = ((X87Single)m[8] * (X87Single)m[3]).F;
        float mz = ((X87Single)m[6] * (X87Single)m[4]).F;
        // The determinant is expanded along the first row: m0·(m4m8 − m5m7) + m1·(m5m6 − m3m8) +
        // m2·(m3m7 − m4m6).
        X87Single det = (X87Single)mu * (X87Single)m[0] + mj * (X87Single)m[2] + (X87Single)mt * (X87Single)m[1]
            - (X87Single)mv * (X87Single)m[0] - (X87Single)ml * (X87Single)m[1] - (X87Single)mz * (X87Single)m[2];
        // The reciprocal is formed once and multiplied into all nine cofactors.
        X87Single denom = (X87Single)1d / det;
        X87Single t00 = ((X87Single)mu - (X87Single)mv) * denom;
        X87Single t01 = -(((X87Single)ml - (X87Single)mt) * denom);
        X87Single t02 = (mj - (X87Single)mz) * denom;
        X87Single t10 = -(((X87Single)m[8] * (X87Single)m[1] - (X87Single)m[2] * (X87Single)m[7]) * denom);
        X87Single t11 = ((X87Single)m[8] * (X87Single)m[0] - (X87Single)m[6] * (X87Single)m[2]) * denom;
        X87Single t12 = -(((X87Single)m[0] * (X87Single)m[7] - (X87Single)m[6] * (X87Single)m[1]) * denom);
        X87Single t20 = ((X87Single)m[5] * (X87Single)m[1] - (X87Single)m[2] * (X87Single)m[4]) * denom;
        X87Single t21 = -(((X87Single)m[5] * (X87Single)m[0] - (X87Single)m[3] * (X87Single)m[2]) * denom);
        X87Single t22 = ((X87Single)m[4] * (X87Single)m[0] - (X87Single)m[3] * (X87Single)m[1]) * denom;
        return new[] { t00.F, t01.F, t02.F, t10.F, t11.F, t12.F, t20.F, t21.F, t22.F };
    }

    private static readonly float SlerpStraight;
    private static readonly float SlerpAcos0;
    private static readonly float SlerpAcos1;
    private static readonly float SlerpAcos2;
    private static readonly float SlerpAcos3;

    static Igi2Pose()
    {
        // Dots above this are blended linearly: the arc is too short for the sine weights.
        SlerpStraight = 0.999f;
        // The cubic of the acos approximation acos(x) ~ sqrt(1 - x) (a0 + a1 x + a2 x^2 + a3 x^3)
        // on 0..1, whose error stays under 7e-5 radians.
        SlerpAcos0 = -0.0187293f;
        SlerpAcos1 = 0.0742610f;
        SlerpAcos2 = 0.2121144f;
        SlerpAcos3 = 1.5707288f;
    }

    /// <summary>
    /// The angle, 0 to pi, whose cosine is <paramref name="cosine"/>; a cosine rounded past 1 or
    /// -1 gives 0 or pi, and NaN gives pi.
    /// </summary>
    public static float Acos(float cosine)
    {
        if (cosine >= 1f)
        {
            return 0f;
        }
        if (!(cosine > -1f))
        {
            return 3.1415927f;
        }
        return (float)Math.Acos(cosine);
    }

    /// <summary>Spherical interpolation between two quaternions, with linear early-outs for nearly
    /// equal and nearly opposite inputs.</summary>
    public static Quaternion32 Slerp(Quaternion32 from, Quaternion32 to, float t)
    {
        // The four-term dot product measures how far apart the two quaternions are.
        X87Single product = (X87Single)from.X * (X87Single)to.X + (X87Single)from.Z * (X87Single)to.Z
            + (X87Single)from.Y * (X87Single)to.Y + (X87Single)to.W * (X87Single)from.W;
        float dot = product.F;
        X87Single weightTo = (X87Single)t;
        X87Single weightFrom = (X87Single)1f - weightTo;
        // The near-equal test reads the extended product, while the near-opposite test below reads
        // the float-rounded dot. The linear results are not renormalised.
        if (product.Value > SlerpStraight)
        {
            return new Quaternion32(
                (weightTo * (X87Single)to.X + weightFrom * (X87Single)from.X).F,
                (weightFrom * (X87Single)from.Y + weightTo * (X87Single)to.Y).F,
                (weightFrom * (X87Single)from.Z + weightTo * (X87Single)to.Z).F,
                (weightFrom * (X87Single)from.W + weightTo * (X87Single)to.W).F);
        }
        // When nearly opposite, the blend moves towards −to, which stands for the same rotation as
        // to.
        if (dot < -SlerpStraight)
        {
            return new Quaternion32(
                (weightFrom * (X87Single)from.X - weightTo * (X87Single)to.X).F,
                (weightFrom * (X87Single)from.Y - weightTo * (X87Single)to.Y).F,
                (weightFrom * (X87Single)from.Z - weightTo * (X87Single)to.Z).F,
                (weightFrom * (X87Single)from.W - weightTo * (X87Single)to.W).F);
        }
        // The arc is taken on |dot|, and the sign is later applied to the from term. This gives
        // the negated form of the result, which is the same rotation.
        bool negative = dot < 0.0f;
        X87Single magnitude = negative ? -(X87Single)dot : (X87Single)dot;
        // This arc stands in for acos(|dot|) using the cubic from the static constructor.
        X87Single omega = X87Single.Sqrt((X87Single)1f - magnitude)
            * (((magnitude * (X87Single)SlerpAcos0 + (X87Single)SlerpAcos1) * magnitude - (X87Single)SlerpAcos2)
                * magnitude + (X87Single)SlerpAcos3);
        // At t = 0, fromScale is sin ω and toScale is 0, so the result is from, or −from when the
        // dot is negative.
        X87Single fromScale = X87Single.Sin(weightFrom * omega);
        if (negative)
        {
            fromScale = -fromScale;
        }
        X87Single toScale = X87Single.Sin(omega * weightTo);
        X87Single inverseSin = (X87Single)1f / X87Single.Sin(omega);
        return new Quaternion32(
            ((fromScale * (X87Single)from.X + toScale * (X87Single)to.X) * inverseSin).F,
            ((fromScale * (X87Single)from.Y + toScale * (X87Single)to.Y) * inverseSin).F,
            ((fromScale * (X87Single)from.Z + toScale * (X87Single)to.Z) * inverseSin).F,
            ((toScale * (X87Single)to.W + fromScale * (X87Single)from.W) * inverseSin).F);
    }

    /// <summary>
    /// The unit quaternion of a row-major rotation, the inverse of <see cref="QuaternionRotation"/>:
    /// taken from the trace when it is positive, otherwise from the largest diagonal term, so the
    /// divisor never nears zero.
    /// </summary>
    public static Quaternion32 ToQuaternion(IReadOnlyList<float> m)
    {
        ArgumentNullException.ThrowIfNull(m);
        float m00 = m[0], m01 = m[1], m02 = m[2];
        float m10 = m[3], m11 = m[4], m12 = m[5];
        float m20 = m[6], m21 = m[7], m22 = m[8];
        // For the identity, the trace is 3, so s = √4 × 2 = 4, giving w = 1 and x = y = z = 0.
        float trace = m00 + m11 + m22;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion32((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
        }
        // For a half turn about x, diag(1, −1, −1), s = √4 × 2 = 4, giving x = 1 and the other
        // components 0.
        if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            return new Quaternion32(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            return new Quaternion32((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        float t = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
        return new Quaternion32((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
    }

    /// <summary>
    /// Flattens `QuaternionRotation` row by row into the nine-float layout.
    /// </summary>
    public static float[] FromQuaternion(Quaternion32 q)
    {
        Matrix3f m = QuaternionRotation(q);
        return new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 };
    }

    /// <summary>The rotation matrix of a quaternion, every term carried out separately in the
    /// engine's x87 precision.</summary>
    public static Matrix3f QuaternionRotation(Quaternion32 q)
    {
        // Each pair product is doubled by self-addition rather than by multiplying by two.
        static X87Single Twice(X87Single r, X87Single s) { X87Single p = r * s; return p + p; }
        X87Single x = (X87Single)q.X, y = (X87Single)q.Y, z = (X87Single)q.Z, w = (X87Single)q.W;
        var xx = Twice(x, x); var xy = Twice(y, x); var xz = Twice(z, x); var xw = Twice(w, x);
        var yy = Twice(y, y); var yz = Twice(z, y); var yw = Twice(w, y);
        var zz = Twice(z, z); var zw = Twice(w, z);
        // The input is not normalised, so a non-unit q gives a scaled, non-orthonormal matrix.
        // (0,0,0,1) gives the identity.
        return new Matrix3f(
            ((X87Single)1f - yy - zz).F, (xy - zw).F, (yw + xz).F,
            (zw + xy).F, ((X87Single)1f - xx - zz).F, (yz - xw).F,
            (xz - yw).F, (yz + xw).F, ((X87Single)1f - xx - yy).F);
    }

    /// <summary>
    /// Reverses the layout used by `FromMatrix`, reading index 3 × row + column back into each
    /// element.
    /// </summary>
    public Matrix3f ToMatrix()
    {
        IReadOnlyList<float> m = Orientation;
        return new Matrix3f(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
    }

    /// <summary>The orientation as fresh nine floats, safe to hand to a frame draw that rewrites
    /// the array in place.</summary>
    public float[] ToArray() => Orientation.ToArray();

    /// <summary>
    /// Scales the vector to unit length. For example, (3,0,4) becomes (0.6,0,0.8).
    /// </summary>
    internal static void Normalise(ref float x, ref float y, ref float z)
    {
        if (x == 0.0f && y == 0.0f && z == 0.0f)
        {
            return;
        }
        X87Single length = X87Single.Sqrt((X87Single)x * (X87Single)x + (X87Single)y * (X87Single)y + (X87Single)z * (X87Single)z);
        // The reciprocal is recomputed for each component, and z uses a different operand order,
        // so its rounding may differ slightly.
        x = ((X87Single)x * ((X87Single)1d / length)).F;
        y = ((X87Single)y * ((X87Single)1d / length)).F;
        z = ((X87Single)1d / length * (X87Single)z).F;
    }
}
