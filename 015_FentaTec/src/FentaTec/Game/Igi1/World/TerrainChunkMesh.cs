using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

public static class TerrainChunkMesh
{
    public const int MaximumVertices = 256;
    public const int StepsPerTile = 256;
    public const int StepShiftBase = 23;

    private readonly record struct ChunkProjection(int Tile, double OriginU, double OriginV, double OriginW, double Rate);

    private readonly record struct Source(int A, int B, int C, double WA, double WB, double WC);

    private sealed record Refinement(
        Source[] Sources,
        Vector3d[] Offsets,
        Vector3d[] Morphs,
        Vector3f[] Normals,
        float[] NormalWeights,
        ushort[] Triangles);

    private struct EdgeState
    {
        public int n;
        public Dictionary<(int lo, int hi, int step), int> edges;
        public List<Source> sources;
    }

    private static void CopySurfaceNormals(Vertex3D[] vertices, int fromBase, int toBase, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Vertex3D v = vertices[toBase + i];
            // Only SurfaceNormal is copied across. The other fields of the target vertex are kept,
            // and both ranges must hold count vertices.
            vertices[toBase + i] = new Vertex3D(v.Position, v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV, v.Colour, vertices[fromBase + i].SurfaceNormal);
        }
    }

    private static (double U, double V) ProjectVertex(in ChunkProjection projection, in Vector3d offset, int axis, int orientation)
    {
        if (axis == 0)
        {
            return (offset.X * projection.Rate + projection.OriginU, offset.Y * projection.Rate + projection.OriginV);
        }

        // For side axes, the horizontal coordinate takes Y when orientation bit 0 differs from the
        // axis parity, otherwise X. Height always maps to W.
        bool xFollowsV = (((orientation & 1) ^ axis) & 1) != 0;
        double horizontal = xFollowsV ? offset.Y * projection.Rate + projection.OriginV : offset.X * projection.Rate + projection.OriginU;
        return (horizontal, offset.Z * projection.Rate + projection.OriginW);
    }

    private static void Unpack(in TerrainChunk chunk, in TerrainCommandBlock block, TerrainSurface surface, in TerrainHeightBinding heights,
        Span<Vector3d> offsets, Span<Vector3d> morphs, Span<int> materials)
    {
        double unit = chunk.UnitScale;
        int orientation = chunk.Orientation;
        // The INMAP only shapes the leaf lattice, and only once the hierarchical terrain processes are active.
        bool surfaced = heights.IsBound && chunk.LodExponent >= 14;
        bool baseSurfaced = surfaced && chunk.AppliesHeightmap;
        for (int j = 0; j < offsets.Length; j++)
        {
            TerrainPackedVertex v = block.Vertex(j);
            (int ox, int oy) = TerrainOrientation.Transform(orientation, v.X, v.Y);
            double ou = ox * unit, ov = oy * unit;
            double ow = v.Z * unit;
            double worldX = chunk.Position.X + ou;
            double worldY = chunk.Position.Y + ov;

            bool added = j >= block.BaseVertexCount;
            double extra = 0;
            if (surfaced)
            {
                double height = heights.Sample(worldX, worldY);
                ow += height;
                // Base vertices of a chunk that does not apply the heightmap get the opposite
                // morph, so morphing cancels the sampled height.
                if (!added && !baseSurfaced)
                {
                    extra = -height;
                }
            }

            offsets[j] = new Vector3d(ou, ov, ow);
            morphs[j] = new Vector3d(0, 0, extra);
            materials[j] = surface.MaterialAt(worldX, worldY);
        }

        // Runs after the first loop so every base vertex already has its final offset and morph.
        // Each added vertex then morphs toward where its source base vertex ends up.
        for (int j = block.BaseVertexCount; j < offsets.Length; j++)
        {
            int source = block.Vertex(j).MorphSource;
            // Sources that are not base vertices, or lie past the unpacked range, keep the morph
            // set in the first loop.
            if (source < block.BaseVertexCount && source < offsets.Length)
            {
                // igimain VB_ParsTerVertexs runs after the morph copy and simply overwrites any resolved value.
                morphs[j] = new Vector3d(
                    offsets[source].X + morphs[source].X - offsets[j].X,
                    offsets[source].Y + morphs[source].Y - offsets[j].Y,
                    offsets[source].Z + morphs[source].Z - offsets[j].Z);
            }
        }
    }

    private static int ReadTriangles(in TerrainCommandBlock block, int vertexCount, int orientation, ushort[] destination)
    {
        int count = 0;
        // Orientation bit 2 mirrors the lattice, so I1 and I2 are swapped to keep the winding
        // consistent.
        bool flips = (orientation & 4) != 0;
        for (int t = 0; t < block.TriangleCount; t++)
        {
            TerrainTriangle triangle = block.Triangle(t);
            // Triangles that refer to any vertex outside the unpacked range are dropped, so the
            // returned count can be below 3 * TriangleCount.
            if (triangle.I0 >= vertexCount || triangle.I1 >= vertexCount || triangle.I2 >= vertexCount)
            {
                continue;
            }

            destination[count++] = (ushort)triangle.I0;
            destination[count++] = (ushort)(flips ? triangle.I2 : triangle.I1);
            destination[count++] = (ushort)(flips ? triangle.I1 : triangle.I2);
        }
        return count;
    }

    private static int OrderMaterials(TerrainSurface surface, ReadOnlySpan<int> materials, int[] destination)
    {
        int count = 0;
        foreach (int material in materials)
        {
            bool present = false;
            for (int i = 0; i < count; i++)
            {
                if (destination[i] == material)
                {
                    present = true;
                    break;
                }
            }
            // Materials beyond the destination capacity are silently dropped. Duplicates keep
            // their first position.
            if (!present && count < destination.Length)
            {
                destination[count++] = material;
            }
        }

        // The terrain renders front to back, so the most recently parsed surface is the one left visible.
        for (int i = 1; i < count; i++)
        {
            int material = destination[i];
            int rank = LayerRank(surface, material);
            int j = i - 1;
            // Insertion sort by descending layer index, which is stable for equal ranks. Materials
            // not in Layers rank int.MaxValue and so sort first.
            while (j >= 0 && LayerRank(surface, destination[j]) < rank)
            {
                destination[j + 1] = destination[j];
                j--;
            }
            destination[j + 1] = material;
        }
        return count;
    }

    private static int LayerRank(TerrainSurface surface, int material)
    {
        for (int i = 0; i < surface.Layers.Length; i++)
        {
            if (surface.Layers[i].MaterialId == material)
            {
                return i;
            }
        }
        // Unknown materials rank above all known layers.
        return int.MaxValue;
    }

    private static int EdgeVertex(int from, int to, int step, ref EdgeState state)
    {
        int lo = Math.Min(from, to);
        int hi = Math.Max(from, to);
        // Measures the step from the lower index, so the same edge walked in either direction maps
        // to one key and one shared vertex.
        int along = from == lo ? step : state.n - step;
        if (!state.edges.TryGetValue((lo, hi, along), out int index))
        {
            index = state.sources.Count;
            // C repeats B with weight 0, so Blend works for an edge point with only two real
            // contributors. Step 1 of n = 4 gives weights 0.75 and 0.25.
            state.sources.Add(new Source(lo, hi, hi, (double)(state.n - along) / state.n, (double)along / state.n, 0));
            state.edges[(lo, hi, along)] = index;
        }
        return index;
    }

    private static ChunkProjection Project(in TerrainChunk chunk, TerrainSurface surface, int materialId, bool detail)
    {
        if (!surface.TryGetMaterial(materialId, out TerrainMaterial? material) || material == null)
        {
            return default;
        }

        int lod = Math.Clamp(chunk.LodExponent, 0, 31);
        TerrainMaterialBand band = material.Band(lod);
        float scale = detail ? band.Scale1 : band.Scale0;
        int tileMap = detail ? band.TileMap1 : band.TileMap0;
        // Each LOD level and the detail layer halve the step size by shifting one less. LOD 14
        // gives 9 for base and 8 for detail. Outside 0..31 the shift would be undefined, so a
        // default projection is returned.
        int shift = StepShiftBase - lod - (detail ? 1 : 0);
        if (shift < 0 || shift > 31)
        {
            return default;
        }

        int uSteps = Steps(scale, chunk.Position.X, shift);
        int vSteps = Steps(scale, chunk.Position.Y, shift);
        int wSteps = Steps(scale, chunk.Position.Z, shift);

        int tile = 0;
        if (surface.Terrain.TileMaps.TryGetValue(tileMap, out TerrainTileMap? map) && map != null)
        {
            // Bits 8 to 10 of the step counts pick the tile cell, so the map is indexed 0..7 on
            // each axis. Steps 0x3A5 give cell 3.
            tile = map.Tile((uSteps & 2047) >> 8, (vSteps & 2047) >> 8);
            if (surface.Terrain.Tiles?.TileCount is int tileCount and > 0 && tile >= tileCount)
            {
                tile %= tileCount;
            }
        }

        // Detail layers get the full scale per extent and base layers get half. Scale 4 over
        // extent 64 gives 0.0625 for detail and 0.03125 for base.
        double rate = detail ? (double)scale / chunk.Extent : scale * 0.5 / chunk.Extent;
        // The low 8 bits of each step count become a fractional origin in (0, 1]. Steps 0 give
        // 1/256 and steps 255 give exactly 1.0.
        return new ChunkProjection(tile, ((uSteps & 255) + 1.0) / 256.0, ((vSteps & 255) + 1.0) / 256.0, ((wSteps & 255) + 1.0) / 256.0, rate);
    }

    // Integer conversion of the integer -> float -> integer round trip performed in igimain.
    private static int Steps(float scale, double world, int shift)
    {
        // Truncates scale * world toward zero through a 64-bit integer, then keeps only the low 32
        // bits before the arithmetic shift. For example, scale 2, world 1000.7 and shift 3 give
        // 2001 >> 3 = 250.
        return (int)((long)(scale * world)) >> shift;
    }

    private static void StoreCorner(double[] corners, int count, int i, double u, double v, double mu, double mv, double c0, double c1)
    {
        corners[i] = u;
        corners[count + i] = v;
        corners[2 * count + i] = mu;
        corners[3 * count + i] = mv;
        corners[4 * count + i] = c0;
        corners[5 * count + i] = c1;
    }

    private static void EmitRefined(Vertex3D[] vertices, int vertexBase, Refinement refined, double[] corners, int count, float scale, bool weighted)
    {
        var cu = corners.AsSpan(0, count);
        var cv = corners.AsSpan(count, count);
        var cmu = corners.AsSpan(2 * count, count);
        var cmv = corners.AsSpan(3 * count, count);
        var cc0 = corners.AsSpan(4 * count, count);
        var cc1 = corners.AsSpan(5 * count, count);

        for (int j = 0; j < refined.Sources.Length; j++)
        {
            Source s = refined.Sources[j];
            Vector3d offset = refined.Offsets[j];
            Vector3d morph = refined.Morphs[j];
            double u = Blend(cu, s);
            double v = Blend(cv, s);
            double mu = Blend(cmu, s);
            double mv = Blend(cmv, s);

            vertices[vertexBase + j] = new Vertex3D(
                new Vector3f((float)(offset.X * scale), (float)(offset.Y * scale), (float)(offset.Z * scale)),
                new Vector3f((float)(morph.X * scale), (float)(morph.Y * scale), (float)(morph.Z * scale)),
                (float)u, (float)v, (float)(mu - u), (float)(mv - v),
                weighted ? PackCoefficients(Blend(cc0, s), Blend(cc1, s)) : new Bgra32(255, 255, 255, 255));
        }
    }

    private static double Blend(ReadOnlySpan<double> values, in Source s) => values[s.A] * s.WA + values[s.B] * s.WB + values[s.C] * s.WC;

    // Selector 0xff takes the lower corner and 0x55 the upper corner, which is what zeroes one MIP weight.
    private static (double C0, double C1) WeightCoefficients(byte selector)
    {
        return selector switch
        {
            0xaa => (1.0, -1.0),
            0x55 => (0.0, 1.0),
            0xff => (1.0, 0.0),
            _ => (0.0, 0.0)
        };
    }

    private static Bgra32 PackCoefficients(double c0, double c1)
    {
        // Values are rounded to the nearest step and clamped to 0..255, so 0.5 encodes as 128.
        byte Encode(double value) => (byte)Math.Clamp((int)Math.Round(value * 255.0), 0, 255);
        // Negative c1 goes to the first channel and positive c1 to the second, so one byte pair
        // encodes a signed value. c1 = -1 gives (255, 0).
        return new Bgra32(Encode(Math.Max(0, -c1)), Encode(Math.Max(0, c1)), Encode(c0), 255);
    }

    internal static void Return<T>(T[]? rented)
    {
        if (rented != null)
        {
            ArrayPool<T>.Shared.Return(rented);
        }
    }
}

