using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Casts a segment through the terrain octree and returns the nearest leaf triangle it crosses, with that triangle's normal and which side
/// the segment struck.
/// </summary>
public sealed class RetailTerrainRay
{
    /// <summary>
    /// Depth (30 minus the entry's shift) at which the walk treats a node as a leaf.
    /// </summary>
    public const int LeafDepth = 16;

    /// <summary>
    /// Capacity of the walk's explicit stack.
    /// </summary>
    private const int MaxStack = 144;

    private readonly TerrainOctree _tree;

    private readonly TerrainCommands _commands;

    private readonly TerrainData? _live;

    private readonly IReadOnlyList<TerrainDiscardRegion> _discards;

    private readonly TerrainHeightBindings? _heights;

    // the walk's explicit stack: entries and visited flags in parallel arrays, plus the eight child visiting positions. Held as fields and
    // reused across calls rather than allocated.

    private readonly Entry[] _stack = new Entry[MaxStack];

    private readonly bool[] _firstVisit = new bool[MaxStack];

    private readonly int[] _order = new int[8];

    // one leaf block's transformed vertices. Held as fields and grown when a block holds more vertices than they fit.

    private double[] _vx = new double[64];

    private double[] _vy = new double[64];

    private double[] _vz = new double[64];

    /// <summary>
    /// Walks the given octree and command buffer.
    /// </summary>
    public RetailTerrainRay(
        TerrainOctree tree,
        TerrainCommands commands,
        IReadOnlyList<TerrainDiscardRegion> discards,
        TerrainHeightBindings? heights = null)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _discards = discards ?? throw new ArgumentNullException(nameof(discards));
        // An empty height set is dropped, so every leaf skips patching.
        _heights = heights is { IsEmpty: false } ? heights : null;
    }

    /// <summary>
    /// Walks the octree and command buffer of loaded terrain, read afresh on every call.
    /// </summary>
    public RetailTerrainRay(
        TerrainData terrain,
        IReadOnlyList<TerrainDiscardRegion> discards,
        TerrainHeightBindings? heights = null)
    {
        _live = terrain ?? throw new ArgumentNullException(nameof(terrain));
        _discards = discards ?? throw new ArgumentNullException(nameof(discards));
        _heights = heights is { IsEmpty: false } ? heights : null;
    }

    /// <summary>
    /// With live terrain, the octree and commands are re-read on each access, so a swap takes
    /// effect mid-walk.
    /// </summary>
    private TerrainOctree Tree => _live?.Octree ?? _tree;

    private TerrainCommands Commands => _live?.Commands ?? _commands;

    private static void Grow(Vector3d point, ref double minX, ref double minY, ref double minZ,
        ref double maxX, ref double maxY, ref double maxZ)
    {
        // The else means a point can raise the maximum or lower the minimum on an axis, but not
        // both. This is sound only when min is not above max beforehand.
        if (point.X > maxX) maxX = point.X; else if (point.X < minX) minX = point.X;
        if (point.Y > maxY) maxY = point.Y; else if (point.Y < minY) minY = point.Y;
        if (point.Z > maxZ) maxZ = point.Z; else if (point.Z < minZ) minZ = point.Z;
    }

    private static int Trunc(double value) => IgiMath.TruncToInt32(value);

    /// <summary>
    /// Floor through truncation, stepping down for negative values that are not whole.
    /// </summary>

    private static int Floor(double value)
    {
        var truncated = IgiMath.TruncToInt32(value);
        // Truncation rounds toward zero, so a negative non-whole value steps down by one. For
        // example, -2.5 truncates to -2 and returns -3, while -2.0 stays -2.
        return value < 0.0 && truncated != value ? truncated - 1 : truncated;
    }

    private static double Dist2(Vector3d a, Vector3d b)
    {
        X87 dx = (X87)a.X - (X87)b.X;
        X87 dy = (X87)a.Y - (X87)b.Y;
        X87 dz = (X87)a.Z - (X87)b.Z;
        return (dz * dz + dy * dy + dx * dx).Value;
    }

    private static double Dist(Vector3d a, Vector3d b) => X87.SquareRoot(Dist2(a, b));

    /// <summary>
    /// Casts each segment through the terrain. The walk starts at the deepest node whose cell holds the
    /// segment's whole box (padded in Z as the child test is); a hit that no discard region holds and that
    /// lies nearer than the slot's own replaces it, with the triangle's normal and the side struck. A
    /// terrain hit names no struck object.
    /// </summary>
    public void Cast(ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends, Span<RetailRayResult> results)
    {
        for (var i = 0; i < results.Length; i++)
        {
            Vector3d s = starts[i];
            Vector3d e = ends[i];
            double minX = s.X, minY = s.Y, minZ = s.Z, maxX = s.X, maxY = s.Y, maxZ = s.Z;
            Grow(e, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            var low = new Vector3i(Floor(minX), Floor(minY), Floor(minZ) - 16385);
            var high = new Vector3i(Floor(maxX), Floor(maxY), Floor(maxZ) + 16385);
            TerrainDescentCursor cursor = TerrainPointDescent.Descend(
                Tree, low, TerrainPointDescent.DepthForBounds(low, high));
            if (!Walk(in cursor, s, e, out Vector3d hit, out float nx, out float ny, out float nz, out bool front)
                || Vetoed(hit))
            {
                continue;
            }

            double distance = Dist(s, hit);
            if (results[i].Hit && !(distance < results[i].Distance))
            {
                continue;
            }

            results[i] = new RetailRayResult
            {
                Point = hit,
                Hit = true,
                Distance = distance,
                NormalX = nx,
                NormalY = ny,
                NormalZ = nz,
                HasFrontMaterial = front,
                HasSurface = !front,
                SurfaceForce = 0f,
            };
        }
    }

    /// <summary>
    /// Whether any discard region holds the point.
    /// </summary>
    private bool Vetoed(Vector3d p)
    {
        foreach (var r in _discards)
        {
            // On each axis a point is inside when it is above exactly one of the two bounds. The
            // test is exclusive at the minimum and inclusive at the maximum, and it also accepts
            // swapped bounds.
            if (p.X > r.MinX != p.X > r.MaxX
                && p.Y > r.MinY != p.Y > r.MaxY
                && p.Z > r.MinZ != p.Z > r.MaxZ)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the octree from the cursor's node along the segment, visiting children in the order the segment's direction favours, and returns
    /// the hit of the first leaf the segment crosses.
    /// </summary>
    private bool Walk(in TerrainDescentCursor cursor, Vector3d segmentStart, Vector3d segmentEnd, out Vector3d hit,
        out float nx, out float ny, out float nz, out bool front)
    {
        hit = default;
        nx = ny = nz = 0f;
        front = false;

        // Integer bounds of the segment for the cheap rejection of children.
        var minX = Trunc(Math.Min(segmentStart.X, segmentEnd.X));
        var maxX = Trunc(Math.Max(segmentStart.X, segmentEnd.X));
        var minY = Trunc(Math.Min(segmentStart.Y, segmentEnd.Y));
        var maxY = Trunc(Math.Max(segmentStart.Y, segmentEnd.Y));
        var minZ = Trunc(Math.Min(segmentStart.Z, segmentEnd.Z));
        var maxZ = Trunc(Math.Max(segmentStart.Z, segmentEnd.Z));

        // The direction is the segment itself narrowed to single precision; nothing normalises it.
        var segmentDirection = new[]
        {
            ((X87)segmentEnd.X - (X87)segmentStart.X).F,
            ((X87)segmentEnd.Y - (X87)segmentStart.Y).F,
            ((X87)segmentEnd.Z - (X87)segmentStart.Z).F,
        };

        var dirLen0 = MathF.Abs(segmentDirection[0]);
        var dirLen1 = MathF.Abs(segmentDirection[1]);
        var dirLen2 = MathF.Abs(segmentDirection[2]);
        int dominantAxis;
        int minorAxis0;
        int minorAxis1;

        // Ties count as not greater, so equal magnitudes fall through to the later axis. With
        // components (1, 1, 0), Y is dominant.
        if (dirLen0 > dirLen1 && dirLen0 > dirLen2)
        {
            dominantAxis = 0;
            if (!(dirLen1 > dirLen2))
            {
                minorAxis0 = 2;
                minorAxis1 = 1;
            }
            else
            {
                minorAxis0 = 1;
                minorAxis1 = 2;
            }
        }
        else if (dirLen1 > dirLen2)
        {
            dominantAxis = 1;
            if (!(dirLen0 > dirLen2))
            {
                minorAxis0 = 2;
                minorAxis1 = 0;
            }
            else
            {
                minorAxis0 = 0;
                minorAxis1 = 2;
            }
        }
        else
        {
            dominantAxis = 2;
            if (!(dirLen0 > dirLen1))
            {
                minorAxis0 = 1;
                minorAxis1 = 0;
            }
            else
            {
                minorAxis0 = 0;
                minorAxis1 = 1;
            }
        }

        var directionSignsDominant = segmentDirection[dominantAxis] > 0f ? 1 : 0;
        var directionSignsMinor0 = segmentDirection[minorAxis0] > 0f ? 1 : 0;
        var directionSignsMinor1 = segmentDirection[minorAxis1] > 0f ? 1 : 0;

        for (var i = 0; i < 8; i++)
        {
            // Bit 0 of the slot index flips the dominant axis, bit 1 the first minor axis and bit
            // 2 the second. Slot 0 therefore sits on the side the segment comes from on every
            // axis. For example, with X dominant and all components positive, slot 0 is octant 0
            // and slot 1 is octant 1, which differs only along X.
            _order[i] = ((directionSignsDominant ^ (i & 1)) << dominantAxis)
                      | ((directionSignsMinor0 ^ ((i >> 1) & 1)) << minorAxis0)
                      | ((directionSignsMinor1 ^ ((i >> 2) & 1)) << minorAxis1);
        }

        var head = 0;
        _stack[head] = new Entry(
            cursor.Extent, cursor.Shift, cursor.Orientation,
            cursor.Centre.X, cursor.Centre.Y, cursor.Centre.Z,
            cursor.NodeIndex);
        _firstVisit[head] = true;

        while (head >= 0)
        {
            var current = _stack[head];

            // Once the shift leaves 30 minus shift at 16 or more, the node is tested as a leaf and
            // never expanded. A leaf that yields no hit is popped at once, so the walk moves on to
            // the next sibling.
            if (30 - current.Shift >= LeafDepth)
            {
                if (LeafTest(in current, segmentStart, segmentEnd, segmentDirection,
                    out hit, out nx, out ny, out nz, out front))
                {
                    return true;
                }

                head--;
                continue;
            }

            // A node is expanded only on its first visit. Its children are pushed above it, so
            // when the walk reaches it again every child has been handled and it is popped.
            if (!_firstVisit[head])
            {
                head--;
                continue;
            }

            _firstVisit[head] = false;
            var node = Tree[current.Node];
            var childHalf = current.Extent >>> 1;

            for (var childSlot = 0; childSlot < 8; childSlot++)
            {
                var order = _order[childSlot];
                // The order value is a position in the parent's frame. The orientation table maps
                // it to the canonical octant that the child mask and child indices use.
                var canonicalOctant = TerrainOrientation.Slots[current.Orientation * 8 + order];

                if ((node.ChildMask & (1 << canonicalOctant)) == 0)
                {
                    continue;
                }

                // Order bit 0 picks the X side, bit 1 the Y side and bit 2 the Z side. Each gives
                // an offset of minus or plus half of childHalf. For bit 1, (order & 2) - 1 gives
                // -1 or +1.
                var childCentreX = current.Cx + (long)childHalf * (2 * (order & 1) - 1);
                var childCentreY = current.Cy + (long)childHalf * ((order & 2) - 1);
                var childCentreZ = current.Cz + (long)childHalf * (((order >> 1) & 2) - 1);

                // Cheap bounds rejection before the slab test; the Z range is padded by 16385.
                if (minX > childCentreX + childHalf
                    || maxX < childCentreX - childHalf
                    || minY > childCentreY + childHalf
                    || maxY < childCentreY - childHalf
                    || minZ > childCentreZ + childHalf + 16385L
                    || maxZ < childCentreZ - childHalf - 16385L)
                {
                    continue;
                }

                if (!SlabTest(childCentreX, childCentreY, childCentreZ, childHalf,
                    segmentStart, segmentEnd, segmentDirection, dominantAxis, minorAxis0, minorAxis1))
                {
                    continue;
                }

                // Children are pushed in the favoured order, so the last one pushed is popped
                // first. The walk never checks head against MaxStack: each level pushes at most
                // eight entries.
                head++;
                _firstVisit[head] = true;
                _stack[head] = new Entry(
                    childHalf,
                    current.Shift - 1,
                    TerrainOrientation.Compose(current.Orientation, (int)node.Orientation(canonicalOctant)),
                    (int)childCentreX, (int)childCentreY, (int)childCentreZ,
                    node.Child(canonicalOctant));
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the segment, clipped at one face of the child box along each axis in turn, lies inside the box on the other two axes there.
    /// The Z half-size is padded by 16385.
    /// </summary>
    private static bool SlabTest(long cx, long cy, long cz, int h,
        Vector3d s, Vector3d e, float[] d, int major, int second, int third)
    {
        var roundedHalf = (float)h;
        // The Z pad is added in single precision, as in the bounds rejection in Walk. The box
        // therefore reaches 16385 units further above and below on Z than on X and Y.
        var highOffset = ((X87)roundedHalf + (X87)16385f).F;

        double[] centre = { cx, cy, cz };
        double[] lo =
        {
            ((X87)centre[0] - (X87)(float)h).Value,
            ((X87)centre[1] - (X87)(float)h).Value,
            ((X87)centre[2] - (X87)highOffset).Value,
        };
        double[] hi =
        {
            ((X87)(float)h + (X87)centre[0]).Value,
            ((X87)(float)h + (X87)centre[1]).Value,
            ((X87)highOffset + (X87)centre[2]).Value,
        };
        double[] half = { roundedHalf, roundedHalf, h + 16385.0 };

        var ss = new double[] { s.X, s.Y, s.Z };
        var se = new double[] { e.X, e.Y, e.Z };

        foreach (var i in stackalloc[] { major, second, third })
        {
            // The clip picks the face on the far side of the direction's sign. It is the fraction
            // of the segment at which that face is met. A segment with no extent on axis i divides
            // by zero here, and the point found is then not finite.
            var clip = ((X87)((X87)centre[i] + (X87)(d[i] < 0f ? -half[i] : half[i])).Value - (X87)ss[i])
                     / ((X87)se[i] - (X87)ss[i]);

            var a = (i + 1) % 3;
            var b = (i + 2) % 3;
            var qa = (((X87)se[a] - (X87)ss[a]) * clip + (X87)ss[a]).Value;
            var qb = (((X87)se[b] - (X87)ss[b]) * clip + (X87)ss[b]).Value;

            // The bounds are inclusive. Failing on one axis still lets the next axis try its own
            // face, and any single pass accepts the box.
            if (lo[a] <= qa && qa <= hi[a] && lo[b] <= qb && qb <= hi[b])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the segment against every triangle of a leaf's command block and keeps the hit nearest the segment's start.
    /// </summary>
    private bool LeafTest(in Entry entry, Vector3d s, Vector3d e, float[] d,
        out Vector3d hit, out float nx, out float ny, out float nz, out bool front)
    {
        TerrainCommandBlock block = default;
        hit = default;
        nx = ny = nz = 0f;
        front = false;
        var node = Tree[entry.Node];

        if (!Commands.TryGetBlock(node.CommandOffset, out block)
            || block.TriangleCount <= 0)
        {
            return false;
        }

        var f = entry.Orientation;
        var shift = 30 - entry.Shift;
        var normalSign = (f & 4) != 0 ? -1f : 1f;

        // A node's full size is 2^30 >> shift, and a packed vertex unit is one 24th of it. For
        // example, at shift 16 that is 16384 / 24, about 682.67.
        var unit = ((X87)(double)(1073741824 >> shift) * (X87)(1.0 / 24.0)).Value;

        int vertexCount = block.VertexCount;
        // Grown only, never shrunk. Afterwards the arrays are at least as long as the largest
        // block seen so far.
        if (_vx.Length < vertexCount)
        {
            _vx = new double[vertexCount];
            _vy = new double[vertexCount];
            _vz = new double[vertexCount];
        }

        double cx = entry.Cx, cy = entry.Cy, cz = entry.Cz;
        // One patch binding is resolved per leaf, from the leaf's centre, and it is applied to
        // every vertex of that block.
        var binding = _heights?.Resolve(new Vector3d(cx, cy, cz))
            ?? default(TerrainHeightBinding);
        for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
        {
            var packed = block.Vertex(vertexIndex);
            double vx = ((X87)(double)packed.X * (X87)unit).Value;
            double vy = ((X87)(double)packed.Y * (X87)unit).Value;
            double vz = ((X87)(double)packed.Z * (X87)unit).Value;

            // Bit 2 of the orientation mirrors X; the low two bits turn the vertex about Z by quarter turns.
            if ((f & 4) != 0) vx = -vx;

            if ((f & 1) != 0)
            {
                if ((f & 2) == 0)
                {
                    (vx, vy) = (-vy, vx);
                }
                else
                {
                    (vx, vy) = (vy, -vx);
                }
            }
            else if ((f & 2) != 0)
            {
                vx = -vx;
                vy = -vy;
            }

            _vx[vertexIndex] = ((X87)vx + (X87)cx).Value;
            _vy[vertexIndex] = ((X87)vy + (X87)cy).Value;
            _vz[vertexIndex] = ((X87)vz + (X87)cz).Value;
            if (binding.IsBound)
            {
                _vz[vertexIndex] = Patch(in binding, _vx[vertexIndex], _vy[vertexIndex], _vz[vertexIndex]);
            }
        }

        // best starts at the segment's end, so a hit must lie strictly nearer to the start than
        // the end does.
        var best = e;
        float bnx = 0f, bny = 0f, bnz = 0f;
        var found = false;

        var axDx = MathF.Abs(((X87)s.X - (X87)e.X).F);
        var axDy = MathF.Abs(((X87)s.Y - (X87)e.Y).F);
        var axDz = MathF.Abs(((X87)s.Z - (X87)e.Z).F);
        int axis = axDx > axDy && axDx > axDz ? 0 : axDy > axDz ? 1 : 2;

        for (int faceIndex = 0; faceIndex < block.TriangleCount; faceIndex++)
        {
            var face = block.Triangle(faceIndex);
            int i0 = face.I0, i1 = face.I1, i2 = face.I2;
            // A triangle whose indices run past the block's vertices is skipped rather than read
            // out of bounds.
            if (i0 >= vertexCount || i1 >= vertexCount || i2 >= vertexCount)
            {
                continue;
            }

            var e1x = X87.Add(_vx[i1], -_vx[i0]);
            var e1y = X87.Add(_vy[i1], -_vy[i0]);
            var e1z = X87.Add(_vz[i1], -_vz[i0]);
            var e2x = X87.Add(_vx[i2], -_vx[i0]);
            var e2y = X87.Add(_vy[i2], -_vy[i0]);
            var e2z = X87.Add(_vz[i2], -_vz[i0]);

            var npx = ((X87)e2z * (X87)e1y - (X87)e1z * (X87)e2y).Value;
            var npy = (-((X87)e2z * (X87)e1x - (X87)e1z * (X87)e2x)).Value;
            var npz = ((X87)e1x * (X87)e2y - (X87)e2x * (X87)e1y).Value;
            // A degenerate triangle gives npl as zero, which makes the normal not finite. Such a
            // triangle then fails the denominator or containment test.
            var npl = X87.Sqrt((X87)npx * (X87)npx + (X87)npy * (X87)npy + (X87)npz * (X87)npz);
            var npr = (X87)1.0 / npl;
            var nnx = (npr * (X87)npx).F;
            var nny = (npr * (X87)npy).F;
            var nnz = (npr * (X87)npz).F;

            var ex1x = X87.ToFloat(e1x);
            var ex1y = X87.ToFloat(e1y);
            var ex1z = X87.ToFloat(e1z);
            var ex2x = X87.ToFloat(e2x);
            var ex2y = X87.ToFloat(e2y);
            var ex2z = X87.ToFloat(e2z);
            var rx = ((X87)s.X - (X87)_vx[i0]).F;
            var ry = ((X87)s.Y - (X87)_vy[i0]).F;
            var rz = ((X87)s.Z - (X87)_vz[i0]).F;

            var den = (X87)d[1] * (X87)nny + (X87)d[0] * (X87)nnx + (X87)nnz * (X87)d[2];
            // A segment lying almost in the triangle's plane is skipped. The cutoff is on the
            // unnormalised direction, so it depends on segment length.
            if (!(den.Value > 0.00001f || den.Value < -0.00001f))
            {
                continue;
            }

            // The point is projected along the unnormalised direction onto the plane. It stays
            // relative to vertex 0 until it is added back below.
            var t = ((X87)rz * (X87)nnz + (X87)rx * (X87)nnx + (X87)ry * (X87)nny) / den;
            var tx = ((X87)rx - t * (X87)d[0]).F;
            var ty = ((X87)ry - t * (X87)d[1]).F;
            var tz = ((X87)rz - t * (X87)d[2]).F;

            if (!InTriangle(tx, ty, tz, ex1x, ex1y, ex1z, ex2x, ex2y, ex2z, nnx, nny, nnz))
            {
                continue;
            }

            var p = new Vector3d(
                ((X87)(double)tx + (X87)_vx[i0]).Value,
                ((X87)(double)ty + (X87)_vy[i0]).Value,
                ((X87)(double)tz + (X87)_vz[i0]).Value);

            double coord = axis switch
            {
                1 => p.Y,
                0 => p.X,
                _ => p.Z,
            };

            double inCoord = axis switch
            {
                1 => s.Y,
                0 => s.X,
                _ => s.Z,
            };

            double outCoord = axis switch
            {
                1 => e.Y,
                0 => e.X,
                _ => e.Z,
            };

            // Only points within the segment's span along its dominant axis count; the one nearest the start wins.

            if (Math.Min(inCoord, outCoord) <= coord && coord <= Math.Max(inCoord, outCoord)
                && Dist2(s, best) > Dist2(s, p))
            {
                best = p;
                bnx = nnx;
                bny = nny;
                bnz = nnz;
                found = true;
            }
        }

        if (!found)
        {
            return false;
        }

        // A mirrored leaf (orientation bit 2) flips the normal. Mirroring X reverses the
        // triangle's winding, so this keeps the normal on the same side as before.
        nx = ((X87)bnx * (X87)normalSign).F;
        ny = ((X87)bny * (X87)normalSign).F;
        nz = ((X87)bnz * (X87)normalSign).F;

        var observer = (X87)nz * ((X87)e.Z - (X87)s.Z)
                     + (X87)ny * ((X87)e.Y - (X87)s.Y)
                     + (X87)nx * ((X87)e.X - (X87)s.X);
        // front is true when the segment runs against the normal, meaning it struck the side the
        // normal faces.
        front = observer.Value < 0.0;

        hit = best;
        return true;
    }

    /// <summary>
    /// Adds the bound height patch's bilinear sample at a vertex, less 64 and scaled by 256, to the vertex's height.
    /// </summary>
    private static double Patch(
        in TerrainHeightBinding patch,
        double x,
        double y,
        double z)
    {
        // The patch origin and scale are narrowed to single precision before use.
        var originX = X87.ToFloat(patch.OriginX);

        var originY = X87.ToFloat(patch.OriginY);

        var scale = X87.ToFloat(patch.Scale);

        var u = ((X87)x - (X87)originX) * (X87)scale;

        var v = (((X87)y - (X87)originY) * (X87)scale).F;

        // Truncation rounds toward zero, so for u between -1 and 0 the cell is 0, not -1. The
        // clamp in Corner then pins it to the edge.
        var left = Trunc(u.Value);

        var lower = Trunc(v);

        var localU = u - (X87)(float)left;

        var localV = (X87)v - (X87)(float)lower;

        var grid = patch.Grid;

        var sw = Corner(in grid, left, lower);

        var se = Corner(in grid, left + 1, lower);

        var nw = Corner(in grid, left, lower + 1);

        var ne = Corner(in grid, left + 1, lower + 1);

        var south = (X87)sw + ((X87)se - (X87)sw) * localU;

        // The bilinear sample has 64 taken off and is multiplied by 256. For example, a flat
        // sample of 65 raises the vertex by 256, and 64 leaves it unchanged.
        var height = (localU * ((X87)ne - (X87)nw) + (X87)nw - south)
            * localV
            + south
            - (X87)64.0;

        return (height * (X87)256.0f + (X87)z).Value;
    }

    private static int Corner(in TerrainHeightGrid grid, int x, int y)
        => grid.Corner(Math.Clamp(x, 0, grid.Size), Math.Clamp(y, 0, grid.Size));

    /// <summary>
    /// Barycentric containment of a point, given relative to the first vertex, in the projection that drops the normal's largest axis. A zero
    /// determinant or a zero edge divisor rejects the point.
    /// </summary>
    private static bool InTriangle(
        float px, float py, float pz,
        float e1x, float e1y, float e1z,
        float e2x, float e2y, float e2z,
        float nx, float ny, float nz)
    {
        var ok = true;
        var ax = MathF.Abs(nx);
        var ay = MathF.Abs(ny);
        var az = MathF.Abs(nz);

        X87 b;
        X87 a;

        if (ay > ax && ay > az)
        {
            var det = (X87)e2z * (X87)e1x - (X87)e2x * (X87)e1z;
            // A zero determinant still computes b, which may be infinite or NaN. The flag rejects
            // the point whatever a turns out to be.
            ok &= det.Value != 0.0;
            b = ((X87)e1x * (X87)pz - (X87)px * (X87)e1z) / det;
            if (MathF.Abs(e1x) > MathF.Abs(e1z))
            {
                a = ((X87)px - b * (X87)e2x) / (X87)e1x;
            }
            else
            {
                ok &= e1z != 0f;
                a = ((X87)pz - b * (X87)e2z) / (X87)e1z;
            }
        }
        else if (az > ax)
        {
            var det = (X87)e1x * (X87)e2y - (X87)e2x * (X87)e1y;
            ok &= det.Value != 0.0;
            b = ((X87)e1x * (X87)py - (X87)px * (X87)e1y) / det;
            if (MathF.Abs(e1x) > MathF.Abs(e1y))
            {
                a = ((X87)px - b * (X87)e2x) / (X87)e1x;
            }
            else
            {
                ok &= e1y != 0f;
                a = ((X87)py - b * (X87)e2y) / (X87)e1y;
            }
        }
        else
        {
            var det = (X87)e2z * (X87)e1y - (X87)e1z * (X87)e2y;
            ok &= det.Value != 0.0;
            b = ((X87)pz * (X87)e1y - (X87)py * (X87)e1z) / det;
            if (MathF.Abs(e1y) > MathF.Abs(e1z))
            {
                a = ((X87)py - b * (X87)e2y) / (X87)e1y;
            }
            else
            {
                ok &= e1z != 0f;
                a = ((X87)pz - b * (X87)e2z) / (X87)e1z;
            }
        }

        // The tolerance lets points on edges and corners count, with about 0.00001 of slack.
        if (b.Value < -0.00001f || b.Value > 1.00001f)
        {
            ok = false;
        }

        if (a.Value < -0.00001f || (a + b).Value > 1.00001f)
        {
            ok = false;
        }

        return ok;
    }

    /// <summary>
    /// One stack entry of the walk: the node's half extent, shift, orientation, centre and index.
    /// </summary>
    private readonly record struct Entry(int Extent, int Shift, int Orientation, int Cx, int Cy, int Cz, int Node);
}
