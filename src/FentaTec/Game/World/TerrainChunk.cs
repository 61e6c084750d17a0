using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// One terrain chunk in world space, with the offset of the commands that build it.
/// </summary>
/// <param name="Position">Where the chunk sits.</param>
/// <param name="LodExponent">World LOD E; the chunk spans 2^(30-E) units.</param>
/// <param name="Orientation">The chunk's orientation index.</param>
/// <param name="CommandOffset">Offset of the chunk's command block.</param>
public readonly record struct TerrainChunk(
    Vector3d Position, int LodExponent, int Orientation, uint CommandOffset)
{
    /// <summary>
    /// Edge length in world units: 2^(30 - LodExponent).
    /// </summary>
    public int Extent => (1 << 30) >> LodExponent;

    /// <summary>The unit scale at this chunk: 2^(27 - LodExponent) / 3.</summary>
    public double UnitScale => (1 << (27 - LodExponent)) / 3d;

    /// <summary>Whether the terrain heightmap applies at this LOD (finer than 14).</summary>
    public bool AppliesHeightmap => LodExponent > 14;

    /// <summary>
    /// Extent is a plain int: at LOD 0 it is 2^30, and a negative exponent would shift into the
    /// sign bit.
    /// </summary>
    public override string ToString() =>
        $"chunk at {Position} (LOD {LodExponent}, extent {Extent}, orientation {Orientation})";
}
