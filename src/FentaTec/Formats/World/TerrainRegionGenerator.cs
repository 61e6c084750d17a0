/*
 * Builds a sparse octree of compact triangle blocks for a square terrain region whose side is 2 *
 * ExtentOf(Exponent). The constructor samples the height callback once onto a grid. Build walks
 * every level from Exponent to LeafExponent and cuts each cell's 3x3 samples into vertical slabs.
 * For each slab, Block clips the fine surface and encodes it together with the coarser target
 * surface its vertices are tied to. Build then adds empty placeholder ancestors, links eight
 * children per node, and returns the two top nodes under each requested parent centre.
 */
using System.Buffers.Binary;

namespace FentaTec.Formats.World;

public sealed class TerrainRegionGenerator
{
    /// <summary>
    /// Finest node level. Here a cell spans LeafSpan samples, so no walls are built.
    /// </summary>
    public const int LeafExponent = 16;

    /// <summary>
    /// Level of the height samples: ExtentOf(17) is 8192, so samples lie 2 * 8192 = 16384 world
    /// units apart.
    /// </summary>
    public const int SampleExponent = 17;

    /// <summary>
    /// Cap on base plus placed vertices per block. It is also the six-bit mask Pack applies to the
    /// source index, which is why Inherit only picks bases below 64.
    /// </summary>
    public const int MaximumVertices = 63;

    private const double SteepSlope = 0.84;

    /// <summary>
    /// Set in the top four bits of each triangle word, above the three 8-bit vertex references.
    /// </summary>
    private const uint RestartRun = 0xF0000000u;

    /// <summary>
    /// Half-size of a node in local block coordinates: X, Y and Z all run from -Unit to Unit.
    /// </summary>
    const int Unit = 24;

    /// <summary>
    /// Shift binds after subtraction, so this is 1 &lt;&lt; 1 = 2 cells, the span of a leaf cell.
    /// </summary>
    private const int LeafSpan = 1 << SampleExponent - LeafExponent;

    /// <summary>
    /// Row-major (Cells + 1) squared samples, indexed y * (Cells + 1) + x.
    /// </summary>
    private readonly double[] _heights;
    private readonly int _cells;
    private readonly long _spacing;

    /// <summary>
    /// Eight triangles over the 3x3 grid numbered row-major 0..8. Each quarter is split along its
    /// diagonal from the low-x, low-y corner.
    /// </summary>
    private static readonly (int A, int B, int C)[] FineTriangles =
    [
        (0, 1, 4), (0, 4, 3), (1, 2, 5), (1, 5, 4), (3, 4, 7), (3, 7, 6), (4, 5, 8), (4, 8, 7),
    ];
    /// <summary>
    /// The same square as two triangles over corners 0, 2, 6 and 8, split along the same 0-8
    /// diagonal.
    /// </summary>
    private static readonly (int A, int B, int C)[] CoarseTriangles = [(0, 2, 8), (0, 8, 6)];

    /// <summary>
    /// For each grid point, the coarse corner it folds onto: 1, 3 and the centre 4 go to 0, 5 goes
    /// to 2, 7 goes to 6, and corners map to themselves.
    /// </summary>
    private static readonly int[] CollapsesTo = [0, 0, 2, 0, 0, 2, 6, 6, 8];

