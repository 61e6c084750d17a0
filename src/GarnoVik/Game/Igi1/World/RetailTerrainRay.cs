/*
 * Finds where a segment from s to e first meets terrain stored as a sparse octree whose leaves
 * hold packed triangle lists. Walk descends from a caller-supplied cursor with an explicit stack,
 * pushing each parent's children in an order derived from the segment direction. It culls children
 * with a cheap integer box test and then SlabTest, both padded by 16385 units on Z. At leaf depth
 * it hands the node to LeafTest, which rebuilds world-space vertices (orientation, translation,
 * optional height patch) and keeps the triangle hit closest to s. The stack, order table and
 * vertex buffers are instance fields reused by every call, so concurrent calls on one instance
 * would overwrite each other's state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// Sparse ordered TerrainOctree ray traversal that tests the triangle commands of each reached leaf.
/// </summary>
public sealed class RetailTerrainRay
{
    /// <summary>
    /// Node depth is derived as 30 minus the entry's Shift, so an entry whose Shift is 14 or less
    /// is a leaf and goes to LeafTest instead of being expanded.
    /// </summary>
    public const int LeafDepth = 16;

    /// <summary>
    /// Extent is the box's full width and its half is the child offset; Orientation is already
    /// composed with every ancestor's, and Node indexes the octree.
    /// </summary>
    private readonly record struct Entry(int Extent, int Shift, int Orientation, int Cx, int Cy, int Cz, int Node);

    private readonly TerrainOctree _tree;
    private readonly TerrainCommands _commands;
    private readonly IReadOnlyList<TerrainDiscardRegion> _discards;
    private readonly TerrainHeightBindings? _heights;

    public RetailTerrainRay(TerrainOctree tree, TerrainCommands commands,
        IReadOnlyList<TerrainDiscardRegion> discards, TerrainHeightBindings? heights = null)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _discards = discards ?? throw new ArgumentNullException(nameof(discards));
        // An empty binding set is stored as null so LeafTest skips the per-leaf Resolve call.
        _heights = heights is { IsEmpty: false } ? heights : null;
    }

    /// <summary>
    /// Sized at nine entries per level down to leaf depth: the expanded parent stays on the stack
    /// under up to eight children at each level.
    /// </summary>
    private const int MaxStack = 9 * LeafDepth;
    private readonly Entry[] _stack = new Entry[MaxStack];
    /// <summary>
    /// Parallel to _stack; cleared when an interior entry is expanded, so meeting it again after
    /// its children are popped just removes it.
    /// </summary>
    private readonly bool[] _firstVisit = new bool[MaxStack];
    private readonly int[] _order = new int[8];
    /// <summary>
    /// Leaf vertex buffers, enlarged by LeafTest when a block holds more vertices; they are never
    /// shrunk.
    /// </summary>
    private double[] _vx = new double[64];
    private double[] _vy = new double[64];
    private double[] _vz = new double[64];

    private static void Grow(Vector3d p, ref double minX, ref double minY, ref double minZ,
        ref double maxX, ref double maxY, ref double maxZ)
    {
        // A coordinate only needs to be promoted into the AABB that tests it first.
        if (p.X > maxX) maxX = p.X;
        else if (p.X < minX) minX = p.X;
        if (p.Y > maxY) maxY = p.Y;
        else if (p.Y < minY) minY = p.Y;
        if (maxZ < p.Z) maxZ = p.Z;
        else if (p.Z < minZ) minZ = p.Z;
    }

    private static int Trunc(double value) => IgiMath.TruncToInt32(value);

    private static int Floor(double value)
    {
        int i = IgiMath.TruncToInt32(value);
        return value < 0 && i != value ? i - 1 : i;
    }

    private static double Dist2(Vector3d a, Vector3d b)
    {
        X87 dx = (X87)a.X - (X87)b.X;
        X87 dy = (X87)a.Y - (X87)b.Y;
        X87 dz = (X87)a.Z - (X87)b.Z;
        return (dz * dz + dy * dy + dx * dx).Value;
    }

    private static double Dist(Vector3d a, Vector3d b) => X87.SquareRoot(Dist2(a, b));

    private bool Vetoed(Vector3d p)
    {
        foreach (var r in _discards)
        {
            // Three exclusive-or comparisons, one per axis.
            if ((p.X > r.MinX) != (p.X > r.MaxX) &&
                (p.Y > r.MinY) != (p.Y > r.MaxY) &&
                (p.Z > r.MinZ) != (p.Z > r.MaxZ))
                return true;
        }
        return false;
    }

    private bool Walk(in TerrainDescentCursor cursor, Vector3d s, Vector3d e,
        out Vector3d hit, out float nx, out float ny, out float nz, out bool front)
    {
        hit = default;
        nx = ny = nz = 0;
        front = false;
        // Integer bounds of the segment used for the quick child rejection before the more
        // expensive SlabTest.
        int sx0 = Trunc(Math.Min(s.X, e.X)), sx1 = Trunc(Math.Max(s.X, e.X));
        int sy0 = Trunc(Math.Min(s.Y, e.Y)), sy1 = Trunc(Math.Max(s.Y, e.Y));
        int sz0 = Trunc(Math.Min(s.Z, e.Z)), sz1 = Trunc(Math.Max(s.Z, e.Z));
        float[] d = { ((X87)e.X - (X87)s.X).F, ((X87)e.Y - (X87)s.Y).F, ((X87)e.Z - (X87)s.Z).F };
        float adx = MathF.Abs(d[0]), ady = MathF.Abs(d[1]), adz = MathF.Abs(d[2]);
        int major, second, third;
        // The major axis has the largest |d| component, with ties falling to later axes; for
        // example d = (3, -5, 1) gives major 1, second 0 and third 2.
        if (adx > ady && adx > adz)
        {
            major = 0;
            if (!(ady > adz))
            {
                second = 2;
                third = 1;
            }
            else
            {
                second = 1;
                third = 2;
            }
        }
        else if (ady > adz)
        {
            major = 1;
            if (!(adx > adz))
            {
                second = 2;
                third = 0;
            }
            else
            {
                second = 0;
                third = 2;
            }
        }
        else
        {
            major = 2;
            if (!(adx > ady))
            {
                second = 1;
                third = 0;
            }
            else
            {
                second = 0;
                third = 1;
            }
        }
        // Each flag is 1 when the segment moves toward + on that axis.
        int a0 = d[major] > 0 ? 1 : 0;
        int a1 = d[second] > 0 ? 1 : 0;
        int a2 = d[third] > 0 ? 1 : 0;
        // Octant bit 0 is the X half, bit 1 Y, bit 2 Z. For d = (3, -5, 1), k = 0 gives octant 5
        // (+X, -Y, +Z, where the segment heads) and k = 7 gives octant 2 (-X, +Y, -Z, where it
        // starts); children are pushed in this order, so the LIFO pop visits the start side first.
        for (int k = 0; k < 8; k++)
            _order[k] = (a0 ^ (k & 1)) << major | (a1 ^ ((k >> 1) & 1)) << second | (a2 ^ ((k >> 2) & 1)) << third;

        int sp = 0;
        _stack[0] = new(cursor.Extent, cursor.Shift, cursor.Orientation,
            cursor.Centre.X, cursor.Centre.Y, cursor.Centre.Z, cursor.NodeIndex);
        _firstVisit[0] = true;
        // The search stops at the first leaf that reports a hit, so the push order decides which
        // leaf is tested first.
        while (sp >= 0)
        {
            // Each stack entry carries the already-composed orientation.
            ref readonly var item = ref _stack[sp];
            int depth = 30 - item.Shift;
            if (depth >= LeafDepth)
            {
                if (LeafTest(in item, s, e, d, out hit, out nx, out ny, out nz, out front))
                    return true;
                sp--;
                continue;
            }

            if (!_firstVisit[sp])
            {
                sp--;
                continue;
            }

            _firstVisit[sp] = false;
            var node = _tree[item.Node];
            int half = item.Extent >>> 1;
            // Each low bit of the octant selects -half (0) or +half (1) on its axis.
            for (int ord = 0; ord < 8; ord++)
            {
                int n = _order[ord];
                // The octant is mapped through the parent's orientation to the slot it occupies in
                // the node's child mask and child table.
                int slot = TerrainOrientation.Slots[8 * item.Orientation + n];
                // Skip octants absent from the node's child mask.
                if ((node.ChildMask & (1 << slot)) == 0) continue;
                // Offsets are computed in long before narrowing to int; for example Cx = 1000 with
                // Extent 64 gives half 32 and centres 968 (bit 0 clear) or 1032 (bit 0 set).
                long ncx = item.Cx + (long)half * ((2 * (n & 1)) - 1);
                long ncy = item.Cy + (long)half * ((n & 2) - 1);
                long ncz = item.Cz + (long)half * (((n >> 1) & 2) - 1);
                // Z limits are widened by 16385 on both sides, matching the Z padding in SlabTest.
                if (sx0 > ncx + half || sx1 < ncx - half ||
                    sy0 > ncy + half || sy1 < ncy - half ||
                    sz0 > ncz + half + 16385L || sz1 < ncz - half - 16385L)
                    continue;
                if (!SlabTest(ncx, ncy, ncz, half, s, e, d, major, second, third)) continue;
                sp++;
                _firstVisit[sp] = true;
                // A child has half the extent and one less Shift, which is one level deeper.
                _stack[sp] = new(half, item.Shift - 1, TerrainOrientation.Compose(item.Orientation, (int)node.Orientation(slot)),
                    (int)ncx, (int)ncy, (int)ncz, node.Child(slot));
            }
        }
        return false;
    }

    /// <summary>Direction-dependent slab test of the segment against a child box padded on the Z axis.</summary>
    private static bool SlabTest(long cx, long cy, long cz, int h, Vector3d s, Vector3d e,
        float[] d, int major, int second, int third)
    {
        // X and Y use the true half-width and Z uses half-width plus 16385; amo holds the same
        // values in double.
        float lo = h, hi = ((X87)lo + (X87)16385f).F;
        double[] c = { cx, cy, cz };
        double[] bmin = { ((X87)c[0] - (X87)lo).Value, ((X87)c[1] - (X87)lo).Value, ((X87)c[2] - (X87)hi).Value };
        double[] bmax = { ((X87)lo + (X87)c[0]).Value, ((X87)lo + (X87)c[1]).Value, ((X87)hi + (X87)c[2]).Value };
        double[] amo = { lo, lo, h + 16385L };
        double[] ps = { s.X, s.Y, s.Z };
        double[] pe = { e.X, e.Y, e.Z };
        // For each axis, the face tested is the one on the side the segment travels toward (c +
        // amo for d ≥ 0, c − amo otherwise); plane is the parameter where the segment's line
        // crosses it, not limited to the segment.
        foreach (int v in (ReadOnlySpan<int>)[major, second, third])
        {
            X87 plane = ((X87)((X87)c[v] + (X87)(d[v] < 0 ? -amo[v] : amo[v])).Value - (X87)ps[v]) / ((X87)pe[v] - (X87)ps[v]);
            int u = (v + 1) % 3, w = (v + 2) % 3;
            // The cross-axis coordinates at the face plane must lie within the box, bounds included.
            double pu = (((X87)pe[u] - (X87)ps[u]) * plane + (X87)ps[u]).Value;
            double pw = (((X87)pe[w] - (X87)ps[w]) * plane + (X87)ps[w]).Value;
            // One face crossing inside the box's cross-section is enough to accept the child.
            if (bmin[u] <= pu && pu <= bmax[u] && bmin[w] <= pw && pw <= bmax[w]) return true;
        }
        return false;
    }

    /// <summary>Unpacks the leaf's vertices and returns the nearest triangle hit along the segment.</summary>
    private bool LeafTest(in Entry leaf, Vector3d s, Vector3d e, float[] d,
        out Vector3d hit, out float nx, out float ny, out float nz, out bool front)
    {
        TerrainCommandBlock block = default;
        hit = default;
        nx = ny = nz = 0;
        front = false;
        var node = _tree[leaf.Node];
        // A missing command block or one with no triangles means no hit in this leaf.
        if (!_commands.TryGetBlock(node.CommandOffset, ref block) || block.TriangleCount <= 0)
            return false;

        int orientation = leaf.Orientation;
        int depth = 30 - leaf.Shift;
        // Orientation bit 4 mirrors X, which reverses the triangle winding, so the normal is
        // flipped again at the end.
        float sign = (orientation & 4) != 0 ? -1f : 1f;
        // Packed units scale with depth; at depth 16, 1073741824 >> 16 is 16384, and 16384 / 24 ≈
        // 682.67 world units per packed step.
        double scale = ((X87)(double)(1073741824 >> depth) * (X87)(1.0 / 24.0)).Value;
        int vertexCount = block.VertexCount;
        if (_vx.Length < vertexCount)
        {
            _vx = new double[vertexCount];
            _vy = new double[vertexCount];
            _vz = new double[vertexCount];
        }

        double ox = leaf.Cx;
        double oy = leaf.Cy;
        double oz = leaf.Cz;
        // One binding is resolved per leaf, at the leaf centre, and then applied to every vertex
        // of that leaf.
        TerrainHeightBinding patch = _heights?.Resolve(new Vector3d(ox, oy, oz)) ?? default;
        for (int k = 0; k < vertexCount; k++)
        {
            TerrainPackedVertex vertex = block.Vertex(k);
            double x = ((X87)(double)vertex.X * (X87)scale).Value;
            double y = ((X87)(double)vertex.Y * (X87)scale).Value;
            double z = ((X87)(double)vertex.Z * (X87)scale).Value;
            if ((orientation & 4) != 0)
                x = -x;
            // Bit 1 rotates a quarter turn in XY, counter-clockwise ((1, 0) becomes (0, 1)) when
            // bit 2 is clear and clockwise when it is set; bit 2 alone turns a half turn.
            if ((orientation & 1) != 0)
            {
                if ((orientation & 2) == 0)
                    (x, y) = (-y, x);
                else
                    (x, y) = (y, -x);
            }
            else if ((orientation & 2) != 0)
            {
                x = -x;
                y = -y;
            }
            // Vertices are translated to the leaf centre before the height patch, which samples by
            // world X and Y.
            _vx[k] = X87.Add(x, ox);
            _vy[k] = X87.Add(y, oy);
            _vz[k] = X87.Add(z, oz);
            if (patch.IsBound)
                _vz[k] = Patch(in patch, _vx[k], _vy[k], _vz[k]);
        }

        Vector3d best = e;
        float bestX = 0, bestY = 0, bestZ = 0;
        bool found = false;
        float adx = MathF.Abs(((X87)s.X - (X87)e.X).F);
        float ady = MathF.Abs(((X87)s.Y - (X87)e.Y).F);
        float adz = MathF.Abs(((X87)s.Z - (X87)e.Z).F);
        // The dominant axis of the segment is used only to check that a hit lies between s and e.
        int axis = adx > ady && adx > adz ? 0 : ady > adz ? 1 : 2;
        for (int t = 0; t < block.TriangleCount; t++)
        {
            TerrainTriangle triangle = block.Triangle(t);
            int i0 = triangle.I0;
            int i1 = triangle.I1;
            int i2 = triangle.I2;
            // Triangles indexing past the unpacked vertex count are skipped.
            if (!(i0 < vertexCount && i1 < vertexCount && i2 < vertexCount)) continue;

            double e1x = X87.Add(_vx[i1], -_vx[i0]);
            double e1y = X87.Add(_vy[i1], -_vy[i0]);
            double e1z = X87.Add(_vz[i1], -_vz[i0]);
            double e2x = X87.Add(_vx[i2], -_vx[i0]);
            double e2y = X87.Add(_vy[i2], -_vy[i0]);
            double e2z = X87.Add(_vz[i2], -_vz[i0]);
            // The unit normal is e1 × e2 normalised, built from the edges from vertex 0 to
            // vertices 1 and 2.
            double crossX = ((X87)e2z * (X87)e1y - (X87)e1z * (X87)e2y).Value;
            double crossY = (-((X87)e2z * (X87)e1x - (X87)e1z * (X87)e2x)).Value;
            double crossZ = ((X87)e1x * (X87)e2y - (X87)e2x * (X87)e1y).Value;
            X87 length = X87.Sqrt((X87)crossX * (X87)crossX + (X87)crossY * (X87)crossY + (X87)crossZ * (X87)crossZ);
            X87 inverse = (X87)1d / length;
            float tnx = (inverse * (X87)crossX).F;
            float tny = (inverse * (X87)crossY).F;
            float tnz = (inverse * (X87)crossZ).F;
            float fe1x = X87.ToFloat(e1x);
            float fe1y = X87.ToFloat(e1y);
            float fe1z = X87.ToFloat(e1z);
            float fe2x = X87.ToFloat(e2x);
            float fe2y = X87.ToFloat(e2y);
            float fe2z = X87.ToFloat(e2z);
            float px = ((X87)s.X - (X87)_vx[i0]).F;
            float py = ((X87)s.Y - (X87)_vy[i0]).F;
            float pz = ((X87)s.Z - (X87)_vz[i0]).F;
            X87 denominator = (X87)d[1] * (X87)tny + (X87)d[0] * (X87)tnx + (X87)tnz * (X87)d[2];
            // A segment within 1e-5 of parallel to the triangle's plane (|d·n| small) is skipped.
            if (!(denominator.Value > 1e-5f || denominator.Value < -1e-5f)) continue;

            X87 along = ((X87)pz * (X87)tnz + (X87)px * (X87)tnx + (X87)py * (X87)tny) / denominator;
            // q is the segment line's crossing of the triangle's plane, relative to vertex 0: q =
            // p − along·d, which makes q·n zero.
            float qx = ((X87)px - along * (X87)d[0]).F;
            float qy = ((X87)py - along * (X87)d[1]).F;
            float qz = ((X87)pz - along * (X87)d[2]).F;
            if (!InTriangle(qx, qy, qz, fe1x, fe1y, fe1z, fe2x, fe2y, fe2z, tnx, tny, tnz)) continue;

            var point = new Vector3d(((X87)(double)qx + (X87)_vx[i0]).Value,
                ((X87)(double)qy + (X87)_vy[i0]).Value,
                ((X87)(double)qz + (X87)_vz[i0]).Value);
            double onAxis = axis == 1 ? point.Y : axis == 0 ? point.X : point.Z;
            double from = axis == 1 ? s.Y : axis == 0 ? s.X : s.Z;
            double to = axis == 1 ? e.Y : axis == 0 ? e.X : e.Z;
            // best starts at e, so a hit must lie strictly closer to s than e does, and an
            // equal-distance later triangle does not replace an earlier one.
            if (Math.Min(from, to) <= onAxis && onAxis <= Math.Max(from, to) && Dist2(s, best) > Dist2(s, point))
            {
                best = point;
                bestX = tnx;
                bestY = tny;
                bestZ = tnz;
                found = true;
            }
        }

        if (!found)
            return false;
        nx = ((X87)bestX * (X87)sign).F;
        ny = ((X87)bestY * (X87)sign).F;
        nz = ((X87)bestZ * (X87)sign).F;
        // front is true when the segment runs against the final normal, that is n·(e − s) < 0.
        X87 facing = (X87)nz * ((X87)e.Z - (X87)s.Z) + (X87)ny * ((X87)e.Y - (X87)s.Y) + (X87)nx * ((X87)e.X - (X87)s.X);
        front = facing.Value < 0d;
        hit = best;
        return true;
    }

    /// <summary>
    /// Bilinearly interpolates the four grid corners around the vertex's patch coordinates, then
    /// adds (height − 64)·256 to z; for example corners 64 and 66 at fx = 0.5 and fy = 0 give 65,
    /// so z rises by 256.
    /// </summary>
    private static double Patch(in TerrainHeightBinding patch, double x, double y, double z)
    {
        float ox = X87.ToFloat(patch.OriginX);
        float oy = X87.ToFloat(patch.OriginY);
        float scale = X87.ToFloat(patch.Scale);
        X87 patchX = ((X87)x - (X87)ox) * (X87)scale;
        float localY = (((X87)y - (X87)oy) * (X87)scale).F;
        int cell = Trunc(patchX.Value);
        int row = Trunc(localY);
        X87 fx = patchX - (X87)(float)cell;
        X87 fy = (X87)localY - (X87)(float)row;
        TerrainHeightGrid grid = patch.Grid;
        double h00 = Corner(in grid, cell, row);
        double h10 = Corner(in grid, cell + 1, row);
        double h01 = Corner(in grid, cell, row + 1);
        double h11 = Corner(in grid, cell + 1, row + 1);
        X87 lower = (X87)h00 + (X87)(h10 - h00) * fx;
        return (((fx * (X87)(h11 - h01) + (X87)h01 - lower) * fy + lower - (X87)64.0) *
            (X87)256f + (X87)z).Value;
    }

    /// <summary>
    /// Out-of-range corner indices are clamped to 0..Size, so points beyond the patch edge reuse
    /// the edge heights.
    /// </summary>
    private static int Corner(in TerrainHeightGrid grid, int x, int y) =>
        grid.Corner(Math.Clamp(x, 0, grid.Size), Math.Clamp(y, 0, grid.Size));

    /// <summary>
    /// Solves q = v·e1 + u·e2 in the coordinate plane that drops the normal's largest component,
    /// which keeps the 2D determinant away from zero for steep triangles. It accepts u in [−1e-5,
    /// 1.00001], v ≥ −1e-5 and u + v ≤ 1.00001, so points on or just past an edge count as inside.
    /// </summary>
    private static bool InTriangle(float px, float py, float pz, float e1x, float e1y, float e1z,
        float e2x, float e2y, float e2z, float nx, float ny, float nz)
    {
        bool inside = true;
        float absNX = MathF.Abs(nx), absNY = MathF.Abs(ny), absNZ = MathF.Abs(nz);
        X87 d, u, v;
        if (absNY > absNX && absNY > absNZ)
        {
            d = (X87)e2z * (X87)e1x - (X87)e2x * (X87)e1z;
            // A zero determinant marks the point as outside, but the rest of the computation still
            // runs before the result is returned.
            inside &= d.Value != 0;
            u = ((X87)e1x * (X87)pz - (X87)px * (X87)e1z) / d;
            // v is recovered through whichever e1 component has the larger magnitude, which avoids
            // dividing by a near-zero component.
            if (MathF.Abs(e1x) > MathF.Abs(e1z))
                v = ((X87)px - u * (X87)e2x) / (X87)e1x;
            else
            {
                inside &= e1z != 0;
                v = ((X87)pz - u * (X87)e2z) / (X87)e1z;
            }
        }
        else if (absNZ > absNX)
        {
            d = (X87)e1x * (X87)e2y - (X87)e2x * (X87)e1y;
            inside &= d.Value != 0;
            u = ((X87)e1x * (X87)py - (X87)px * (X87)e1y) / d;
            if (MathF.Abs(e1x) > MathF.Abs(e1y))
                v = ((X87)px - u * (X87)e2x) / (X87)e1x;
            else
            {
                inside &= e1y != 0;
                v = ((X87)py - u * (X87)e2y) / (X87)e1y;
            }
        }
        else
        {
            d = (X87)e2z * (X87)e1y - (X87)e1z * (X87)e2y;
            inside &= d.Value != 0;
            u = ((X87)pz * (X87)e1y - (X87)py * (X87)e1z) / d;
            if (MathF.Abs(e1y) > MathF.Abs(e1z))
                v = ((X87)py - u * (X87)e2y) / (X87)e1y;
            else
            {
                inside &= e1z != 0;
                v = ((X87)pz - u * (X87)e2z) / (X87)e1z;
            }
        }

        if (u.Value < -1e-5f || u.Value > 1.00001f) inside = false;
        if (v.Value < -1e-5f || (v + u).Value > 1.00001f) inside = false;
        return inside;
    }
}
