using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>The human AI's own math helpers, distinct from the engine's panic-checked <c>Utils</c>.</summary>
public static class Igi2AiMath
{
    /// <summary>
    /// <c>AI::getDistance</c> (<c>sub_44A870</c>): the x87 distance, returned as a C float
    /// (the function's float return; the remaining stack state is emulated by returning the
    /// demoted float).
    /// </summary>
    public static float Distance(Vector3d a, Vector3d b) => DistanceInRegister(a, b).F;

    /// <summary>
    /// The same distance before the float return is stored: the compiler keeps the x87
    /// register value and branches on it without demoting when this long-precision constant
    /// distance is compared against a body-noise sample.
    /// </summary>
    public static X87Single DistanceInRegister(Vector3d a, Vector3d b)
    {
        // dx and dy are demoted to float before squaring while dz stays in register precision;
        // this mixed rounding reproduces the original results.
        float dx = ((X87Single)a.X - (X87Single)b.X).F;
        float dy = ((X87Single)a.Y - (X87Single)b.Y).F;
        X87Single dz = (X87Single)a.Z - (X87Single)b.Z;
        // Returning X87Single lets callers compare the undemoted value, which can differ from the
        // float Distance returns.
        return X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy + dz * dz);
    }
}
