using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Finds the first terrain surface a ray meets, walking one 32768-unit leaf cell at a time in every
/// orientation. This is what sight, weapon traces and the pick cursor use.
///
/// The walk steps from one cell boundary to the next, on whichever axes reach it. It does not step
/// by a fixed interval. A fixed interval lands on the wrong side of an edge shared by two cells: the
/// span before the edge skips it and the span after tests it again.
/// </summary>
public static class TerrainRayTrace
{
    /// <summary>The leaf cell size, in world units.</summary>
    private const int LeafSize = 32768;

    /// <summary>
    /// Traces the ray against <paramref name="terrain"/>. The hit carries the terrain's game
    /// material, resolved through <see cref="GameMaterialOf"/>.
    /// </summary>
    public static bool TryTrace(TerrainData terrain, in WorldTraceRequest request, out WorldTraceHit hit)
    {
        // Zero mask bits for terrain means this caster has nothing to answer, so no walk is made.
        ArgumentNullException.ThrowIfNull(terrain);
        hit = default;
        if ((request.Mask & WorldTraceMask.Terrain) == 0)
        {
            return false;
        }
        Vector3d delta = new(request.End.X - request.Origin.X, request.End.Y - request.Origin.Y, request.End.Z - request.Origin.Z);
        double length = request.Length;
        // A zero-length ray has no fraction to measure a hit by; the test also rejects a NaN
        // length only if it compares false, so NaN passes on.
        if (length <= 0)
        {
            return false;
        }

        // Floor division keeps negative coordinates in the right cell: -1 lands in cell -1, not
        // cell 0.
        int x = Cell(request.Origin.X), y = Cell(request.Origin.Y), z = Cell(request.Origin.Z);
        int endX = Cell(request.End.X), endY = Cell(request.End.Y), endZ = Cell(request.End.Z);

        // How far along the ray, as a fraction of its length, the next boundary in each axis is,
        // and how much farther each further boundary is.
        AxisStepper stepX = AxisStepper.Create(request.Origin.X, delta.X, x);
        // An axis the ray doesn't move along gets an infinite next boundary, so it is never chosen
        // as the minimum.
        AxisStepper stepY = AxisStepper.Create(request.Origin.Y, delta.Y, y);
        AxisStepper stepZ = AxisStepper.Create(request.Origin.Z, delta.Z, z);

        // Fractions are kept as a share of the ray's length, so 0 is the origin and 1 is the end.
        double nearest = double.PositiveInfinity;
        WorldRayHit nearestHit = default!;
        bool found = false;

        // A bounded walk: the cell distance between the two ends plus a margin, capped.
        int steps = (int)Math.Min(4L + Math.Abs((long)endX - x) + Math.Abs((long)endY - y) + Math.Abs((long)endZ - z), 1_000_000);
        // A leaf larger than one cell is reached from several cells; its node and origin key stops
        // its triangles being tested twice.
        HashSet<(int Node, int X, int Y, int Z)> resolved = [];
        // The cap on steps guards against a walk that never meets the end cell through rounding;
        // reaching it ends the trace with whatever was found.
        for (int i = 0; i < steps; i++)
        {
            // The leaf is resolved at the cell's centre; a leaf that spans several cells is tested once.
            Vector3i point = new(CellCentre(x), CellCentre(y), CellCentre(z));
            if (TerrainLeafQuery.TryFindLeaf(terrain, point, out TerrainLeaf leaf)
                && resolved.Add((leaf.Cursor.NodeIndex, leaf.Origin.X, leaf.Origin.Y, leaf.Origin.Z)))
            {
                TestLeaf(in leaf, request.Origin, delta, length, ref nearest, ref nearestHit, ref found);
            }
            // Stopping at the end cell, after testing it, keeps the walk from running past the
            // ray's far end.
            if (x == endX && y == endY && z == endZ)
            {
                break;
            }
            // The next boundary any axis reaches, and which axes are actually on it - two or three
            // axes can be (a corner crossing), and stepping them one at a time would leave a gap.
            double fraction = Math.Min(stepX.Next, Math.Min(stepY.Next, stepZ.Next));
            // A next boundary beyond the ray's end means the remaining cells lie past it.
            if (fraction > 1)
            {
                break;
            }
            // Every axis whose boundary equals the minimum steps together, so a corner crossing
            // moves diagonally instead of visiting a neighbour cell the ray never enters.
            if (stepX.Next <= fraction)
            {
                x += stepX.Step;
                stepX = stepX.Advance();
            }
            if (stepY.Next <= fraction)
            {
                y += stepY.Step;
                stepY = stepY.Advance();
            }
            if (stepZ.Next <= fraction)
            {
                z += stepZ.Step;
                stepZ = stepZ.Advance();
            }
        }

        // Without a hit the out value stays default.
        if (!found)
        {
            return false;
        }
        // Triangles carry material 0; the terrain's own material is stamped on only the winning
        // hit.
        nearestHit = nearestHit with { Material = GameMaterialOf(terrain) };
        hit = WorldTraceHit.FromRayHit(in request, in nearestHit, WorldTraceHitKind.Terrain, null, "terrain", null);
        return true;
    }

