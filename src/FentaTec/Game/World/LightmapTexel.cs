using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One texel of a rasterised lightmap chart: the world-space sample location, the authored
/// face normal, and whether any rasterised triangle covered it.
/// </summary>
public readonly record struct LightmapTexel(Vector3d WorldPosition, Vector3f Normal, bool IsCovered);