    public TerrainRegionGenerator(int exponent, long minX, long minY, Func<long, long, double> height)
    {
        ArgumentNullException.ThrowIfNull(height);
        ArgumentOutOfRangeException.ThrowIfLessThan(exponent, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(exponent, LeafExponent);

        Exponent = exponent;
        MinX = minX;
        MinY = minY;
        _spacing = 2 * ExtentOf(SampleExponent);
        // Precedence gives 1 << (17 - exponent). For exponent 10 that is 128 cells, and 128 *
        // 16384 = 2097152 = Side.
        _cells = 1 << SampleExponent - exponent;
        _heights = new double[(_cells + 1) * (_cells + 1)];

        // The height callback is only called here; Build and Axis read the stored samples.
        for (var y = 0; y <= _cells; y++)
        for (var x = 0; x <= _cells; x++)
            _heights[y * (_cells + 1) + x] = height(minX + x * _spacing, minY + y * _spacing);
    }

    /// <summary>
    /// Shared node whose 8-byte header has all counts zero; it fills every absent child and root
    /// slot.
    /// </summary>
    public static TerrainGeneratedNode Empty { get; } = new() { Block = new byte[8] };

    /// <summary>
    /// Optional override for outer-edge samples: given a level, world x, world y and raw height, a
    /// non-null result replaces the height and null keeps it.
    /// </summary>
    public Func<int, long, long, double, double?>? Border { get; init; }

    public int Exponent { get; }
    public long MinX { get; }
    public long MinY { get; }

    public long Side => 2 * ExtentOf(Exponent);

    public long Spacing => _spacing;
    public int Cells => _cells;

    /// <summary>
    /// Counts cells with band-clamped samples plus blocks dropped for too many vertices; Build
    /// resets it.
    /// </summary>
    public int Clamped { get; private set; }
    public IReadOnlyList<int> ClampedAt => _clampedAt;
    /// <summary>
    /// Band clamps per level, indexed by exponent; only Exponent..LeafExponent are written.
    /// </summary>
    private readonly int[] _clampedAt = new int[SampleExponent];

    /// <summary>
    /// Indices outside 0..Cells are pulled to the border, so Axis can look one step past the edge.
    /// </summary>
    public double Height(int x, int y) => _heights[
        Math.Clamp(y, 0, _cells) * (_cells + 1) + Math.Clamp(x, 0, _cells)];

    /// <summary>
    /// Throws on a null or empty collection. Root lookups use centre plus or minus
    /// ExtentOf(Exponent), so they only hit slabs whose centres Containing produced; others fall
    /// back to Empty.
    /// </summary>
    public IReadOnlyDictionary<long, TerrainGeneratedNode[]> Build(
        IReadOnlyCollection<long> parentCentresZ)
    {
        ArgumentNullException.ThrowIfNull(parentCentresZ);
        if (parentCentresZ.Count == 0)
            throw new ArgumentException("The region needs a node to hang from.", nameof(parentCentresZ));

        Clamped = 0;
        Array.Clear(_clampedAt);
        // Heights are held between one parent extent below the lowest centre and one above the
        // highest.
        var band = ExtentOf(Exponent - 1);
        var lower = parentCentresZ.Min() - band;
        var upper = parentCentresZ.Max() + band;

        var nodes = new Dictionary<(int Exponent, int CellX, int CellY, long Zone), TerrainGeneratedNode>();
        for (var exponent = Exponent; exponent <= LeafExponent; exponent++)
        {
            var extent = ExtentOf(exponent);
            // Cells per node side: the whole grid at Exponent, halving each level down to 2 at the
            // leaves.
            var span = 1 << SampleExponent - exponent;
            for (var cellY = 0; cellY < _cells; cellY += span)
            for (var cellX = 0; cellX < _cells; cellX += span)
            {
                var grid = new double[9];
                var targets = new double[9];
                var bandClamped = false;
                for (var row = 0; row <= 2; row++)
                for (var column = 0; column <= 2; column++)
                {
                    var x = cellX + column * span / 2;
                    var y = cellY + row * span / 2;
                    var raw = Height(x, y);
                    var edge = x == 0 || y == 0 || x == _cells || y == _cells;
                    // Border is only consulted for samples on the region's outer edge.
                    var value = edge ? Border?.Invoke(exponent,
                        MinX + x * _spacing, MinY + y * _spacing, raw) ?? raw : raw;
                    // Samples stay one unit inside the band. Any change marks the cell, which is
                    // counted once, not once per sample.
                    var clamped = Math.Clamp(value, lower + 1, upper - 1);
                    bandClamped |= clamped != value;
                    grid[row * 3 + column] = clamped;
                    // Targets are the heights seen at the parent level (exponent - 1), snapped to
                    // that level's local unit.
                    var target = edge ? Border?.Invoke(exponent - 1,
                        MinX + x * _spacing, MinY + y * _spacing, raw) ?? raw : raw;
                    // World units per parent local unit: at exponent 16 this is 32768 / 24, about
                    // 1365.3.
                    var step = ExtentOf(exponent - 1) / (double)Unit;
                    targets[row * 3 + column] = Math.Clamp(Math.Round(target / step) * step,
                        lower + step, upper - step);
                }
                if (bandClamped)
                {
                    Clamped++;
                    _clampedAt[exponent]++;
                }

                // Visits each slab of height 2 * extent from the one holding the lowest sample
                // while the slab bottom is at or below the highest sample. Slabs the surface
                // misses return null.
                for (long center = Containing(grid.Min(), extent);
                     center - extent <= grid.Max();
                     center += 2 * extent)
                {
                    var block = Block(cellX, cellY, center, extent, span, grid, targets);
                    if (block is null)
                        continue;
                    nodes[(exponent, cellX, cellY, center)] = new TerrainGeneratedNode { Block = block };
                }
            }
        }

        // Gives each node a full ancestor chain up to Exponent. Missing ancestors become new nodes
        // sharing Empty's block array; TryAdd keeps existing nodes.
        foreach (var chain in nodes.Keys.ToArray())
            for ((int e, int x, int y, long z) = chain; e > Exponent;)
            {
                var spanX = 1 << SampleExponent - (e - 1);
                e -= 1;
                // Rounds down to the parent's span; with span 4, x 6 becomes 4.
                x = x / spanX * spanX;
                y = y / spanX * spanX;
                z = Containing(z, ExtentOf(e));
                nodes.TryAdd((e, x, y, z), new TerrainGeneratedNode { Block = Empty.Block });
            }

        foreach (var ((exponent, cellX, cellY, centerZ), node) in nodes)
        {
            if (exponent == LeafExponent)
                continue;

            var childExtent = ExtentOf(exponent + 1);
            var childSpan = 1 << SampleExponent - (exponent + 1);
            // Bit 0 picks the upper x half, bit 1 the upper y half, bit 2 the upper z half. For
            // example, quadrant 5 is (x + childSpan, y) at centre + childExtent.
            for (var quadrant = 0; quadrant < 8; quadrant++)
                node.Children[quadrant] = nodes.TryGetValue(
                    (exponent + 1, cellX + (quadrant & 1) * childSpan,
                        cellY + (quadrant >> 1 & 1) * childSpan,
                        centerZ + ((quadrant & 4) != 0 ? childExtent : -childExtent)),
                    out var child)
                    ? child
                    : Empty;
        }

        var rooted = ExtentOf(Exponent);
        var roots = new Dictionary<long, TerrainGeneratedNode[]>();
        foreach (var centerZ in parentCentresZ.Distinct())
            roots[centerZ] = new[]
                {
                    nodes.TryGetValue((Exponent, 0, 0, centerZ - rooted), out var floor) ? floor : Empty,
                    nodes.TryGetValue((Exponent, 0, 0, centerZ + rooted), out var ceiling) ? ceiling : Empty,
                };

        return roots;
    }

    /// <summary>
    /// Centre of the aligned slab [k * 2e, (k+1) * 2e) holding z. With extent 4, z 9 gives floor(9
    /// / 8) * 8 + 4 = 12, and z 8 also gives 12.
    /// </summary>
    private static long Containing(double z, long extent) =>
        (long)Math.Floor(z / (2 * extent)) * 2 * extent + extent;

    /// <summary>
    /// Returns null when clipping leaves no triangles, or when the vertex cap is exceeded and there
    /// are no walls to drop. Each fine vertex is stored as a base taken from the target surface, or
    /// as a placed vertex pointing at a base.
    /// </summary>
    private byte[]? Block(int cellX, int cellY, long centreZ, long extent, int span,
        double[] grid, double[] slid, bool skirted = true)
    {
        var points = new (double X, double Y, double Z)[9];
        var targets = new (double X, double Y, double Z)[9];
        for (var q = 0; q < 9; q++)
        {
            // Z is scaled so the slab maps to -Unit..Unit. A height 1000 above centre with extent
            // 16384 gives about 1.46.
            points[q] = ((q % 3 - 1) * Unit, (q / 3 - 1) * Unit, (grid[q] - centreZ) * Unit / extent);
            targets[q] = (points[q].X, points[q].Y, (slid[q] - centreZ) * Unit / extent);
        }

        var fine = new List<(int X, int Y, int Z)>();
        var triangles = new List<(int A, int B, int C)>();
        var index = new Dictionary<(int X, int Y, int Z), int>();
        var fromGrid = new Dictionary<(int X, int Y, int Z), int>();
        RootedHull(FineTriangles, points, fine, index, triangles, fromGrid);
        if (triangles.Count == 0)
            return null;

        // Walls are only added to non-leaf nodes.
        var hung = skirted && span > LeafSpan
            ? Skirt(cellX, cellY, span, fine, index, triangles)
            : new HashSet<(int X, int Y, int Z)>();

        var bases = new List<(int X, int Y, int Z)>();
        RootedHull(CoarseTriangles, targets, bases, new(), new(), new());
        bases = bases.Distinct().ToList();
        var baseIndex = new Dictionary<(int X, int Y, int Z), int>();
        for (var i = 0; i < bases.Count; i++)
            baseIndex[bases[i]] = i;

        var placed = new List<((int X, int Y, int Z) Vertex, int Source)>();
        var placedIndex = new Dictionary<(int X, int Y, int Z), int>();
        // A fine vertex equal to a base needs no entry. Otherwise it becomes a placed vertex tied
        // to a base, or a new base when it is a wall vertex or no base qualifies.
        foreach (var vertex in fine)
        {
            if (baseIndex.ContainsKey(vertex) || placedIndex.ContainsKey(vertex))
                continue;

            var inherited = hung.Contains(vertex) ? -1 : Inherit(vertex);
            if (inherited < 0)
            {
                baseIndex[vertex] = bases.Count;
                bases.Add(vertex);
            }
            else
            {
                placedIndex[vertex] = placed.Count;
                placed.Add((vertex, inherited));
            }
        }

        // On overflow, a block with walls is rebuilt once without them; otherwise the node is
        // dropped and counted.
        if (bases.Count + placed.Count > MaximumVertices)
        {
            if (hung.Count > 0)
                return Block(cellX, cellY, centreZ, extent, span, grid, slid, skirted: false);
            Clamped++;
            return null;
        }

        // A base survives only if a triangle or a placed vertex uses it. The remap keeps survivors
        // in order and rewrites the placed sources and baseIndex.
        var referenced = new HashSet<int>();
        foreach (var i in placed.Select(e => e.Source))
            referenced.Add(i);
        foreach (var (a, b, c) in triangles)
        {
            var corners = (fine[a], fine[b], fine[c]);
            foreach (var vertex in new[] { corners.Item1, corners.Item2, corners.Item3 })
                if (baseIndex.TryGetValue(vertex, out var i))
                    referenced.Add(i);
        }
        var remap = new int[bases.Count];
        var kept = new List<(int X, int Y, int Z)>();
        for (var i = 0; i < bases.Count; i++)
        {
            remap[i] = referenced.Contains(i) ? kept.Count : -1;
            if (remap[i] >= 0)
                kept.Add(bases[i]);
        }
        bases = kept;
        for (var i = 0; i < placed.Count; i++)
            placed[i] = (placed[i].Vertex, remap[placed[i].Source]);
        foreach (var vertex in baseIndex.Keys.ToArray())
        {
            if (remap[baseIndex[vertex]] < 0)
                baseIndex.Remove(vertex);
            else
                baseIndex[vertex] = remap[baseIndex[vertex]];
        }

        // Layout: an 8-byte header of four little-endian 16-bit values (triangle count, triangle
        // bytes, base count, placed count). Then come one 32-bit word per triangle, one per base
        // and one per placed vertex.
        var block = new byte[8 + triangles.Count * 4 + (bases.Count + placed.Count) * 4];
        BinaryPrimitives.WriteUInt16LittleEndian(block, (ushort)triangles.Count);
        BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(2), (short)(triangles.Count * 4));
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(4), (ushort)bases.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(6), (ushort)placed.Count);
        var offset = 8;
        foreach (var (a, b, c) in triangles)
        {
            // Vertex references fill the low 24 bits. Placed vertices are numbered after all
            // bases, matching the write order below.
            var word = Reference(fine[a]) | Reference(fine[b]) << 8 | Reference(fine[c]) << 16
                | unchecked((int)RestartRun);
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(offset), (uint)word);
            offset += 4;
        }
        foreach (var (x, y, z) in bases)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(offset), Pack(x, y, z, 0,
                Axis(cellX, cellY, span, x, y)));
            offset += 4;
        }
        foreach (var ((x, y, z), source) in placed)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(offset),
                Pack(x, y, z, source, Axis(cellX, cellY, span, x, y)));
            offset += 4;
        }

        return block;

        int Inherit((int X, int Y, int Z) vertex)
        {
            // A vertex from the grid first tries the target of its folded corner, so the centre
            // point 4 tries corner 0. The match must be below 64 to fit Pack.
            if (fromGrid.TryGetValue(vertex, out var corner)
                && baseIndex.TryGetValue(Quantised(targets[CollapsesTo[corner]]), out var collapsed)
                && collapsed < 64)
                return collapsed;

            var nearest = -1;
            var best = long.MaxValue;
            // Otherwise picks, among the first 64 bases, the nearest by squared distance that
            // shares the vertex's slab faces and is not a wall vertex. Ties keep the earlier base.
            for (var i = 0; i < Math.Min(bases.Count, 64); i++)
            {
                var (x, y, z) = bases[i];
                if (!SameFaces(vertex, bases[i]) || hung.Contains(bases[i]))
                    continue;
                var distance = (long)(x - vertex.X) * (x - vertex.X)
                    + (long)(y - vertex.Y) * (y - vertex.Y)
                    + (long)(z - vertex.Z) * (z - vertex.Z);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        int Reference((int X, int Y, int Z) vertex) =>
            baseIndex.TryGetValue(vertex, out var i) ? i : bases.Count + placedIndex[vertex];
    }

    /// <summary>
    /// Returns 0 when both central-difference gradients are below SteepSlope, else 1 if the x
    /// gradient is steeper, else 2 (ties give 2). It reads raw samples, without Border or band
    /// clamping.
    /// </summary>
    private int Axis(int cellX, int cellY, int span, int x, int y)
    {
        // Maps local -Unit..Unit back to a sample column; x 0 with span 4 lands on cellX + 2.
        var column = cellX + (int)Math.Round((x + Unit) / (2.0 * Unit) * span);
        var row = cellY + (int)Math.Round((y + Unit) / (2.0 * Unit) * span);
        var step = Math.Max(1, span / 2);
        var gradientX = (Height(column + step, row) - Height(column - step, row)) / (2.0 * step * _spacing);
        var gradientY = (Height(column, row + step) - Height(column, row - step)) / (2.0 * step * _spacing);
        return Math.Max(Math.Abs(gradientX), Math.Abs(gradientY)) < SteepSlope ? 0
            : Math.Abs(gradientX) > Math.Abs(gradientY) ? 1 : 2;
    }

    /// <summary>
    /// Adds vertical wall triangles from each surface edge on the region's outer boundary down to Z
    /// = -Unit. It returns the floor vertices it had to create.
    /// </summary>
    private HashSet<(int X, int Y, int Z)> Skirt(int cellX, int cellY, int span,
        List<(int X, int Y, int Z)> fine, Dictionary<(int X, int Y, int Z), int> fineIndex,
        List<(int A, int B, int C)> triangles)
    {
        var hung = new HashSet<(int X, int Y, int Z)>();
        List<(int Axis, int Side)> sides = [];
        if (cellX == 0) sides.Add((0, -1));
        if (cellX + span == _cells) sides.Add((0, 1));
        if (cellY == 0) sides.Add((1, -1));
        if (cellY + span == _cells) sides.Add((1, 1));

        // Only triangles present before any wall was added are walked, so walls never spawn
        // further walls.
        var count = triangles.Count;
        foreach (var (axis, side) in sides)
        {
            bool onSide(int i) => (axis == 0 ? fine[i].X : fine[i].Y) == side * Unit;
            // Drops degenerate triangles and winds the rest so the normal's component along the
            // side's axis has the side's sign.
            void push(int i, int j, int k)
            {
                if (i == j || j == k || i == k || !Spans(fine[i], fine[j], fine[k])) return;
                var ab = (X: fine[j].X - fine[i].X, Y: fine[j].Y - fine[i].Y, Z: fine[j].Z - fine[i].Z);
                var ac = (X: fine[k].X - fine[i].X, Y: fine[k].Y - fine[i].Y, Z: fine[k].Z - fine[i].Z);
                var normal = axis == 0
                    ? (long)ab.Y * ac.Z - (long)ab.Z * ac.Y
                    : (long)ab.Z * ac.X - (long)ab.X * ac.Z;
                triangles.Add(normal * side > 0 ? (i, j, k) : (i, k, j));
            }

            for (var t = 0; t < count; t++)
            {
                var (a, b, c) = triangles[t];
                var how = new[] { (a, b), (b, c), (c, a) };
                foreach (var (p, q) in how)
                {
                    var v = (fine[p], fine[q]);
                    if (!onSide(p) || !onSide(q)) continue;

                    // Edges already on the floor need no wall.
                    if (v.Item1.Z == -Unit && v.Item2.Z == -Unit)
                        continue;

                    var near = Node(fine[p]);
                    var far = Node(fine[q]);
                    // Edge p-q and its floor copies far-near form a quad split into two triangles.
                    push(p, q, far);
                    push(p, far, near);
                }
            }
        }
        return hung;

        int Node((int X, int Y, int Z) top)
        {
            (int X, int Y, int Z) vertex = (top.X, top.Y, -Unit);
            if (!fineIndex.TryGetValue(vertex, out var found))
            {
                found = fine.Count;
                fineIndex[vertex] = found;
                fine.Add(vertex);
                hung.Add(vertex);
            }
            return found;
        }
    }

    /// <summary>
    /// The three points span a triangle when any component of ab x ac is non-zero; long products
    /// keep the test exact.
    /// </summary>
    private static bool Spans((int X, int Y, int Z) a, (int X, int Y, int Z) b, (int X, int Y, int Z) c)
    {
        var ab = (X: b.X - a.X, Y: b.Y - a.Y, Z: b.Z - a.Z);
        var ac = (X: c.X - a.X, Y: c.Y - a.Y, Z: c.Z - a.Z);
        return (long)ab.Y * ac.Z - (long)ab.Z * ac.Y != 0
            || (long)ab.Z * ac.X - (long)ab.X * ac.Z != 0
            || (long)ab.X * ac.Y - (long)ab.Y * ac.X != 0;
    }

    /// <summary>
    /// Clips each mesh triangle to the slab -Unit &lt;= Z &lt;= Unit and rounds corners to shared
    /// integer vertices. It then fans the polygon into faces, skipping repeated corners and
    /// collinear triples. A triangle cut by both planes can keep up to five corners.
    /// </summary>
    internal static void RootedHull((int A, int B, int C)[] mesh, (double X, double Y, double Z)[] points,
        List<(int X, int Y, int Z)> into, Dictionary<(int X, int Y, int Z), int> index,
        List<(int A, int B, int C)> faces, Dictionary<(int X, int Y, int Z), int> grids)
    {
        const int Limit = Unit;
        const int Floor = -Unit;

        foreach (var (a, b, c) in mesh)
        {
            List<(double X, double Y, double Z, int Source)> polygon =
            [
                (points[a].X, points[a].Y, points[a].Z, a),
                (points[b].X, points[b].Y, points[b].Z, b),
                (points[c].X, points[c].Y, points[c].Z, c),
            ];
            polygon = Clip(Clip(polygon, Floor, keepAbove: true), Limit, keepAbove: false);
            if (polygon.Count < 3) continue;

            var corners = new int[polygon.Count];
            for (var i = 0; i < polygon.Count; i++)
            {
                var vertex = Quantised((polygon[i].X, polygon[i].Y, polygon[i].Z));
                if (!index.TryGetValue(vertex, out var existing))
                {
                    existing = into.Count;
                    index[vertex] = existing;
                    into.Add(vertex);
                }

                // Corners made by clipping carry Source -1; for grid corners, the first source
                // seen for a vertex wins.
                if (polygon[i].Source >= 0)
                    grids.TryAdd(vertex, polygon[i].Source);
                corners[i] = existing;
            }

            for (var i = 1; i + 1 < corners.Length; i++)
            {
                if (corners[0] == corners[i] || corners[i] == corners[i + 1] || corners[0] == corners[i + 1]
                    || !Spans(into[corners[0]], into[corners[i]], into[corners[i + 1]]))
                    continue;

                faces.Add((corners[0], corners[i], corners[i + 1]));
            }
        }
    }

    /// <summary>
    /// One clipping pass against Z = plane, keeping the side named by keepAbove. Points on the
    /// plane count as inside.
    /// </summary>
    private static List<(double X, double Y, double Z, int Source)> Clip(
        List<(double X, double Y, double Z, int Source)> polygon, double plane, bool keepAbove)
    {
        var result = new List<(double X, double Y, double Z, int Source)>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var from = polygon[i];
            var to = polygon[(i + 1) % polygon.Count];
            var inside = keepAbove ? from.Z >= plane : from.Z <= plane;
            var entering = keepAbove ? to.Z >= plane : to.Z <= plane;
            if (inside) result.Add(from);
            if (inside != entering)
            {
                // From Z -30 to -10 against -24, along is 6 / 20 = 0.3.
                var along = (plane - from.Z) / (to.Z - from.Z);
                result.Add((from.X + (to.X - from.X) * along, from.Y + (to.Y - from.Y) * along, plane, -1));
            }
        }
        return result;
    }

    private static (int X, int Y, int Z) Quantised((double X, double Y, double Z) p) =>
        ((int)Math.Round(p.X), (int)Math.Round(p.Y), Math.Clamp((int)Math.Round(p.Z), -Unit, Unit));

    /// <summary>
    /// A vertex with X = Unit only accepts candidates with X = Unit, and likewise for each face it
    /// lies on.
    /// </summary>
    private static bool SameFaces((int X, int Y, int Z) vertex, (int X, int Y, int Z) candidate) =>
        (Math.Abs(vertex.X) != Unit || candidate.X == vertex.X)
        && (Math.Abs(vertex.Y) != Unit || candidate.Y == vertex.Y)
        && (Math.Abs(vertex.Z) != Unit || candidate.Z == vertex.Z);

    /// <summary>
    /// Half-size of a level-e node in world units, 2^30 &gt;&gt; e: 16384 at 16, 8192 at 17.
    /// </summary>
    private static long ExtentOf(int exponent) => (1L << 30) >> exponent;

    /// <summary>
    /// Bits 26-31 hold x + Unit, 20-25 y + Unit and 14-19 z + Unit; axis appears twice, at 8-9 and
    /// 6-7; bits 0-5 hold the source. Coordinates 0..48 fit six bits.
    /// </summary>
    private static uint Pack(int x, int y, int z, int source, int axis) =>
        (uint)((x + Unit) << 26 | (y + Unit) << 20 | (z + Unit) << 14
            | axis << 8 | axis << 6 | (source & MaximumVertices));
}