    /// <summary>The game-level material of <paramref name="terrain"/> - what it stamps a surface as.</summary>
    public static int GameMaterialOf(TerrainData terrain)
    {
        // The terrain's materials are passed whole; the footstep lookup decides which one speaks
        // for the terrain.
        ArgumentNullException.ThrowIfNull(terrain);
        // Material 1 when the terrain has no footstep material; only the low byte is the index.
        return (FootstepSounds.TerrainGameMaterialIndex(terrain.Materials) ?? 1) & 0xFF;
    }

    /// <summary>
    /// A caster over <paramref name="terrain"/>. It answers only for terrain, so wiring it into
    /// <see cref="WorldTrace"/> never changes what a <i>world</i> object blocks.
    /// </summary>
    public static WorldTraceCast Caster(TerrainData terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        // The lambda holds the terrain, so each caster is bound to one terrain for its life.
        return (in WorldTraceRequest request, out WorldTraceHit hit) => TryTrace(terrain, in request, out hit);
    }

    /// <summary>
    /// Tests one leaf's triangles. The vertices are gathered once into world space, and every
    /// triangle is then tested as a triangle, not through a height query: a hit knows which
    /// triangle it was.
    /// </summary>
    private static void TestLeaf(in TerrainLeaf leaf, Vector3d origin, Vector3d direction, double length, ref double nearest, ref WorldRayHit nearestHit, ref bool found)
    {
        // The leaf's vertices are transformed once here and shared by every triangle of the block.
        TerrainCommandBlock block = leaf.Block;
        Vector3d[] vertices = LeafVertices(in leaf);
        for (int index = 0; index < block.TriangleCount; index++)
        {
            TerrainTriangle triangle = block.Triangle(index);
            // Triangles whose indices fall outside the vertex list are skipped rather than
            // throwing.
            if (triangle.I0 >= vertices.Length || triangle.I1 >= vertices.Length || triangle.I2 >= vertices.Length)
            {
                continue;
            }
            Vector3d a = vertices[triangle.I0], b = vertices[triangle.I1], c = vertices[triangle.I2];
            // A hit at the same fraction as the current nearest does not replace it, so the first
            // tested wins ties.
            if (!RayTriangle.Intersect(origin, direction, a, b, c, out double fraction) || fraction >= nearest)
            {
                continue;
            }
            Vector3d normal = RayTriangle.Normal(a, b, c);
            // A degenerate triangle has no face and is not a hit.
            if (normal.X == 0 && normal.Y == 0 && normal.Z == 0)
            {
                continue;
            }
            // The front face, against the ray - the orientation transform can flip a triangle's
            // winding, so the normal is flipped to face the ray.
            if (normal.X * direction.X + normal.Y * direction.Y + normal.Z * direction.Z > 0)
            {
                normal = new Vector3d(-normal.X, -normal.Y, -normal.Z);
            }
            // The distance is the fraction times the length, since the direction passed in is the
            // full delta, not a unit vector.
            nearest = fraction;
            found = true;
            nearestHit = new WorldRayHit(
                new Vector3d(origin.X + direction.X * fraction, origin.Y + direction.Y * fraction, origin.Z + direction.Z * fraction),
                new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z),
                length * fraction,
                Material: 0);
        }
    }

    /// <summary>
    /// The world-space triangles of every leaf the box overlaps, walking cell by cell - the gather
    /// behind <see cref="TerrainCollision"/>. One sample point per leaf cell (its centre) resolves
    /// the leaf holding that cell; a leaf that spans several cells is gathered once.
    /// </summary>
    public static void CollectTriangles(TerrainData terrain, Vector3d min, Vector3d max, List<CollisionTriangle> into)
    {
        // The box is walked in whole cells, so a box of min 0 and max 40000 in X visits cells 0
        // and 1.
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(into);
        HashSet<(int Node, int X, int Y, int Z)> resolvedLeaves = [];
        for (int x = Cell(min.X); x <= Cell(max.X); x++)
        {
            for (int y = Cell(min.Y); y <= Cell(max.Y); y++)
            {
                for (int z = Cell(min.Z); z <= Cell(max.Z); z++)
                {
                    Vector3i point = new(CellCentre(x), CellCentre(y), CellCentre(z));
                    if (!TerrainLeafQuery.TryFindLeaf(terrain, point, out TerrainLeaf leaf)
                        || !resolvedLeaves.Add((leaf.Cursor.NodeIndex, leaf.Origin.X, leaf.Origin.Y, leaf.Origin.Z)))
                    {
                        // A cell with no leaf, or whose leaf was already gathered, adds nothing.
                        continue;
                    }
                    TerrainCommandBlock block = leaf.Block;
                    Vector3d[] vertices = LeafVertices(in leaf);
                    for (int index = 0; index < block.TriangleCount; index++)
                    {
                        TerrainTriangle triangle = block.Triangle(index);
                        if (triangle.I0 >= vertices.Length || triangle.I1 >= vertices.Length || triangle.I2 >= vertices.Length)
                        {
                            continue;
                        }
                        CollisionTriangle collisionTriangle = new(vertices[triangle.I0], vertices[triangle.I1], vertices[triangle.I2]);
                        // Triangles of a gathered leaf are kept only when they reach the box
                        // itself, not just its cells.
                        if (collisionTriangle.Overlaps(min, max))
                        {
                            into.Add(collisionTriangle);
                        }
                    }
                }
            }
        }
    }

    private static Vector3d[] LeafVertices(in TerrainLeaf leaf)
    {
        TerrainCommandBlock block = leaf.Block;
        // The output order matches the block's vertex order, which the triangle indices refer to.
        Vector3d[] vertices = new Vector3d[block.VertexCount];
        for (int index = 0; index < vertices.Length; index++)
        {
            TerrainPackedVertex packed = block.Vertex(index);
            // Mirrored like everything else on the terrain, by the leaf's orientation.
            (int x, int y) = TerrainOrientation.Transform(leaf.Cursor.Orientation, packed.X, packed.Y);
            // Packed x and y are in leaf units; the scale turns them into world units, e.g. 3 at
            // scale 256 is 768 past the origin.
            double worldX = leaf.Origin.X + x * leaf.UnitScale;
            double worldY = leaf.Origin.Y + y * leaf.UnitScale;
            double worldZ = leaf.Origin.Z + packed.Z * leaf.UnitScale;
            // A bound height map lifts each vertex by the map's sample at its world XY.
            if (leaf.Heights.IsBound)
            {
                worldZ += leaf.Heights.Sample(worldX, worldY);
            }
            vertices[index] = new Vector3d(worldX, worldY, worldZ);
        }
        return vertices;
    }

    /// <summary>
    /// Division by 32768 before flooring: 65535 is cell 1, 65536 is cell 2.
    /// </summary>
    private static int Cell(double coordinate)
        => (int)Math.Floor(coordinate / LeafSize);

    /// <summary>A cell index's centre, in world units - the point resolved to find that cell's leaf.</summary>
    private static int CellCentre(int cell)
        => (int)Math.Clamp(cell * (long)LeafSize + LeafSize / 2, int.MinValue, int.MaxValue);

    /// <summary>
    /// One axis of the walk: the next cell boundary in that axis, and the interval between boundaries -
    /// both as fractions of the ray's length.
    /// </summary>
    private readonly record struct AxisStepper(int Step, double Next, double Delta)
    {
        /// <summary>
        /// Next is the fraction at which the ray reaches the first boundary past the origin in its
        /// direction; Delta is the fraction between successive boundaries.
        /// </summary>
        public static AxisStepper Create(double origin, double direction, int cell)
        {
            if (direction > 0)
            {
                // Moving up, the next boundary is the start of the following cell.
                double boundary = (cell + 1L) * (double)LeafSize;
                return new AxisStepper(1, (boundary - origin) / direction, LeafSize / direction);
            }
            if (direction < 0)
            {
                // Moving down, the next boundary is the start of this cell; dividing a negative
                // offset by a negative direction gives a positive fraction.
                double boundary = cell * (double)LeafSize;
                return new AxisStepper(-1, (boundary - origin) / direction, -LeafSize / direction);
            }
            return new AxisStepper(0, double.PositiveInfinity, double.PositiveInfinity);
        }

        /// <summary>
        /// Boundaries are evenly spaced, so each advance adds the same interval.
        /// </summary>
        public AxisStepper Advance() => this with { Next = Next + Delta };
    }
}
