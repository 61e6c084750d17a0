namespace FentaTec.Game.World;

using System.Numerics;
using FentaTec.Core.Numerics;

/// <summary>Native IGI.EXE orientation and spatial transforms.</summary>
public static class RetailOrientation
{
    /// <summary>
    /// Builds the native single-precision rotation matrix for the given Euler angles.
    /// Rows follow the executable's row-major layout.
    /// </summary>
    public static float[] Euler(float alpha, float beta, float gamma)
    {
        var m = new float[9];
        // The matrix layout is filled by the plane body's Euler routine, so both share one
        // convention.
        RetailPlaneBody.Euler(m, alpha, beta, gamma);
        return m;
    }

    /// <summary>Builds <see cref="Euler"/> and wraps its row-major values in a matrix.</summary>
    public static Matrix3f EulerMatrix(float alpha, float beta, float gamma) =>
        ToMatrix(Euler(alpha, beta, gamma));

    /// <summary>Wraps a native <c>RRotateMatrix</c> value without converting its layout.</summary>
    public static Matrix3f ToMatrix(float[] m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
    }
}
