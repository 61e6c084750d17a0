using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game;

// The engine's Euler-angle conversions, computed in x87 single precision so
// their results match the original's.
public static class EngineEuler
{
    // Builds the rotation matrix for the three Euler angles, column-major.
    public static float[] Rotation(float alpha, float beta, float gamma)
    {
        // Gamma's sine and cosine stay as x87 singles; each product below rounds to float only
        // once, at .F.
        X87Single sinG = X87Single.Sin((X87Single)gamma);
        X87Single cosG = X87Single.Cos((X87Single)gamma);
        float sinB = X87Single.Sin((X87Single)beta).F;
        float cosB = X87Single.Cos((X87Single)beta).F;

        float rt00 = ((X87Single)cosB * cosG).F;
        float rt01 = (-sinG).F;
        float rt02 = ((X87Single)sinB * cosG).F;
        float rt10 = ((X87Single)cosB * sinG).F;
        float rt11 = cosG.F;
        float rt12 = ((X87Single)sinB * sinG).F;
        // The third row needs no product: it is just -sin β and cos β, each already rounded to
        // float.
        float rt20 = -sinB;
        float rt21 = cosB;

        // Alpha rotates the second and third columns: each entry mixes rt01/rt02 or rt11/rt12, so
        // the first column stays rt00, rt10, rt20.
        X87Single sinA = X87Single.Sin((X87Single)alpha);
        X87Single cosA = X87Single.Cos((X87Single)alpha);
        return new[]
        {
            rt00,
            (cosA * (X87Single)rt01 + sinA * (X87Single)rt02).F,
            (cosA * (X87Single)rt02 + -sinA * (X87Single)rt01).F,
            rt10,
            (cosA * (X87Single)rt11 + sinA * (X87Single)rt12).F,
            (cosA * (X87Single)rt12 + -sinA * (X87Single)rt11).F,
            rt20,
            (sinA * (X87Single)rt21).F,
            (cosA * (X87Single)rt21).F,
        };
    }

    // sqrtf(m3*m3 + m0*m0) > 0.0001 ? atan2f(m3, m0) : 0, taken as x87 singles
    // and brought into [0, 2π).
    public static float Gamma(float m0, float m3)
    {
        X87Single length = X87Single.Sqrt((X87Single)m3 * (X87Single)m3 + (X87Single)m0 * (X87Single)m0);
        // Written as !(> 1e-4) so that a NaN length also yields 0 instead of reaching atan2.
        if (!(length.Value > 1e-4)) return 0f;
        // With m0 zero the angle is taken as ±π/2 from the sign of m3; m3 of zero counts as
        // positive.
        X87Single gamma = m0 != 0f
            ? (X87Single)Math.Atan2(m3, m0)
            : ((X87Single)(m3 < 0f ? -1.0 : 1.0)) * (X87Single)(Math.PI / 2.0);
        // Adding 2π maps a result such as -π/2 to 3π/2, keeping gamma in [0, 2π).
        if (gamma.Value < 0.0) gamma += (X87Single)(Math.PI * 2.0);
        return gamma.F;
    }

    // Recovers the three angles from a rotation matrix, choosing the other pair
    // of elements for the first angle when the matrix is near gimbal lock, and
    // maps each angle into [0, 2π). Works in x87 singles throughout.
    public static (float Alpha, float Beta, float Gamma) Angles(IReadOnlyList<float> m)
    {
        ArgumentNullException.ThrowIfNull(m);

        static X87Single Atan2OrQuarter(X87Single y, X87Single x)
        {
            if (x.Value == 0.0)
            {
                return y.Value == 0.0 ? (X87Single)0.0
                                      : (X87Single)(y.Value < 0.0 ? -1.0 : 1.0) * (X87Single)(Math.PI / 2.0);
            }
            return (X87Single)Math.Atan2(y.Value, x.Value);
        }

        static float InRange(X87Single angle)
        {
            return (angle.Value < 0.0 ? angle + (X87Single)(Math.PI * 2.0) : angle).F;
        }

        // The length of (m0, m3) is cos β up to sign; at or below 1e-4 the matrix is near gimbal
        // lock and m7, m8 no longer carry the first angle.
        X87Single length = X87Single.Sqrt((X87Single)m[3] * (X87Single)m[3] + (X87Single)m[0] * (X87Single)m[0]);
        X87Single gamma;
        if (length.Value > 1e-4)
        {
            gamma = Atan2OrQuarter((X87Single)m[7], (X87Single)m[8]);
        }
        else
        {
            // Near gimbal lock the first angle is read from -m5 and m4 instead.
            gamma = Atan2OrQuarter((X87Single)(-m[5]), (X87Single)m[4]);
        }

        // Length is never negative, so beta's atan2 lands in [-π/2, π/2] before InRange.
        X87Single beta = Atan2OrQuarter((X87Single)(-m[6]), length);
        // The third angle comes from Gamma, which repeats the same length test on m0 and m3.
        return (InRange(gamma), InRange(beta), Gamma(m[0], m[3]));
    }
}
