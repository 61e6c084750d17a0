using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// One level of a scene's occlusion <b>distance field</b> (04-26): where the level sits,
/// the size of its voxels, and how far it reaches.
/// </summary>
public readonly record struct DistanceFieldLevel(Vector3f Origin, float VoxelSize, float Range)
{
}
