using FentaTec.Core.Numerics;
using static System.Math;

namespace FentaTec.Game.Igi2.Physics;

/// <summary>
/// x87 distance helpers for double-precision vectors.
/// </summary>
public static class Igi2Real64x3
{
    /// <summary>x87 squared difference, summed in the order z, y, x.</summary>
    public static X87Single DistanceSquared(Vector3d a, Vector3d b)
    {
        // Each axis difference is formed at single precision before squaring.
        X87Single x = (X87Single)a.X - (X87Single)b.X;
        X87Single y = (X87Single)a.Y - (X87Single)b.Y;
        X87Single z = (X87Single)a.Z - (X87Single)b.Z;
        // The sum order z, y, x is kept on purpose, since rounding at single precision depends on
        // it.
        return z * z + y * y + x * x;
    }

    /// <summary>x87 square root of <see cref="DistanceSquared"/>.</summary>
    public static X87Single Distance(Vector3d a, Vector3d b) =>
        X87Single.Sqrt(DistanceSquared(a, b));
}
