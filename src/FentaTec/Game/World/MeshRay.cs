using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

// Per-game parameters of the object-mesh ray test: the sphere pad, the tie
// window and whether the passes compare unordered. Igi1 is the shipped dialect.
public readonly record struct MeshRayDialect(float Pad, double TieWindow, bool UnorderedPasses)
{
    /// <summary>
    /// Igi1 compares in order, so a NaN bound or crossing parameter fails the straddle and unit
    /// tests.
    /// </summary>
    public static MeshRayDialect Igi1 => new(0.1f, 0.1d, false);

    /// <summary>
    /// Igi2 uses a 40.96 pad and tie window and negated compares, so NaN passes where Igi1 would
    /// reject it.
    /// </summary>
    public static MeshRayDialect Igi2 => new(40.96f, 40.96d, true);
}

// The nearest crossing: its dot, its ray parameter, its point and its
// barycentric coordinates.
public readonly record struct MeshFaceCrossing<TFpu>(TFpu Dot, float T, Vector3f Point, TFpu U, TFpu V)
    where TFpu : struct, IX87<TFpu>;

// Whether the interval [lo, hi] reaches the span of the two endpoints; the
// unordered dialect negates its compares, so NaN bounds pass.
public static class MeshRay
{
    public static bool Straddles(in MeshRayDialect dialect, double lo, double hi, double start, double end)
    {
        if (!dialect.UnorderedPasses)
            return (lo <= start || lo <= end) && (hi >= start || hi >= end);
        // Each clause is the negation of its opposite, which is false on NaN, so a NaN lo or hi
        // passes here but fails the ordered branch.
        return (!(lo > start) || !(lo > end)) && (!(hi < start) || !(hi < end));
    }
}

// The mutable state one object-mesh cast shares across its sphere walk: the box
// and its bounds, the best front, the point and face behind it, the first-hit
// barycentrics and the hit flags.
public sealed partial class MeshRaySearch<TFpu> where TFpu : struct, IX87<TFpu>
{
    private readonly MeshRayDialect _dialect;

    /// <summary>A search under one game's ray rules, with no hit yet.</summary>
    public MeshRaySearch(MeshRayDialect dialect) => _dialect = dialect;

    public bool IsHit { get; set; } = false;

    public bool PreviousFront { get; set; }

    // Whether this object's faces answered at all, distinct from IsHit, which
    // accumulates across the whole cast.
    public bool HitThisObject { get; private set; }

    // Whether the mesh is two-sided.
    public bool IsDoubleFace { get; private set; }

    public double Closest { get; set; }

    public Vector3f Point { get; set; }

    public int Face { get; private set; }

    // The first-hit barycentric pair.
    public ValueTuple<float, float> HitUV { get; set; }

    // The ray's box.
    public Vector3f Min { get; private set; }

    public Vector3f Max { get; private set; }

    // Set to end the face walk early.
    public bool Stopped { get; set; }

    public void Box(Vector3f a, Vector3f b)
    {
        // An axis stays open toward negative infinity when lo is at or below zero or at or below
        // hi; only a positive lo above hi bounds it. Example: lo 5, hi 2 gives 5, lo 2, hi 5 gives
        // negative infinity.
        static float Lower(float lo, float hi) => lo <= 0f || lo <= hi ? float.NegativeInfinity : lo;
        // The upper side mirrors this: hi stays only when it is negative and below lo, otherwise
        // the axis opens to positive infinity.
        static float Upper(float lo, float hi) => hi >= 0f || lo >= hi ? float.PositiveInfinity : hi;
        Min = new Vector3f(Lower(a.X, b.X), Lower(a.Y, b.Y), Lower(a.Z, b.Z));
        Max = new Vector3f(Upper(a.X, b.X), Upper(a.Y, b.Y), Upper(a.Z, b.Z));
    }

    // The tight box of two points: their componentwise min and max.
    public void TightBox(Vector3f a, Vector3f b)
    {
        Min = new Vector3f(a.X < b.X ? a.X : b.X, a.Y < b.Y ? a.Y : b.Y, a.Z < b.Z ? a.Z : b.Z);
        Max = new Vector3f(a.X > b.X ? a.X : b.X, a.Y > b.Y ? a.Y : b.Y, a.Z > b.Z ? a.Z : b.Z);
    }

