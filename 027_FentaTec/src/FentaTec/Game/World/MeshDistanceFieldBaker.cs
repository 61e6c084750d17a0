namespace FentaTec.Game.World;

/// <summary>
/// Bakes a <see cref="MeshDistanceField"/> from a model's own geometry on the CPU, using an
/// exact point-to-triangle distance query and a chamfer propagation over the voxel grid.
/// </summary>
public static class MeshDistanceFieldBaker
{
    /// <summary>Default voxels along each axis.</summary>
    public const int DefaultResolution = 32;

    /// <summary>
    /// Chamfer forward/backward pass propagation through all eight scan-order variants, over
    /// general 3x3x3 neighbours. Cells still unreached afterwards get a large finite distance.
    /// </summary>
    private static void Propagate(float[] distance, int sizeX, int sizeY, int sizeZ, FentaTec.Core.Numerics.Vector3f voxelSize)
    {
        // The eight passes cover every combination of reversed X, Y and Z scan order, so a
        // distance can spread in every diagonal direction and not only along the forward scan.
        for (int pass = 0; pass < 8; pass++)
        {
            bool reverseX = (pass & 1) != 0;
            bool reverseY = (pass & 2) != 0;
            bool reverseZ = (pass & 4) != 0;
            // The update happens in place, so a value lowered earlier in this pass already reaches
            // neighbours visited later in the same pass.
            for (int zIndex = 0; zIndex < sizeZ; zIndex++)
            {
                int z = reverseZ ? sizeZ - 1 - zIndex : zIndex;
                for (int yIndex = 0; yIndex < sizeY; yIndex++)
                {
                    int y = reverseY ? sizeY - 1 - yIndex : yIndex;
                    for (int xIndex = 0; xIndex < sizeX; xIndex++)
                    {
                        int x = reverseX ? sizeX - 1 - xIndex : xIndex;
                        int index = (z * sizeY + y) * sizeX + x;
                        float value = distance[index];
                        for (int dz = -1; dz <= 1; dz++)
                        for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0 && dz == 0) continue;
                            int nx = x + dx, ny = y + dy, nz = z + dz;
                            if (nx < 0 || ny < 0 || nz < 0 || nx >= sizeX || ny >= sizeY || nz >= sizeZ) continue;
                            float neighbour = distance[(nz * sizeY + ny) * sizeX + nx];
                            // float.MaxValue marks a cell no pass has reached yet; skipping it
                            // keeps neighbour + step from overflowing to infinity.
                            if (neighbour == float.MaxValue) continue;
                            // The step is the true world length of the neighbour offset, so voxels
                            // that are not cubes still get correct diagonal steps.
                            float step = MathF.Sqrt(dx * voxelSize.X * dx * voxelSize.X + dy * voxelSize.Y * dy * voxelSize.Y + dz * voxelSize.Z * dz * voxelSize.Z);
                            value = MathF.Min(value, neighbour + step);
                        }
                        distance[index] = value;
                    }
                }
            }
        }

        // Unreached cells are lowered to a quarter of float.MaxValue so later arithmetic on them
        // stays finite.
        for (int i = 0; i < distance.Length; i++) if (distance[i] == float.MaxValue) distance[i] = float.MaxValue / 4f;
    }

    /// <summary>
    /// Closest distance from point <paramref name="p"/> to triangle (<paramref name="a"/>,
    /// <paramref name="b"/>, <paramref name="c"/>) — the standard three-region (vertex/edge/
    /// face) query, returning only the distance rather than the closest point itself.
    /// </summary>
    /// <remarks>
    /// Vertex region tests run first with early exit, per the standard ordering.
    /// </remarks>
    private static float DistanceToTriangle(FentaTec.Core.Numerics.Vector3f p,
        FentaTec.Core.Numerics.Vector3f a, FentaTec.Core.Numerics.Vector3f b, FentaTec.Core.Numerics.Vector3f c)
    {
        var ab = Subtract(b, a);
        var ac = Subtract(c, a);
        var ap = Subtract(p, a);
        float d1 = FentaTec.Core.Numerics.Vector3f.Dot(ab, ap);
        float d2 = FentaTec.Core.Numerics.Vector3f.Dot(ac, ap);
        // Both dot products ≤ 0 put p in the region behind vertex A, so A is the nearest point.
        if (d1 <= 0f && d2 <= 0f) return ap.Length; // vertex A

        var bp = Subtract(p, b);
        float d3 = FentaTec.Core.Numerics.Vector3f.Dot(ab, bp);
        float d4 = FentaTec.Core.Numerics.Vector3f.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return bp.Length; // vertex B

        // vc is a barycentric-style coordinate; its sign together with d1 and d3 tells whether p
        // projects onto edge AB.
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            float v = d1 / (d1 - d3);
            return Subtract(ap, Scale(ab, v)).Length; // edge AB
        }

        var cp = Subtract(p, c);
        float d5 = FentaTec.Core.Numerics.Vector3f.Dot(ab, cp);
        float d6 = FentaTec.Core.Numerics.Vector3f.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return cp.Length; // vertex C

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            float t = d2 / (d2 - d6);
            return Subtract(ap, Scale(ac, t)).Length; // edge AC
        }

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
        {
            float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return Subtract(Subtract(p, b), Scale(Subtract(c, b), w)).Length; // edge BC
        }

        // When the earlier tests fall through, p projects inside the face; a degenerate triangle
        // can make this sum zero and the result non-finite.
        float denom = 1f / (va + vb + vc);
        float vInner = vb * denom;
        float wInner = vc * denom;
        return Subtract(ap, Add(Scale(ab, vInner), Scale(ac, wInner))).Length; // face interior
    }

    private static FentaTec.Core.Numerics.Vector3f Add(FentaTec.Core.Numerics.Vector3f a, FentaTec.Core.Numerics.Vector3f b)
        => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static FentaTec.Core.Numerics.Vector3f Subtract(FentaTec.Core.Numerics.Vector3f a, FentaTec.Core.Numerics.Vector3f b)
        => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static FentaTec.Core.Numerics.Vector3f Scale(FentaTec.Core.Numerics.Vector3f a, float s)
        => new(a.X * s, a.Y * s, a.Z * s);
}
