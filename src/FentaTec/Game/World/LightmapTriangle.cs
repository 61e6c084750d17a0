using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// A single scene triangle, narrowed to what the second-bounce step reads:
/// where it is, which lightmap target it bakes into, its lightmap UVs and its
/// diffuse multiplier.
/// </summary>
public readonly record struct LightmapTriangle(
    Vector3d A,
    Vector3d B,
    Vector3d C,
    int Target,
    float U0,
    float V0,
    float U1,
    float V1,
    float U2,
    float V2,
    Vector3f Albedo);
