using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The part of a projection the shaders need to turn depth back into view space: the
/// projection's X and Y scales (<c>M11</c> and <c>M22</c>) with its near and far planes.
/// </summary>
public readonly record struct DepthUnprojection(float XScale, float YScale, float Near, float Far)
{
    /// <summary>Reads it out of the projection the caller rendered with.</summary>
    public static DepthUnprojection From(in Matrix4f projection, float near, float far)
    {
        // Only the diagonal scales are kept, so a projection with off-centre or skew terms loses
        // them; near and far come from the caller, not the matrix.
        return new DepthUnprojection(projection.M11, projection.M22, near, far);
    }
}