    // Takes a new nearest hit: the distance, the side flag, the point and the
    // face, sets the hit flags and rebuilds the box from the start to the point.
    public void Take(TFpu distance, bool front, Vector3f point, int face, Vector3f start)
    {
        // Closest narrows to double here, while the dot and barycentrics stay in TFpu precision.
        Closest = distance.Value;
        PreviousFront = front;
        Point = point;
        Face = face;
        // HitThisObject is set alongside IsHit so one object's answer can be told apart from the
        // whole cast's.
        HitThisObject = true;
        IsHit = true;
        // The box is rebuilt from the start to this hit, so later sphere culling only keeps
        // spheres that could give a nearer point.
        Box(start, point);
    }

    // Walks the sphere tree over `links`, culling the spheres the ray misses
    // when asked, and visits the faces through the supplied visitor until the
    // search stops.
    public void Walk<TFaces>(int[] links, float[] spheres, Vector3f start, Vector3f d, TFpu inverse,
        MeshSphereSums sums, bool cull, ref TFaces faces) where TFaces : struct, IMeshFaceVisitor
    {
        var walker = new Walker<TFaces>(this, spheres, start, d, inverse, sums, cull, faces);
        SphereTreeWalk.Walk(links, ref walker);
        // The walker is a struct copied into the walk, so the visitor state is copied back out or
        // changes made during the visit would be lost.
        faces = walker.Faces;
    }

    private struct Walker<TFaces>(MeshRaySearch<TFpu> search, float[] spheres,
        Vector3f start, Vector3f d, TFpu inverse, MeshSphereSums sums, bool cull, TFaces faces)
        : ISphereTreeVisitor where TFaces : struct, IMeshFaceVisitor
    {
        public TFaces Faces = faces;

        /// <summary>
        /// With culling off every sphere is entered. XyzAlways always sums in xyz order;
        /// ZxyChildXyzSibling uses xyz only for siblings; any other mode never does.
        /// </summary>
        public readonly bool Sphere(int node, bool sibling)
            => !cull || search.Meets(spheres, node, start, d, inverse,
                sums == MeshSphereSums.XyzAlways || (sums == MeshSphereSums.ZxyChildXyzSibling && sibling));

        public bool Face(int face)
        {
            Faces.Visit(face);
            // Returning false ends the face walk once a visitor sets Stopped.
            return !search.Stopped;
        }
    }

    /// <summary>
    /// Whether the ray can meet tree node <paramref name="node"/>'s sphere (four floats: centre and
    /// radius, padded by the dialect's pad): the sphere must overlap the search's box and come
    /// within its padded radius of the segment's nearest point. <paramref name="inverse"/> is the
    /// reciprocal of the squared length of <paramref name="d"/>; <paramref name="xyz"/> sums the
    /// dot products in x, y, z order, otherwise in z, x, y order.
    /// </summary>
    public bool Meets(float[] spheres, int node, Vector3f start, Vector3f d, TFpu inverse, bool xyz)
    {
        ArgumentNullException.ThrowIfNull(spheres);
        float cx = spheres[4 * node], cy = spheres[4 * node + 1], cz = spheres[4 * node + 2];
        TFpu reach = (TFpu)spheres[4 * node + 3] + (TFpu)_dialect.Pad;
        // The box may be open (infinite) on either side of an axis; a sphere wholly outside it
        // cannot hold a nearer crossing.
        if (((TFpu)cx + reach).Value < Min.X || ((TFpu)cx - reach).Value > Max.X
            || ((TFpu)cy + reach).Value < Min.Y || ((TFpu)cy - reach).Value > Max.Y
            || ((TFpu)cz + reach).Value < Min.Z || ((TFpu)cz - reach).Value > Max.Z)
        {
            return false;
        }

        TFpu rx = (TFpu)cx - (TFpu)start.X, ry = (TFpu)cy - (TFpu)start.Y, rz = (TFpu)cz - (TFpu)start.Z;
        TFpu along = xyz
            ? rx * (TFpu)d.X + ry * (TFpu)d.Y + rz * (TFpu)d.Z
            : rz * (TFpu)d.Z + rx * (TFpu)d.X + ry * (TFpu)d.Y;
        // The segment's parameter nearest the centre, held to the segment.
        TFpu t = along * inverse;
        if (t.Value < 0.0) t = (TFpu)0f;
        else if (t.Value > 1.0) t = (TFpu)1f;
        TFpu ox = rx - (TFpu)d.X * t, oy = ry - (TFpu)d.Y * t, oz = rz - (TFpu)d.Z * t;
        TFpu apart = xyz ? ox * ox + oy * oy + oz * oz : oz * oz + ox * ox + oy * oy;
        return !(apart.Value > (reach * reach).Value);
    }

