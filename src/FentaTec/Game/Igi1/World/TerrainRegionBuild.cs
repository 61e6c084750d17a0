using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>The rebuilt terrain of a region, ready to draw in place of the map's own.</summary>
public sealed record TerrainRegionResult(
    byte[] Ctr,
    byte[] Cmd,

    /// <summary>The nodes the generator produced for the region.</summary>
    int Nodes,

    /// <summary>The samples the generator clamped while building the region.</summary>
    int Clamped)
{
    /// <summary>The map's terrain with its tree and geometry replaced by the rebuilt region's.</summary>
    public TerrainData ToTerrain(TerrainData level)
    {
        ArgumentNullException.ThrowIfNull(level);
        return new TerrainData(
            TerrainOctree.Read(Ctr),
            TerrainCommands.Read(Cmd),
            level.Visibility,
            heightmap: null,
            level.Lightmaps,
            level.Tiles,
            level.Materials,
            level.TileMaps,
            Array.Empty<string>());
    }
}

/// <summary>
///     Rebuilds the terrain under a square window of the map from a height source.
/// </summary>
/// <remarks>
///     <para>
///         The result is the map's own octree, rewritten: the nodes one level above the generated
///         depth that the window overlaps are the parents, and the generator builds one column of
///         nodes for every distinct parent height.
///     </para>
///     <para>
///         In the rewrite, existing blocks from <see cref="DrawnExponent" /> down to the generated
///         depth are reshaped onto the sampled ground, and the children a parent holds are replaced
///         by the generated nodes.
///     </para>
/// </remarks>
public static class TerrainRegionBuild
{
    /// <summary>The depth rebuilt by default.</summary>
    public const int DefaultExponent = 10;

    /// <summary>The shallowest depth whose existing blocks are reshaped onto the sampled ground.</summary>
    private const int DrawnExponent = 7;