public sealed class TerrainGeometryPool
{
    private const int MaximumPerBucket = 32;
    private readonly Dictionary<int, Stack<Vertex3D[]>> _vertices = new();
    private readonly Dictionary<int, Stack<ushort[]>> _indices = new();

    public Vertex3D[] RentVertices(int length) => Rent(_vertices, length);

    public ushort[] RentIndices(int length) => Rent(_indices, length);

    public void Return(TerrainChunkGeometry? geometry)
    {
        if (geometry == null)
        {
            return;
        }

        Return(_vertices, geometry.Vertices);
        Return(_indices, geometry.Indices);
    }

    public void Clear()
    {
        _vertices.Clear();
        _indices.Clear();
    }

    private static T[] Rent<T>(Dictionary<int, Stack<T[]>> buckets, int length)
    {
        // Only an array of exactly the requested length is reused. Length 0 or a negative length
        // always allocates, and a negative length throws.
        if (length > 0 && buckets.TryGetValue(length, out Stack<T[]>? stack) && stack.Count > 0)
        {
            return stack.Pop();
        }

        return new T[length];
    }

    private static void Return<T>(Dictionary<int, Stack<T[]>> buckets, T[] array)
    {
        // Empty arrays are never pooled, matching Rent, which never hands them out from a bucket.
        if (array == null || array.Length == 0)
        {
            return;
        }

        if (!buckets.TryGetValue(array.Length, out Stack<T[]>? stack))
        {
            stack = new Stack<T[]>();
            buckets[array.Length] = stack;
        }

        // Each length bucket keeps at most 32 arrays. Further returns are dropped and left to the
        // garbage collector.
        if (stack.Count < MaximumPerBucket)
        {
            stack.Push(array);
        }
    }
}