    /// <summary>
    /// Where the segment from <paramref name="start"/> along <paramref name="d"/> crosses the
    /// triangle whose vertices start at float offsets <paramref name="a"/>, <paramref name="b"/>,
    /// <paramref name="c"/> of <paramref name="vertices"/>: the plane dot of the face normal
    /// (edge a→b × edge a→c, negated by <paramref name="flip"/>) with the direction, the
    /// parameter in [0, 1], the point and its barycentrics toward b and c. The dot products are
    /// summed in the order <paramref name="sum"/> names. A segment parallel to the face, crossing
    /// its plane outside the segment, or passing outside the triangle does not cross.
    /// </summary>
    public bool Cross(float[] vertices, int a, int b, int c, Vector3f start, Vector3f d, bool flip,
        MeshPlaneSum sum, out MeshFaceCrossing<TFpu> crossing)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        crossing = default;
        TFpu ax = (TFpu)vertices[a], ay = (TFpu)vertices[a + 1], az = (TFpu)vertices[a + 2];
        TFpu e1x = (TFpu)vertices[b] - ax, e1y = (TFpu)vertices[b + 1] - ay, e1z = (TFpu)vertices[b + 2] - az;
        TFpu e2x = (TFpu)vertices[c] - ax, e2y = (TFpu)vertices[c + 1] - ay, e2z = (TFpu)vertices[c + 2] - az;
        TFpu nx = e1y * e2z - e1z * e2y;
        TFpu ny = e1z * e2x - e1x * e2z;
        TFpu nz = e1x * e2y - e1y * e2x;
        if (flip)
        {
            nx = -nx;
            ny = -ny;
            nz = -nz;
        }

        TFpu dot = Sum(sum, nx * (TFpu)d.X, ny * (TFpu)d.Y, nz * (TFpu)d.Z);
        if (dot.Value == 0.0)
        {
            return false;
        }

        TFpu wx = ax - (TFpu)start.X, wy = ay - (TFpu)start.Y, wz = az - (TFpu)start.Z;
        TFpu t = Sum(sum, nx * wx, ny * wy, nz * wz) / dot;
        if (!InUnit(t))
        {
            return false;
        }

        var point = new Vector3f(((TFpu)start.X + (TFpu)d.X * t).F, ((TFpu)start.Y + (TFpu)d.Y * t).F,
            ((TFpu)start.Z + (TFpu)d.Z * t).F);
        TFpu px = (TFpu)point.X - ax, py = (TFpu)point.Y - ay, pz = (TFpu)point.Z - az;
        TFpu d00 = e1x * e1x + e1y * e1y + e1z * e1z;
        TFpu d01 = e1x * e2x + e1y * e2y + e1z * e2z;
        TFpu d11 = e2x * e2x + e2y * e2y + e2z * e2z;
        TFpu d20 = px * e1x + py * e1y + pz * e1z;
        TFpu d21 = px * e2x + py * e2y + pz * e2z;
        TFpu denominator = d00 * d11 - d01 * d01;
        if (denominator.Value == 0.0)
        {
            return false;
        }

        TFpu u = (d11 * d20 - d01 * d21) / denominator;
        TFpu v = (d00 * d21 - d01 * d20) / denominator;
        if (!InUnit(u) || !InUnit(v) || !InUnit(u + v))
        {
            return false;
        }

        crossing = new MeshFaceCrossing<TFpu>(dot, t.F, point, u, v);
        return true;
    }

    /// <summary>
    /// Whether a crossing at <paramref name="distance"/> becomes the nearest: any crossing when
    /// nothing is held yet, one nearer than the held one by more than the dialect's tie window,
    /// and, within the window, a front-side crossing over a held back-side one.
    /// </summary>
    public bool Accept(TFpu distance, bool front)
    {
        if (!IsHit)
        {
            return true;
        }

        double gap = distance.Value - Closest;
        if (!_dialect.UnorderedPasses)
        {
            return gap < -_dialect.TieWindow || (Math.Abs(gap) <= _dialect.TieWindow && front && !PreviousFront);
        }

        return !(gap >= -_dialect.TieWindow) || (!(Math.Abs(gap) > _dialect.TieWindow) && front && !PreviousFront);
    }

    private static TFpu Sum(MeshPlaneSum order, TFpu x, TFpu y, TFpu z) => order switch
    {
        MeshPlaneSum.YXZ => y + x + z,
        MeshPlaneSum.ZYX => z + y + x,
        _ => x + z + y,
    };

    private static float Component(Vector3f v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

    // Whether the crossing parameter lies in [0, 1]; the unordered dialect
    // lets NaN through.
    private bool InUnit(TFpu w)
    {
        if (!_dialect.UnorderedPasses)
            return w.Value >= 0.0 && w.Value <= 1.0;
        return !(w.Value < 0.0) && !(w.Value > 1.0);
    }
}
