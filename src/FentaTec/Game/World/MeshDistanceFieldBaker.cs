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
    /// Bakes the field of one mesh: a box around the triangles the indices name, padded by two
    /// voxels each way and cut into <paramref name="resolution"/> voxels along each axis. Voxels
    /// near a triangle take their exact distance to it; the rest are reached by the chamfer passes.
    /// A voxel the grid's faces cannot reach without crossing the surface is inside and reads
    /// negative; the band runs to half the box's largest side.
    /// </summary>
    public static MeshDistanceField Bake(ReadOnlySpan<FentaTec.Core.Graphics.Vertex3D> vertices, ReadOnlySpan<ushort> indices,
        int resolution = DefaultResolution)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(resolution, 2);
        var min = new FentaTec.Core.Numerics.Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new FentaTec.Core.Numerics.Vector3f(float.MinValue, float.MinValue, float.MinValue);
        int triangles = 0;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            if (indices[i] >= vertices.Length || indices[i + 1] >= vertices.Length || indices[i + 2] >= vertices.Length) continue;
            for (int k = 0; k < 3; k++)
            {
                var p = vertices[indices[i + k]].Position;
                min = new(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
                max = new(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
            }

            triangles++;
        }

        if (triangles == 0)
        {
            min = max = default;
        }

        // Two voxels of the largest side pad every axis, so a flat mesh still spans a box and its
        // surface never lies on the grid's faces.
        float largest = MathF.Max(max.X - min.X, MathF.Max(max.Y - min.Y, max.Z - min.Z));
        float pad = MathF.Max(largest, 1e-3f) * 2f / resolution;
        var origin = Subtract(min, new(pad, pad, pad));
        var voxel = new FentaTec.Core.Numerics.Vector3f(
            (max.X - min.X + 2f * pad) / resolution,
            (max.Y - min.Y + 2f * pad) / resolution,
            (max.Z - min.Z + 2f * pad) / resolution);
        int size = resolution;
        var distance = new float[size * size * size];
        Array.Fill(distance, float.MaxValue);

        // The exact band: every voxel within a voxel of a triangle's box measures that triangle.
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            if (indices[i] >= vertices.Length || indices[i + 1] >= vertices.Length || indices[i + 2] >= vertices.Length) continue;
            var a = vertices[indices[i]].Position;
            var b = vertices[indices[i + 1]].Position;
            var c = vertices[indices[i + 2]].Position;
            int x0 = Cell(MathF.Min(a.X, MathF.Min(b.X, c.X)), origin.X, voxel.X, size) - 1;
            int x1 = Cell(MathF.Max(a.X, MathF.Max(b.X, c.X)), origin.X, voxel.X, size) + 1;
            int y0 = Cell(MathF.Min(a.Y, MathF.Min(b.Y, c.Y)), origin.Y, voxel.Y, size) - 1;
            int y1 = Cell(MathF.Max(a.Y, MathF.Max(b.Y, c.Y)), origin.Y, voxel.Y, size) + 1;
            int z0 = Cell(MathF.Min(a.Z, MathF.Min(b.Z, c.Z)), origin.Z, voxel.Z, size) - 1;
            int z1 = Cell(MathF.Max(a.Z, MathF.Max(b.Z, c.Z)), origin.Z, voxel.Z, size) + 1;
            for (int z = Math.Max(z0, 0); z <= Math.Min(z1, size - 1); z++)
            for (int y = Math.Max(y0, 0); y <= Math.Min(y1, size - 1); y++)
            for (int x = Math.Max(x0, 0); x <= Math.Min(x1, size - 1); x++)
            {
                var centre = new FentaTec.Core.Numerics.Vector3f(
                    origin.X + (x + 0.5f) * voxel.X, origin.Y + (y + 0.5f) * voxel.Y, origin.Z + (z + 0.5f) * voxel.Z);
                float d = DistanceToTriangle(centre, a, b, c);
                int index = (z * size + y) * size + x;
                if (float.IsFinite(d) && d < distance[index]) distance[index] = d;
            }
        }

        Propagate(distance, size, size, size, voxel);

        // Outside is what the grid's faces reach through voxels clear of the surface; a voxel
        // within half a voxel diagonal of a triangle is the surface and stops the fill.
        float surface = 0.5f * MathF.Sqrt(voxel.X * voxel.X + voxel.Y * voxel.Y + voxel.Z * voxel.Z);
        var outside = new bool[distance.Length];
        var queue = new Queue<int>();
        for (int z = 0; z < size; z++)
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            bool face = x == 0 || y == 0 || z == 0 || x == size - 1 || y == size - 1 || z == size - 1;
            int index = (z * size + y) * size + x;
            if (face && distance[index] > surface)
            {
                outside[index] = true;
                queue.Enqueue(index);
            }
        }

        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            int x = index % size, y = index / size % size, z = index / (size * size);
            foreach (var (dx, dy, dz) in (ReadOnlySpan<(int, int, int)>)[(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)])
            {
                int nx = x + dx, ny = y + dy, nz = z + dz;
                if (nx < 0 || ny < 0 || nz < 0 || nx >= size || ny >= size || nz >= size) continue;
                int next = (nz * size + ny) * size + nx;
                if (outside[next] || distance[next] <= surface) continue;
                outside[next] = true;
                queue.Enqueue(next);
            }
        }

        float range = MathF.Max(largest * 0.5f + pad, pad);
        var bytes = new byte[distance.Length];
        for (int i = 0; i < distance.Length; i++)
        {
            float signed = !outside[i] && distance[i] > surface ? -distance[i] : distance[i];
            bytes[i] = MeshDistanceField.Encode(signed, range);
        }

        return new MeshDistanceField(origin, voxel, size, size, size, range, bytes);
    }

    private static int Cell(float value, float origin, float size, int count)
        => Math.Clamp((int)MathF.Floor((value - origin) / size), 0, count - 1);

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