    /// <summary>Rebuilds the region under a window of the map's terrain.</summary>
    /// <param name="terrain">The map's terrain.</param>
    /// <param name="exponent">The deepest depth to generate to.</param>
    /// <param name="minX">Left edge of the window, in db units.</param>
    /// <param name="minY">Bottom edge of the window, in db units.</param>
    /// <param name="height">The height source; see <see cref="TerrainRegionGenerator"/>.</param>
    public static TerrainRegionResult? Build(TerrainData terrain, int exponent, long minX, long minY,
        Func<long, long, double> height)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        return Build(terrain.Octree.Data, terrain.Commands.Data, exponent, minX, minY, height);
    }

    /// <summary>
    ///     Rebuilds a region from the octree and command blocks a map file contains, or returns
    ///     <c>null</c> when the window overlaps nothing to rebuild.
    /// </summary>
    public static TerrainRegionResult? Build(ReadOnlyMemory<byte> ctr, ReadOnlyMemory<byte> cmd, int exponent,
        long minX, long minY, Func<long, long, double> height)
    {
        ArgumentNullException.ThrowIfNull(height);

        TerrainOctree originalTree = TerrainOctree.Read(ctr);
        TerrainCommands originalBlocks = TerrainCommands.Read(cmd);

        // The border reads the drawn geometry, with the point held inside the window.
        long sideUnits = 2L * (1L << 30 >> exponent);
        // Held one unit inside each edge, a point on the window's border still descends into a
        // node that overlaps the window, not into its neighbour.
        double? DrawnDescent(int depth, long x, long y, double near)
            => DrawnAt(originalTree, originalBlocks, depth,
                Math.Clamp(x, minX + 1, minX + sideUnits - 1),
                Math.Clamp(y, minY + 1, minY + sideUnits - 1), near);

        var generator = new TerrainRegionGenerator(exponent, minX, minY, height)
        {
            Border = DrawnDescent
        };

        long side = generator.Side;
        long maxX = minX + side;
        long maxY = minY + side;

        bool Overlaps(TerrainNodePlace place)
            => place.CentreX + place.Extent > minX && place.CentreX - place.Extent < maxX &&
               place.CentreY + place.Extent > minY && place.CentreY - place.Extent < maxY;

        // The parents: overlapping nodes one level above the generated depth.
        var parents = new List<TerrainNodePlace>();

        // This first pass only collects the parents and writes nothing: it descends through
        // overlapping nodes above the parent depth and stops at each parent.
        TerrainOctreeRewriter.Rewrite(
            ctr, cmd,
            place =>
            {
                if (place.Exponent == exponent - 1 && Overlaps(place))
                {
                    parents.Add(place);
                    // Returning false keeps the walk out of the parent's children, so each parent
                    // is listed once.
                    return false;
                }
                return place.Exponent < exponent - 1 && Overlaps(place);
            },
            (_, _) => null,
            null);

        // A window off the map, or one that touches no node at the parent depth, gives nothing to
        // splice in.
        if (parents.Count == 0)
        {
            return null;
        }

        // One column per distinct parent height.
        Dictionary<long, TerrainNodePlace> columnsWanted = parents
            .GroupBy(p => p.CentreZ)
            .ToDictionary(g => g.Key, g => g.First());
        // Parents at the same height share one column, so the generator runs once per height and
        // not once per parent.
        IReadOnlyDictionary<long, TerrainGeneratedNode[]> columns = generator.Build(columnsWanted.Keys);
        int clamped = generator.Clamped;

        // Columns can share node arrays, and Distinct keeps a shared node from being counted
        // twice.
        int nodes = columns.Values
            .SelectMany(c => c)
            .Distinct()
            .Sum(n => n.Count);

        (byte[] ctr, byte[] cmd)? rebuilt = TerrainOctreeRewriter.Rewrite(
            ctr, cmd,
            place => place.Exponent < exponent && Overlaps(place),
            (place, block) => place.Exponent < DrawnExponent || place.Exponent >= exponent
                ? null
                : Reshape(generator, place, block),
            (place, octant) => columns.TryGetValue(place.CentreZ, out TerrainGeneratedNode[] column) &&
                               Holds(place, octant, minX, minY)
                ? !IsEmpty(column[octant])
                    ? new TerrainChildReplacement(column[octant])
                    : null
                : null);

        return rebuilt is not { } result
            ? null
            : new TerrainRegionResult(result.ctr, result.cmd, nodes, clamped);
    }

    /// <summary>
    ///     A generated node with no triangles: its block too short to hold the counts, or the two
    ///     counts at offsets 4 and 6 summing to zero. The map keeps its own child in its place.
    /// </summary>
    private static bool IsEmpty(TerrainGeneratedNode node) =>
        node.Block.Length < 8 ||
        System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(node.Block.AsSpan(4)) +
        System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(node.Block.AsSpan(6)) == 0;

    /// <summary>
    ///     The surface height the draw geometry has at <c>(<paramref name="x" />, <paramref name="y" />)</c>,
    ///     or <c>null</c> when it has none there.
    /// </summary>
    /// <remarks>
    ///     Tries heights stepping out from <paramref name="near" />, alternately above and below, and
    ///     returns the first surface found in a node of the given depth.
    /// </remarks>
    public static double? DrawnAt(
        TerrainOctree tree,
        TerrainCommands blocks,
        int depth,
        long x,
        long y,
        double near)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(blocks);

        var extent = 1L << 30 >> depth;
        TerrainCommandBlock block = default;

        for (var step = 0; step < 12; step++)
        {
            // The search steps through near, near + 2e, near - 2e, near + 4e and so on, where e is
            // the node extent. Twelve steps cover about six node heights above and five below.
            double z = near + ((step % 2 == 0 ? 1 : -1) * (step / 2) * 2 * extent);
            // The descent takes int coordinates, so any height that would overflow the cast is
            // skipped.
            if (z is < int.MinValue or > int.MaxValue)
            {
                continue;
            }

            TerrainDescentCursor cursor = TerrainPointDescent.Descend(
                tree, new Vector3i((int)x, (int)y, (int)z), depth);
            // A descent that stops above the requested depth, or lands on a missing or empty
            // block, has no surface of that depth here.
            if (cursor.Depth != depth ||
                !blocks.TryGetBlock(tree[cursor.NodeIndex].CommandOffset, out block) ||
                block.IsEmpty)
            {
                continue;
            }

            var leaf = new TerrainLeaf(
                cursor,
                block,
                cursor.Centre,
                TerrainLeafQuery.UnitScaleFor(cursor.Extent),
                default(TerrainHeightBinding));

            if (TerrainSurfaceTest.TryFindSurface(ref leaf,
                x - cursor.Centre.X, y - cursor.Centre.Y, -2.0 * cursor.Extent,
                true, out TerrainSurfaceHit hit))
            {
                return hit.Height + cursor.Centre.Z;
            }
        }

        return null;
    }

    /// <summary>Whether a parent's octant starts at the window's corner.</summary>
    private static bool Holds(TerrainNodePlace parent, int octant, long minX, long minY)
    {
        long half = parent.Extent / 2;
        // Bit 0 of the octant picks the +x half and bit 1 the +y half, so the child centre sits
        // half an extent from the parent's.
        long cx = parent.CentreX + ((octant & 1) != 0 ? half : -half);
        long cy = parent.CentreY + ((octant & 2) != 0 ? half : -half);
        return cx - half == minX && cy - half == minY;
    }

    /// <summary>A child reshaped onto the sampled ground, or <c>null</c> when it needs no change.</summary>
    private static byte[]? Reshape(
        TerrainRegionGenerator generator,
        TerrainNodePlace place,
        TerrainCommandBlock block)
    {
        if (block.IsEmpty)
        {
            return null;
        }

        double unit = place.Unit;
        var heights = new int[block.VertexCount];
        var changed = false;

        for (var index = 0; index < heights.Length; index++)
        {
            TerrainPackedVertex vertex = block.Vertex(index);
            heights[index] = vertex.Z;

            (int x, int y) = TerrainOrientation.Transform(place.Orientation, vertex.X, vertex.Y);
            double sampleX = place.CentreX + (x * unit) - generator.MinX;
            double sampleY = place.CentreY + (y * unit) - generator.MinY;

            // A vertex on or outside the window's edge keeps its height, so the seam with terrain
            // outside the window stays closed.
            if (sampleX <= 0 || sampleY <= 0 || sampleX >= generator.Side || sampleY >= generator.Side)
            {
                continue;
            }

            // Heights are stored in node units relative to the node centre, so the sampled world
            // height is shifted and divided the same way before rounding.
            var rounded = (int)Math.Round((Sample(generator, sampleX, sampleY) - place.CentreZ) / unit);
            if (rounded != heights[index])
            {
                heights[index] = rounded;
                changed = true;
            }
        }

        return changed ? block.WithHeights(heights, 39) : null;
    }

    /// <summary>Bilinear height at a point on the grid's lattice.</summary>
    private static double Sample(TerrainRegionGenerator generator, double x, double y)
    {
        // x and y are offsets from the window's corner. The lattice index is the floor of offset /
        // spacing, and sx and sy are the fractions across the cell.
        double fx = x / generator.Spacing;
        double fy = y / generator.Spacing;
        var ix = (int)Math.Floor(fx);
        var iy = (int)Math.Floor(fy);
        double sx = fx - ix;
        double sy = fy - iy;

        double south = generator.Height(ix, iy) + ((generator.Height(ix + 1, iy) - generator.Height(ix, iy)) * sx);
        double north = generator.Height(ix, iy + 1) +
                       ((generator.Height(ix + 1, iy + 1) - generator.Height(ix, iy + 1)) * sx);
        return south + ((north - south) * sy);
    }
}
