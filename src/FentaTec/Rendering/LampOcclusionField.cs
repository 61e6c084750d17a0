using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The lamps' occlusion distance field: a stack of clipmap levels, each with its
/// world-space corner, voxel size and range.
/// </summary>
public readonly record struct LampOcclusionField(
    TextureHandle Clipmaps,
    int Levels,
    int Resolution,
    Vector3d Corner0,
    Vector3d Corner1,
    Vector3d Corner2,
    Vector3d Corner3,
    IReadOnlyList<float> VoxelSizes,
    IReadOnlyList<float> Ranges)
{
    /// <summary>The world-space minimum corner of <paramref name="level"/>.</summary>
    public Vector3d CornerOf(int level) => level switch
    {
        0 => Corner0,
        1 => Corner1,
        2 => Corner2,
        _ => Corner3,
    };
}
