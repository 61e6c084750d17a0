/*
 * Turns one terrain chunk's packed command block into drawable geometry. The chunk's vertices are
 * unpacked around its origin, optionally refined onto a smoothed ground, and then repeated once
 * per drawing pass, so every pass shares positions but carries its own texture coordinates and
 * blend colour. Build drives the work: Unpack, ReadTriangles and OrderMaterials run first, then
 * Refine or Identity produces a Refinement whose per-vertex arrays run in parallel, and
 * EmitRefined fills each pass from a reused corner buffer. Surface normals are written into the
 * first pass and copied to the rest, so that step has to follow all emitting. TerrainGeometryPool
 * recycles the final vertex and index arrays by exact length.
 */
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
    /// <summary>
    /// Project subtracts the clamped LOD exponent, and one more for a detail pass, from this to get
    /// the right shift applied to the step counts; exponent 14 gives 9 for a base pass and 8 for a
    /// detail pass.
    /// </summary>
    public const int StepShiftBase = 23;

    /// <summary>
    /// Where a pass's texture sits on this chunk: the tile chosen from the tile map, the fractional
    /// start along each of three axes, and how far coordinates advance per unit of vertex offset.
    /// The all-zero default is what Project returns for a missing material or an out-of-range
    /// shift.
    /// </summary>
    private readonly record struct ChunkProjection(int Tile, double OriginU, double OriginV, double OriginW, double Rate);

    /// <summary>
    /// A refined vertex as a barycentric mix of up to three chunk vertices whose weights sum to
    /// one. Original vertices use (j, j, j, 1, 0, 0) and edge points repeat B with a zero third
    /// weight, so every index read stays in range.
    /// </summary>
    private readonly record struct Source(int A, int B, int C, double WA, double WB, double WC);

    /// <summary>
    /// Parallel per-vertex arrays, where index k in each belongs to the same refined vertex, plus
    /// Triangles, whose indices count from zero within one pass's block. Each source triangle
    /// contributes Subdivisions² consecutive triangles, which Build relies on to find a source
    /// triangle's slice.
    /// </summary>
    private sealed record Refinement(
        Source[] Sources,
        Vector3d[] Offsets,
        Vector3d[] Morphs,
        Vector3f[] Normals,
        float[] NormalWeights,
        ushort[] Triangles);

    /// <summary>
    /// Scratch state passed by ref through EdgeVertex and Interior while Refine builds the lattice:
    /// the subdivision count, the lookup for shared edge points and the growing list of sources.
    /// </summary>
    private struct EdgeState
    {
        public int n;
        /// <summary>
        /// Keyed by the edge's lower and higher vertex index and the step measured from the lower
        /// end, so both triangles along an edge find the same point whatever their winding.
        /// </summary>
        public Dictionary<(int lo, int hi, int step), int> edges;
        public List<Source> sources;
    }

    /// <summary>The most materials one chunk draws: the base and every layer the surface can stack.</summary>
    private const int MaximumMaterials = TerrainSurface.MaximumActiveLayers + 1;

    /// <summary>
    /// Builds one chunk's mesh from its command block. The block's vertices are unpacked around the
    /// chunk (heights and morphs included), refined and warped onto the smoothed ground when
    /// <paramref name="smooth"/> has a field for the chunk's depth, and then written once per pass:
    /// for each of the chunk's materials, nearest layer first, its own pass and a detail pass when its
    /// band has a detail scale, then the light page's pass when <paramref name="lights"/> is bound.
    /// The first material's pass is the opaque base and draws every triangle; every other pass draws
    /// the triangles that touch its material, weighted by where it lies.
    /// </summary>
    /// <param name="scale">What one world unit is in the vertex positions (1/4096 gives metres).</param>
    /// <param name="pool">Where the vertex and index arrays are rented, or null to allocate them.</param>
    /// <returns>The geometry, or null when the block draws nothing.</returns>
    public static TerrainChunkGeometry? Build(in TerrainChunk chunk, in TerrainCommandBlock block, TerrainSurface surface,
        float scale, in TerrainHeightBinding heights, TerrainGeometryPool? pool = null, TerrainLightBinding lights = default,
        TerrainSmoothing? smooth = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (block.IsEmpty)
        {
            return null;
        }

        // Indices are bytes, so no triangle reaches past the first 256 vertices.
        int count = Math.Min(block.VertexCount, MaximumVertices);
        // Rented arrays may be longer than requested, so every use below slices to count. All four
        // go back to the pool in the finally block, which is why anything kept in the result is
        // copied out first.
        Vector3d[] offsets = ArrayPool<Vector3d>.Shared.Rent(count);
        Vector3d[] morphs = ArrayPool<Vector3d>.Shared.Rent(count);
        int[] materials = ArrayPool<int>.Shared.Rent(count);
        ushort[] triangles = ArrayPool<ushort>.Shared.Rent(block.TriangleCount * 3);
        try
        {
            Unpack(in chunk, in block, surface, in heights, offsets.AsSpan(0, count), morphs.AsSpan(0, count), materials.AsSpan(0, count));
            // Triangles that refer to a vertex past the cap are dropped, so a non-empty block can
            // still draw nothing.
            int indexCount = ReadTriangles(in block, count, chunk.Orientation, triangles);
            if (indexCount == 0)
            {
                return null;
            }

            int[] order = new int[MaximumMaterials];
            // order[0] becomes the base material; its pass is opaque and covers every triangle.
            int materialCount = OrderMaterials(surface, materials.AsSpan(0, count), order);
            var passes = new List<(int Material, bool Detail)>(materialCount * 2);
            for (int i = 0; i < materialCount; i++)
            {
                passes.Add((order[i], false));
                // The band is chosen by the LOD exponent clamped into the band range; a zero or
                // negative detail scale means the material gets no detail pass.
                if (surface.TryGetMaterial(order[i], out TerrainMaterial? material) && material != null
                    && material.Band(Math.Clamp(chunk.LodExponent, 0, TerrainMaterial.BandCount - 1)).Scale1 > 0)
                {
                    passes.Add((order[i], true));
                }
            }

            bool lit = lights.IsBound;
            // The light pass, when present, counts toward the vertex budget like any other pass.
            int passCount = passes.Count + (lit ? 1 : 0);

            // Every pass repeats the refined vertices, and all of them must stay within 16-bit
            // indices; a refinement that would not is dropped and the chunk drawn level.
            int subdivisions = 1;
            Refinement? refined = null;
            if (smooth?.For(chunk.LodExponent) is { } field)
            {
                // For example, three passes leave 65536 / 3 = 21845 vertices per pass, so the
                // highest index, 3 × 21845 − 1, still fits in a ushort.
                refined = Refine(in chunk, field, offsets, morphs, triangles, count, indexCount, (ushort.MaxValue + 1) / passCount);
                if (refined != null)
                {
                    subdivisions = field.Subdivisions;
                }
            }

            // The unrefined triangle list is kept only when refinement took place; it is copied
            // because triangles goes back to the pool.
            ushort[]? coarse = refined == null ? null : triangles.AsSpan(0, indexCount).ToArray();
            // Falling back leaves subdivisions at 1, so below each source triangle maps to exactly
            // three refined indices.
            refined ??= Identity(offsets, morphs, triangles, count, indexCount);

            int perPass = refined.Sources.Length;
            // Each source triangle stands for this many refined ones, in order.
            int refinedIndices = subdivisions * subdivisions * 3;
            // Counting first sizes the index array exactly. The light pass takes every refined
            // triangle, and each other pass takes refinedIndices per source triangle it covers;
            // with subdivisions 2, one covered triangle adds 2·2·3 = 12 indices.
            int total = lit ? refined.Triangles.Length : 0;
            for (int p = 0; p < passes.Count; p++)
            {
                for (int t = 0; t < indexCount; t += 3)
                {
                    if (Covers(passes[p].Material == order[0], passes[p].Material, materials, triangles, t))
                    {
                        total += refinedIndices;
                    }
                }
            }

            // Pass p's vertices start at p × perPass, and its indices are the refined ones offset
            // by that base.
            Vertex3D[] vertices = pool?.RentVertices(passCount * perPass) ?? new Vertex3D[passCount * perPass];
            ushort[] indices = pool?.RentIndices(total) ?? new ushort[total];
            // Six planes of count values each: u, v, morphed u, morphed v and two weight
            // coefficients. They are rewritten for every pass and read by EmitRefined through
            // Blend.
            var corners = new double[6 * count];
            var layers = new TerrainChunkLayer[passes.Count];
            int at = 0;
            for (int p = 0; p < passes.Count; p++)
            {
                (int material, bool detail) = passes[p];
                bool everywhere = material == order[0];
                ChunkProjection projection = Project(in chunk, surface, material, detail);
                for (int j = 0; j < count; j++)
                {
                    TerrainPackedVertex packed = block.Vertex(j);
                    // Each packed vertex carries separate projection axes for the base and the
                    // detail texture.
                    int axis = detail ? packed.DetailAxis : packed.BaseAxis;
                    Vector3d target = offsets[j] + morphs[j];
                    (double u, double v) = ProjectVertex(in projection, in offsets[j], axis, chunk.Orientation);
                    (double mu, double mv) = ProjectVertex(in projection, in target, axis, chunk.Orientation);
                    // A weighted pass shows where its material lies and fades out toward the rest.
                    (double c0, double c1) = WeightCoefficients(everywhere || materials[j] == material ? (byte)0xff : (byte)0);
                    StoreCorner(corners, count, j, u, v, mu, mv, c0, c1);
                }

                int vertexBase = p * perPass;
                // Only the first pass gets plain white. Every later pass packs its coefficients
                // into the colour, including a detail pass of the base material.
                EmitRefined(vertices, vertexBase, refined, corners, count, scale, weighted: p != 0);
                int start = at;
                for (int t = 0; t < indexCount; t += 3)
                {
                    if (!Covers(everywhere, material, materials, triangles, t))
                    {
                        continue;
                    }

                    // Source triangle t / 3 owns the refined indices from first up to first +
                    // refinedIndices, as laid out by Refine or Identity.
                    int first = t / 3 * refinedIndices;
                    for (int i = first; i < first + refinedIndices; i++)
                    {
                        indices[at++] = (ushort)(vertexBase + refined.Triangles[i]);
                    }
                }

                // start and the count locate this pass's slice in the shared index array; only
                // pass 0 is flagged as the base.
                layers[p] = new TerrainChunkLayer(material, projection.Tile, start, at - start, p == 0, detail);
            }

            TerrainChunkLightLayer? light = null;
            if (lit)
            {
                for (int j = 0; j < count; j++)
                {
                    // Light coordinates come from world X and Y alone, before and after the morph.
                    // The coefficients are fixed at (1, 0) and never packed, because this pass is
                    // emitted unweighted.
                    double x = chunk.Position.X + offsets[j].X, y = chunk.Position.Y + offsets[j].Y;
                    (double u, double v) = lights.Project(x, y);
                    (double mu, double mv) = lights.Project(x + morphs[j].X, y + morphs[j].Y);
                    StoreCorner(corners, count, j, u, v, mu, mv, 1, 0);
                }

                int vertexBase = passes.Count * perPass;
                EmitRefined(vertices, vertexBase, refined, corners, count, scale, weighted: false);
                int start = at;
                foreach (ushort index in refined.Triangles)
                {
                    indices[at++] = (ushort)(vertexBase + index);
                }

                light = new TerrainChunkLightLayer(lights.Page, start, at - start);
            }

            // This must follow every EmitRefined call, because those rebuild vertices without a
            // surface normal. All passes share positions, so the first pass's normals are copied
            // to the rest.
            WriteSurfaceNormals(vertices, refined, perPass);
            for (int p = 1; p < passCount; p++)
            {
                CopySurfaceNormals(vertices, 0, p * perPass, perPass);
            }

            return new TerrainChunkGeometry(vertices, indices, layers, light, coarse);
        }
        finally
        {
            Return(offsets);
            Return(morphs);
            Return(materials);
            Return(triangles);
        }
    }

    /// <summary>Whether a pass draws the source triangle at <paramref name="t"/>: every one, or one with a corner of its material.</summary>
    private static bool Covers(bool everywhere, int material, int[] materials, ushort[] triangles, int t)
        => everywhere || materials[triangles[t]] == material || materials[triangles[t + 1]] == material
            || materials[triangles[t + 2]] == material;

    /// <summary>The chunk's own vertices and triangles, unrefined: each vertex its own source, nothing warped.</summary>
    private static Refinement Identity(Vector3d[] offsets, Vector3d[] morphs, ushort[] triangles, int count, int indexCount)
    {
        // Copies are taken because offsets, morphs and triangles are rented and are returned when
        // Build finishes. Zero normals with zero weights make WriteSurfaceNormals use the mesh's
        // own normal alone.
        var sources = new Source[count];
        for (int j = 0; j < count; j++)
        {
            sources[j] = new Source(j, j, j, 1, 0, 0);
        }

        return new Refinement(sources, offsets.AsSpan(0, count).ToArray(), morphs.AsSpan(0, count).ToArray(),
            new Vector3f[count], new float[count], triangles.AsSpan(0, indexCount).ToArray());
    }

    /// <summary>
    /// Splits every triangle into <c>Subdivisions</c>² on a barycentric lattice, sharing the points
    /// of an edge between the triangles beside it, and warps each point onto the smoothed ground.
    /// The chunk's own vertices lead, so the unrefined triangles still index them. Null when more
    /// than <paramref name="limit"/> vertices would result.
    /// </summary>
    private static Refinement? Refine(in TerrainChunk chunk, TerrainSmoothField field, Vector3d[] offsets, Vector3d[] morphs,
        ushort[] triangles, int count, int indexCount, int limit)
    {
        // With n = 2, one triangle gives its three corners plus three edge midpoints and no
        // interior point: six vertices and four triangles. A neighbour across an edge reuses that
        // edge's midpoint.
        int n = field.Subdivisions;
        var state = new EdgeState { n = n, edges = new Dictionary<(int lo, int hi, int step), int>(), sources = new List<Source>(count) };
        // Sources start with every chunk vertex at its own index, even ones no triangle uses, so
        // lattice corners can keep their original indices.
        for (int j = 0; j < count; j++)
        {
            state.sources.Add(new Source(j, j, j, 1, 0, 0));
        }

        var refinedTriangles = new List<int>(indexCount * n * n);
        int side = n + 1;
        var lattice = new int[side * side];
        for (int t = 0; t < indexCount; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            // Point (i, j) lies i steps from a toward b and j steps from a toward c.
            for (int j = 0; j <= n; j++)
            {
                for (int i = 0; i + j <= n; i++)
                {
                    // Case order matters: the corners are matched before the edges. The b–c edge
                    // is stepped j from b, and EdgeVertex renormalises that step to the lower
                    // index.
                    lattice[j * side + i] = (i, j) switch
                    {
                        (0, 0) => a,
                        _ when i == n => b,
                        _ when j == n => c,
                        (_, 0) => EdgeVertex(a, b, i, ref state),
                        (0, _) => EdgeVertex(a, c, j, ref state),
                        _ when i + j == n => EdgeVertex(b, c, j, ref state),
                        _ => Interior(a, b, c, i, j, ref state),
                    };
                }
            }

            // The upright and the inverted triangles of each lattice row keep the source's winding.
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i + j < n; i++)
                {
                    // The upright triangle is (i, j), (i+1, j), (i, j+1). The inverted one beside
                    // it exists only away from the far edge, giving (n−j) + (n−j−1) triangles in
                    // row j and n² in all.
                    refinedTriangles.Add(lattice[j * side + i]);
                    refinedTriangles.Add(lattice[j * side + i + 1]);
                    refinedTriangles.Add(lattice[(j + 1) * side + i]);
                    if (i + j < n - 1)
                    {
                        refinedTriangles.Add(lattice[j * side + i + 1]);
                        refinedTriangles.Add(lattice[(j + 1) * side + i + 1]);
                        refinedTriangles.Add(lattice[(j + 1) * side + i]);
                    }
                }
            }
        }

        int total = state.sources.Count;
        // The check comes after the whole lattice is built, so an over-budget chunk does that work
        // and then gets Identity in Build.
        if (total > limit)
        {
            return null;
        }

        Source[] sources = state.sources.ToArray();
        var placed = new Vector3d[total];
        var moved = new Vector3d[total];
        var normals = new Vector3f[total];
        var weights = new float[total];
        for (int k = 0; k < total; k++)
        {
            Source s = sources[k];
            // Offsets and morphs are interpolated with the same barycentric weights that Blend
            // later applies to texture coordinates.
            Vector3d offset = offsets[s.A] * s.WA + offsets[s.B] * s.WB + offsets[s.C] * s.WC;
            // The morph travels with the point, so the warp holds while the chunk morphs.
            moved[k] = morphs[s.A] * s.WA + morphs[s.B] * s.WB + morphs[s.C] * s.WC;
            // The field is sampled at the point's world position. Its displacement is scaled by
            // blend before being added to Z, and blend also becomes the point's normal weight.
            double z = chunk.Position.Z + offset.Z;
            (double displacement, double blend) = field.Displace(chunk.Position.X + offset.X, chunk.Position.Y + offset.Y,
                z, z, out (double X, double Y, double Z) normal);
            placed[k] = new Vector3d(offset.X, offset.Y, offset.Z + displacement * blend);
            normals[k] = new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z);
            weights[k] = (float)blend;
        }

        var refined = new ushort[refinedTriangles.Count];
        for (int i = 0; i < refined.Length; i++)
        {
            // The cast holds because total was checked against limit, which is at most 65536.
            refined[i] = (ushort)refinedTriangles[i];
        }

        return new Refinement(sources, placed, moved, normals, weights, refined);
    }

    /// <summary>A lattice point inside a triangle, which no other triangle shares.</summary>
    private static int Interior(int a, int b, int c, int i, int j, ref EdgeState state)
    {
        // The weights sum to one: (n − i − j)/n on a, i/n on b and j/n on c. With n = 3 and (1,
        // 1), each gets a third.
        double n = state.n;
        state.sources.Add(new Source(a, b, c, (n - i - j) / n, i / n, j / n));
        return state.sources.Count - 1;
    }

    /// <summary>
    /// Packs each refined vertex's surface normal into the first pass: the mesh's own, from the
    /// faces around it, turned toward the smoothed ground's as far as its warp applies.
    /// </summary>
    private static void WriteSurfaceNormals(Vertex3D[] vertices, Refinement refined, int count)
    {
        // Only the first count vertices, the first pass, are written; Build copies them to the
        // other passes.
        var sums = new Vector3d[count];
        ushort[] triangles = refined.Triangles;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
            Vector3d p0 = refined.Offsets[i0];
            // Unnormalised, so a larger face counts for more.
            Vector3d face = Vector3d.Cross(refined.Offsets[i1] - p0, refined.Offsets[i2] - p0);
            sums[i0] += face;
            sums[i1] += face;
            sums[i2] += face;
        }

        for (int j = 0; j < count; j++)
        {
            double length = sums[j].Length;
            // A vertex that no triangle touches has a zero sum, so only the field normal scaled by
            // its weight remains.
            Vector3d mesh = length > 0 ? sums[j] * (1 / length) : default;
            double weight = refined.NormalWeights[j];
            // This is a linear mix with no renormalising. With weight 0, as every Identity vertex
            // has, it is the mesh normal unchanged.
            Vector3d blended = mesh * (1 - weight) + (Vector3d)refined.Normals[j] * weight;
            Vertex3D v = vertices[j];
            vertices[j] = new Vertex3D(v.Position, v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV, v.Colour,
                Vertex3D.PackSurfaceNormal((Vector3f)blended));
        }
    }

    /// <summary>
    /// Each target vertex is rebuilt whole, with every field kept except the surface normal taken
    /// from the matching source vertex.
    /// </summary>
    private static void CopySurfaceNormals(Vertex3D[] vertices, int fromBase, int toBase, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Vertex3D v = vertices[toBase + i];
            vertices[toBase + i] = new Vertex3D(v.Position, v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV, v.Colour, vertices[fromBase + i].SurfaceNormal);
        }
    }

    private static (double U, double V) ProjectVertex(in ChunkProjection projection, in Vector3d offset, int axis, int orientation)
    {
        // Axis 0 maps X and Y straight to U and V. Any other axis projects from the side, with Z
        // as the second coordinate; the first is Y when the orientation's and the axis's low bits
        // differ, else X. So orientation 0 with axis 1 uses Y, and orientation 1 with axis 1 uses
        // X.
        if (axis == 0)
        {
            return (offset.X * projection.Rate + projection.OriginU, offset.Y * projection.Rate + projection.OriginV);
        }

        bool xFollowsV = (((orientation & 1) ^ axis) & 1) != 0;
        double horizontal = xFollowsV ? offset.Y * projection.Rate + projection.OriginV : offset.X * projection.Rate + projection.OriginU;
        return (horizontal, offset.Z * projection.Rate + projection.OriginW);
    }

    private static void Unpack(in TerrainChunk chunk, in TerrainCommandBlock block, TerrainSurface surface, in TerrainHeightBinding heights,
        Span<Vector3d> offsets, Span<Vector3d> morphs, Span<int> materials)
    {
        // Positions come out relative to the chunk origin: packed X and Y are turned by the
        // orientation, then all three are scaled by the chunk's unit.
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

            // Vertices from BaseVertexCount on are the added ones, which morph onto a base vertex.
            bool added = j >= block.BaseVertexCount;
            double extra = 0;
            if (surfaced)
            {
                double height = heights.Sample(worldX, worldY);
                ow += height;
                // When the chunk does not apply the heightmap to its base vertices, their morph
                // cancels the sampled height, so the morphed position is the unheighted one.
                if (!added && !baseSurfaced)
                {
                    extra = -height;
                }
            }

            offsets[j] = new Vector3d(ou, ov, ow);
            morphs[j] = new Vector3d(0, 0, extra);
            materials[j] = surface.MaterialAt(worldX, worldY);
        }

        // This is a second loop because it reads the finished offsets and morphs of base vertices.
        // The morph is set so that offset + morph equals the source's morphed position; an added
        // vertex with an out-of-range source keeps a zero morph.
        for (int j = block.BaseVertexCount; j < offsets.Length; j++)
        {
            int source = block.Vertex(j).MorphSource;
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
        // Orientation bit value 4 mirrors the chunk, so the second and third indices swap to keep
        // the winding.
        bool flips = (orientation & 4) != 0;
        for (int t = 0; t < block.TriangleCount; t++)
        {
            TerrainTriangle triangle = block.Triangle(t);
            // A triangle with any index at or past vertexCount is skipped, not clamped, so the
            // returned count stays a multiple of three.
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
        // Distinct materials are gathered in first-seen order, up to destination's length.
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
        // The rank is the index of the first layer using the material.
        for (int i = 0; i < surface.Layers.Length; i++)
        {
            if (surface.Layers[i].MaterialId == material)
            {
                return i;
            }
        }
        return int.MaxValue;
    }

    private static int EdgeVertex(int from, int to, int step, ref EdgeState state)
    {
        // With n = 3, one step from vertex 5 toward 2 is stored as lo 2, hi 5, along 2, weighting
        // 2 by 1/3 and 5 by 2/3. A neighbour stepping 2 from 2 toward 5 produces the same key.
        int lo = Math.Min(from, to);
        int hi = Math.Max(from, to);
        int along = from == lo ? step : state.n - step;
        if (!state.edges.TryGetValue((lo, hi, along), out int index))
        {
            index = state.sources.Count;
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
        // Exponent 14 gives a shift of 9, or 8 for a detail pass. An exponent above 23, or of 23
        // for a detail pass, makes the shift negative and the default is returned.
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
            // Bits 8–10 of the step counts pick a tile-map cell, and the low eight bits give the
            // fractional origin below. For instance, uSteps 300 picks column 1 and starts U at (44
            // + 1) / 256.
            tile = map.Tile((uSteps & 2047) >> 8, (vSteps & 2047) >> 8);
            if (surface.Terrain.Tiles?.TileCount is int tileCount and > 0 && tile >= tileCount)
            {
                // A tile past the end wraps by the tile count, when a positive count is known.
                tile %= tileCount;
            }
        }

        // A detail pass advances twice as fast per unit as a base pass with the same scale.
        double rate = detail ? (double)scale / chunk.Extent : scale * 0.5 / chunk.Extent;
        return new ChunkProjection(tile, ((uSteps & 255) + 1.0) / 256.0, ((vSteps & 255) + 1.0) / 256.0, ((wSteps & 255) + 1.0) / 256.0, rate);
    }

    // Integer conversion of the integer -> float -> integer round trip performed in igimain.
    private static int Steps(float scale, double world, int shift)
    {
        // The product is truncated toward zero into a long and narrowed to int. The arithmetic
        // shift then rounds negative values toward minus infinity.
        return (int)((long)(scale * world)) >> shift;
    }

    private static void StoreCorner(double[] corners, int count, int i, double u, double v, double mu, double mv, double c0, double c1)
    {
        // The layout matches the six spans EmitRefined slices out of corners.
        corners[i] = u;
        corners[count + i] = v;
        corners[2 * count + i] = mu;
        corners[3 * count + i] = mv;
        corners[4 * count + i] = c0;
        corners[5 * count + i] = c1;
    }

    private static void EmitRefined(Vertex3D[] vertices, int vertexBase, Refinement refined, double[] corners, int count, float scale, bool weighted)
    {
        // Positions and morphs come from the refinement, scaled to output units, while texture
        // coordinates are chunk corners blended with each source's weights. The normal slot
        // carries the morph, and the lightmap slots carry how far U and V move over it.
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

    /// <summary>
    /// Original and edge sources repeat an index with zero weight, so the sum reduces to one or two
    /// terms.
    /// </summary>
    private static double Blend(ReadOnlySpan<double> values, in Source s) => values[s.A] * s.WA + values[s.B] * s.WB + values[s.C] * s.WC;

    // Selector 0xff takes the lower corner and 0x55 the upper corner, which is what zeroes one MIP weight.
    private static (double C0, double C1) WeightCoefficients(byte selector)
    {
        // Any selector not listed gives (0, 0).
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
        // Each value is scaled to 0..255 with banker's rounding, so 0.5 encodes as 128. The
        // negative part of c1 goes first, its positive part second and c0 third, with the last
        // component at 255.
        byte Encode(double value) => (byte)Math.Clamp((int)Math.Round(value * 255.0), 0, 255);
        return new Bgra32(Encode(Math.Max(0, -c1)), Encode(Math.Max(0, c1)), Encode(c0), 255);
    }

    internal static void Return<T>(T[]? rented)
    {
        // Null is ignored; otherwise the array goes back to the shared pool.
        if (rented != null)
        {
            ArrayPool<T>.Shared.Return(rented);
        }
    }
}

/// <summary>
/// Keeps finished vertex and index arrays for reuse, bucketed by exact length, so a rented array is
/// exactly the size asked. Build writes every element of the arrays it rents.
/// </summary>
public sealed class TerrainGeometryPool
{
    /// <summary>
    /// At most this many arrays are kept per length; further returns are simply not stored.
    /// </summary>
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
        // A length of zero, or no stored array of that length, yields a new array.
        if (length > 0 && buckets.TryGetValue(length, out Stack<T[]>? stack) && stack.Count > 0)
        {
            return stack.Pop();
        }

        return new T[length];
    }

    private static void Return<T>(Dictionary<int, Stack<T[]>> buckets, T[] array)
    {
        // Null and empty arrays are never stored.
        if (array == null || array.Length == 0)
        {
            return;
        }

        if (!buckets.TryGetValue(array.Length, out Stack<T[]>? stack))
        {
            stack = new Stack<T[]>();
            buckets[array.Length] = stack;
        }

        if (stack.Count < MaximumPerBucket)
        {
            stack.Push(array);
        }
    }
}
