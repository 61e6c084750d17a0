/*
 * Bends a mesh along a cubic Hermite curve between two points and casts rays against the result.
 * Build fits one cubic per axis from the end points and from the first columns of two 3x3 frames.
 * It samples count+1 curve points relative to the midpoint and gives each sample a rotation frame.
 * Bend then moves every mesh vertex and sphere centre onto that sampled path, and BentSpheres
 * regrows the sphere radii over the bent faces. Cast first rejects rays outside a cube of
 * half-size Radius around Position, then walks the bent faces. Length and Polyline reuse the same
 * sampling without bending anything.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>A bound bending-mesh occurrence.</summary>
public sealed class RetailSplineSegment
{
    /// <summary>
    /// Object written to result.Struck when Narrow records a hit on this segment.
    /// </summary>
    public object Owner { get; }
    public RetailRayMesh Mesh { get; }
    /// <summary>
    /// Midpoint of the two end points as three doubles; Vertices, Spheres and the rays in Narrow
    /// are all expressed relative to it.
    /// </summary>
    public double[] Position { get; }
    /// <summary>
    /// Bent vertices, three floats each, in the same order as Mesh.Vertices so the indices in
    /// Mesh.Faces still apply.
    /// </summary>
    public float[] Vertices { get; }
    /// <summary>
    /// Four floats per sphere: the bent centre, then a radius recomputed by BentSpheres.
    /// </summary>
    public float[] Spheres { get; }
    /// <summary>
    /// Largest distance from Position over all vertices of the radius meshes, never below 1.
    /// </summary>
    public float Radius { get; }
    public bool Reverse { get; }

    /// <summary>
    /// Pi as a float, from 4·atan(1); Build compares roll differences against it when unwrapping.
    /// </summary>
    private static readonly float PiF = (float)(Math.Atan(1.0) * 4.0);
    private static readonly float TwoPiF = (float)(Math.Atan(1.0) * 8.0);
    private RetailSplineSegment(object owner, RetailRayMesh mesh, double[] position,
        float[] vertices, float[] spheres, float radius, bool reverse)
    {
        Owner = owner; Mesh = mesh; Position = position; Vertices = vertices;
        Spheres = spheres; Radius = radius; Reverse = reverse;
    }

    /// <summary>
    /// a3 and a4 are row-major 3x3 start and end frames, count is the number of curve intervals (at
    /// least 1), and x0..x1 is the span of the mesh's local x axis that gets stretched over the
    /// curve.
    /// </summary>
    public static RetailSplineSegment Build(object owner, RetailRayMesh mesh,
        IReadOnlyList<RetailRayMesh> radiusMeshes, Vector3d p0, Vector3d p1,
        float[] a3, float[] a4, int count, float x0, float x1, bool reverse)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(radiusMeshes);
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        // End tangents are the frames' first columns (elements 0, 3 and 6) multiplied by the chord
        // length, so the tangent size grows with the distance between the ends.
        double ax = Dist(p0, p1);
        double[] cx = Hermite(p0.X, p1.X, ((X87)a3[0] * (X87)ax).Value, ((X87)a4[0] * (X87)ax).Value);
        double[] cy = Hermite(p0.Y, p1.Y, ((X87)a3[3] * (X87)ax).Value, ((X87)a4[3] * (X87)ax).Value);
        double[] cz = Hermite(p0.Z, p1.Z, ((X87)a3[6] * (X87)ax).Value, ((X87)a4[6] * (X87)ax).Value);
        double[] middle = { (((X87)p0.X + (X87)p1.X) * (X87)0.5).Value,
                            (((X87)p0.Y + (X87)p1.Y) * (X87)0.5).Value,
                            (((X87)p0.Z + (X87)p1.Z) * (X87)0.5).Value };
        // di is 1/count, so sample i sits at t = i·di; count 4 gives t = 0, 0.25, 0.5, 0.75 and 1.
        float di = ((X87)1.0f / (X87)(double)count).F;
        float r0 = Roll(a3);
        float r1 = Roll(a4);
        // Unwraps the two rolls so the interpolation takes the short way round. Example: r0 = 0.1
        // and r1 = 6.2 differ by more than pi, so r0 becomes 0.1 + 2pi ≈ 6.383 and the roll only
        // turns by about −0.18.
        X87 wrapped = (X87)r0;
        while (((X87)r1 - wrapped).Value > PiF) wrapped += (X87)TwoPiF;
        r0 = wrapped.F;
        while (((X87)r1 - (X87)r0).Value < -PiF) r1 = ((X87)r1 + (X87)TwoPiF).F;
        var points = new float[3 * (count + 1)];
        var frames = new float[count + 1][];
        for (int i = 0; i <= count; i++)
        {
            double t = ((X87)(double)i * (X87)di).Value;
            float ft = X87.ToFloat(t);
            points[3 * i] = ((X87)Eval(cx, t) - (X87)middle[0]).F;
            points[3 * i + 1] = ((X87)Eval(cy, t) - (X87)middle[1]).F;
            points[3 * i + 2] = ((X87)Eval(cz, t) - (X87)middle[2]).F;
            // End samples reuse the given frame arrays themselves; only inner samples get new
            // matrices.
            if (i == 0) frames[i] = a3;
            else if (i == count) frames[i] = a4;
            else
            {
                // Inner frames take yaw and pitch from the curve tangent and roll linearly
                // interpolated in t; a zero tangent leaves pitch and yaw at 0.
                float dx = X87.ToFloat(Deriv(cx, t));
                float dy = X87.ToFloat(Deriv(cy, t));
                float dz = X87.ToFloat(Deriv(cz, t));
                float pitch = 0, yaw = 0;
                if (dx != 0 || dy != 0 || dz != 0)
                    DirectionToAngles(dx, dy, dz, out pitch, out yaw);
                float roll = (((X87)r1 - (X87)r0) * (X87)ft + (X87)r0).F;
                frames[i] = AnglesToMatrix(roll, pitch, yaw);
            }
        }
        var vertices = Bend(mesh.Vertices, points, frames, count, x0, x1, reverse);
        // Starts at 1, so Radius is at least 1 even for tiny or empty meshes.
        float radius = 1f;
        foreach (var m in radiusMeshes)
        {
            // When a radius mesh is the bent mesh itself, its already bent vertices are reused;
            // any other mesh is bent with the same frames only to be measured.
            var source = ReferenceEquals(m, mesh) ? vertices : Bend(m.Vertices, points, frames, count, x0, x1, reverse);
            for (int i = 0; i < source.Length; i += 3)
            {
                // Distance from the local origin, which is the midpoint stored as Position.
                float d = X87.Sqrt((X87)source[i] * (X87)source[i] +
                    (X87)source[i + 1] * (X87)source[i + 1] +
                    (X87)source[i + 2] * (X87)source[i + 2]).F;
                if (d > radius) radius = d;
            }
        }
        return new RetailSplineSegment(owner, mesh, middle, vertices,
            BentSpheres(mesh, vertices, points, frames, count, x0, x1, reverse),
            radius, reverse);
    }

    /// <summary>
    /// In linear mode the result is the straight distance between the ends; otherwise it is the sum
    /// of chord lengths between count+1 curve samples, matching Build's sampling. a3 and a4 must be
    /// non-null even in linear mode.
    /// </summary>
    public static float Length(Vector3d p0, Vector3d p1, float[] a3, float[] a4, int count, bool linear)
    {
        ArgumentNullException.ThrowIfNull(a3);
        ArgumentNullException.ThrowIfNull(a4);
        if (linear)
        {
            var x = (X87)p1.X - (X87)p0.X;
            var y = (X87)p1.Y - (X87)p0.Y;
            var z = (X87)p1.Z - (X87)p0.Z;
            return (X87.Sqrt(x * x + y * y + z * z) * (X87)1.0f).F;
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        double ax = Dist(p0, p1);
        var cx = Hermite(p0.X, p1.X, ((X87)a3[0] * (X87)ax).Value, ((X87)a4[0] * (X87)ax).Value);
        var cy = Hermite(p0.Y, p1.Y, ((X87)a3[3] * (X87)ax).Value, ((X87)a4[3] * (X87)ax).Value);
        var cz = Hermite(p0.Z, p1.Z, ((X87)a3[6] * (X87)ax).Value, ((X87)a4[6] * (X87)ax).Value);
        double mx = (((X87)p0.X + (X87)p1.X) * (X87)0.5).Value;
        double my = (((X87)p0.Y + (X87)p1.Y) * (X87)0.5).Value;
        double mz = (((X87)p0.Z + (X87)p1.Z) * (X87)0.5).Value;
        float di = ((X87)1.0f / (X87)(double)count).F;
        float total = 0, px = 0, py = 0, pz = 0;
        for (int i = 0; i <= count; i++)
        {
            double t = ((X87)(double)i * (X87)di).Value;
            float sx = ((X87)Eval(cx, t) - (X87)mx).F;
            float sy = ((X87)Eval(cy, t) - (X87)my).F;
            float sz = ((X87)Eval(cz, t) - (X87)mz).F;
            if (i > 0)
            {
                X87 dx = (X87)sx - (X87)px, dy = (X87)sy - (X87)py, dz = (X87)sz - (X87)pz;
                // For every step except the last, dx and dy are converted to float before
                // squaring; dz is never converted.
                if (i != count)
                {
                    dx = (X87)dx.F;
                    dy = (X87)dy.F;
                }
                total = (X87.Sqrt(dx * dx + dy * dy + dz * dz) + (X87)total).F;
            }
            px = sx; py = sy; pz = sz;
        }
        return total;
    }

    /// <summary>
    /// Returns count+1 sample points relative to middle, with per-interval lengths and their sum,
    /// following the straight chord or the same Hermite curve as Build.
    /// </summary>
    internal static float[] Polyline(Vector3d p0, Vector3d p1, float[] a3, float[] a4,
        int count, bool straight, out Vector3d middle, out float[] lengths, out float total)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        double ax = Dist(p0, p1);
        var cx = Hermite(p0.X, p1.X, ((X87)a3[0] * (X87)ax).Value, ((X87)a4[0] * (X87)ax).Value);
        var cy = Hermite(p0.Y, p1.Y, ((X87)a3[3] * (X87)ax).Value, ((X87)a4[3] * (X87)ax).Value);
        var cz = Hermite(p0.Z, p1.Z, ((X87)a3[6] * (X87)ax).Value, ((X87)a4[6] * (X87)ax).Value);
        middle = new Vector3d((((X87)p0.X + (X87)p1.X) * (X87)0.5).Value,
            (((X87)p0.Y + (X87)p1.Y) * (X87)0.5).Value,
            (((X87)p0.Z + (X87)p1.Z) * (X87)0.5).Value);
        float di = ((X87)1.0f / (X87)(double)count).F;
        var points = new float[3 * (count + 1)];
        lengths = new float[count + 1];
        total = 0;
        for (int i = 0; i <= count; i++)
        {
            double t = ((X87)(double)i * (X87)di).Value;
            // Straight mode interpolates linearly between the ends; x uses the double t while y
            // and z use its float conversion ft.
            if (straight)
            {
                float ft = X87.ToFloat(t);
                points[3 * i] = ((((X87)p1.X - (X87)p0.X) * (X87)t + (X87)p0.X) - (X87)middle.X).F;
                points[3 * i + 1] = ((((X87)p1.Y - (X87)p0.Y) * (X87)ft + (X87)p0.Y) - (X87)middle.Y).F;
                points[3 * i + 2] = ((((X87)p1.Z - (X87)p0.Z) * (X87)ft + (X87)p0.Z) - (X87)middle.Z).F;
                // In straight mode only lengths[0] is set, to the full distance times 1/count, and
                // total equals that single value; the other entries stay 0.
                if (i == 0)
                {
                    float dx = ((X87)p1.X - (X87)p0.X).F, dy = ((X87)p1.Y - (X87)p0.Y).F, dz = ((X87)p1.Z - (X87)p0.Z).F;
                    lengths[0] = (X87.Sqrt((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz) * (X87)di).F;
                    total = ((X87)lengths[0] + (X87)total).F;
                }
            }
            else
            {
                points[3 * i] = ((X87)Eval(cx, t) - (X87)middle.X).F;
                points[3 * i + 1] = ((X87)Eval(cy, t) - (X87)middle.Y).F;
                points[3 * i + 2] = ((X87)Eval(cz, t) - (X87)middle.Z).F;
                // Curved mode stores the chord between samples i−1 and i in lengths[i−1], measured
                // on the float points; lengths[count] stays 0.
                if (i > 0)
                {
                    X87 dx = (X87)points[3 * i] - (X87)points[3 * (i - 1)], dy = (X87)points[3 * i + 1] - (X87)points[3 * (i - 1) + 1],
                        dz = (X87)points[3 * i + 2] - (X87)points[3 * (i - 1) + 2];
                    lengths[i - 1] = X87.Sqrt(dx * dx + dy * dy + dz * dz).F;
                    total = ((X87)lengths[i - 1] + (X87)total).F;
                }
            }
        }
        return points;
    }

    private static float[] BentSpheres(RetailRayMesh mesh, float[] vertices, float[] points,
        float[][] frames, int count, float x0, float x1, bool reverse)
    {
        // Sphere centres are copied out of the four-float records so Bend can move them exactly
        // like vertices; the original radius is carried over until Rebuild replaces it.
        int n = mesh.SphereCount;
        var source = new float[3 * n];
        for (int i = 0; i < n; i++)
        {
            source[3 * i] = mesh.Spheres[4 * i];
            source[3 * i + 1] = mesh.Spheres[4 * i + 1];
            source[3 * i + 2] = mesh.Spheres[4 * i + 2];
        }
        var bent = Bend(source, points, frames, count, x0, x1, reverse);
        var spheres = new float[4 * n];
        for (int i = 0; i < n; i++)
        {
            spheres[4 * i] = bent[3 * i];
            spheres[4 * i + 1] = bent[3 * i + 1];
            spheres[4 * i + 2] = bent[3 * i + 2];
            spheres[4 * i + 3] = mesh.Spheres[4 * i + 3];
        }
        var stack = new List<int>();
        // Node 0 is the root of the sphere tree; nodes not reachable from it keep their copied
        // radius.
        if (n > 0) Rebuild(0);
        return spheres;

        // Links holds four ints per node: first face, face count, first child and next sibling,
        // with 0 meaning none, so node 0 can never be a child or sibling. Children are rebuilt
        // first, then each vertex of this node's faces grows the radius of this node and of every
        // ancestor on the stack. Each reached sphere therefore ends up covering all the face
        // vertices in its subtree.
        void Rebuild(int node)
        {
            spheres[4 * node + 3] = 0;
            stack.Add(node);
            int child = mesh.Links[4 * node + 2];
            if (child != 0)
            {
                Rebuild(child);
                for (int next = mesh.Links[4 * child + 3]; next != 0; next = mesh.Links[4 * next + 3]) Rebuild(next);
            }
            int first = mesh.Links[4 * node], length = mesh.Links[4 * node + 1];
            for (int face = first; face < first + length; face++)
                foreach (int current in stack)
                    for (int j = 0; j < 3; j++)
                    {
                        // Faces holds four ints per face: three vertex indices and a material slot
                        // that Narrow reads.
                        int v = 3 * mesh.Faces[4 * face + j];
                        X87 dx = (X87)vertices[v] - (X87)spheres[4 * current],
                            dy = (X87)vertices[v + 1] - (X87)spheres[4 * current + 1],
                            dz = (X87)vertices[v + 2] - (X87)spheres[4 * current + 2];
                        X87 distance = X87.Sqrt(dx * dx + dy * dy + dz * dz);
                        if (spheres[4 * current + 3] > distance.Value) distance = (X87)spheres[4 * current + 3];
                        spheres[4 * current + 3] = distance.F;
                    }
            stack.RemoveAt(stack.Count - 1);
        }
    }

    /// <summary>
    /// Rz(gamma)·Ry(beta)·Rx(alpha), row-major. The third row is (−sin β, cos β sin α, cos β cos
    /// α), which Roll reads back as alpha. The first column (cos γ cos β, sin γ cos β, −sin β) is
    /// what DirectionToAngles turns back into γ and β.
    /// </summary>
    public static float[] AnglesToMatrix(float alpha, float beta, float gamma)
        => Multiply(Multiply(RotZ(gamma), RotY(beta)), RotX(alpha));

    public void Cast(Vector3d s, Vector3d e, ref RetailRayResult result)
    {
        if (Broad(s, e)) Narrow(s, e, ref result);
    }

    /// <summary>
    /// The loop is bounded by results.Length, so starts and ends must be at least that long or span
    /// indexing throws.
    /// </summary>
    public void Cast(ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends, Span<RetailRayResult> results)
    {
        for (int i = 0; i < results.Length; i++)
        {
            if (!Broad(starts[i], ends[i])) continue;
            Narrow(starts[i], ends[i], ref results[i]);
        }
    }

    /// <summary>
    /// Accepts the ray only if, on all three axes, MeshRay.Straddles accepts the segment against
    /// the cube of half-size Radius around Position.
    /// </summary>
    private bool Broad(Vector3d s, Vector3d e)
    {
        double x = Position[0], y = Position[1], z = Position[2];
        X87 r = (X87)Radius;
        return Straddles((X87)x - r, r + (X87)x, s.X, e.X) &&
            Straddles((X87)y - r, r + (X87)y, s.Y, e.Y) &&
            Straddles((X87)z - r, r + (X87)z, s.Z, e.Z);
    }

    private void Narrow(Vector3d s, Vector3d e, ref RetailRayResult result)
    {
        double x = Position[0], y = Position[1], z = Position[2];
        // The ray is moved into the segment's local frame and converted to floats, matching the
        // stored bent data.
        var p = new[] { ((X87)s.X - (X87)x).F, ((X87)s.Y - (X87)y).F, ((X87)s.Z - (X87)z).F };
        var q = new[] { ((X87)e.X - (X87)x).F, ((X87)e.Y - (X87)y).F, ((X87)e.Z - (X87)z).F };
        float length = X87.ToFloat(Dist(s, e));
        double previousFront = 0;
        bool hit = result.Hit;
        // An earlier hit is converted to a distance from the local start, so the search starts
        // from that distance and flag rather than from zero.
        if (hit)
        {
            X87 hx = (X87)result.Point.X - (X87)x, hy = (X87)result.Point.Y - (X87)y, hz = (X87)result.Point.Z - (X87)z;
            X87 fx = (X87)hx.F - (X87)p[0], fy = (X87)hy.F - (X87)p[1], fz = (X87)hz.F - (X87)p[2];
            previousFront = X87.Sqrt(fx * fx + fy * fy + fz * fz).Value;
        }
        var direction = new Vector3f(((X87)e.X - (X87)s.X).F, ((X87)e.Y - (X87)s.Y).F, ((X87)e.Z - (X87)s.Z).F);
        var st = new MeshRaySearch<X87>(MeshRayDialect.Igi1) { Closest = previousFront, IsHit = hit,
            PreviousFront = result.Hit && result.HasFrontMaterial, Point = new Vector3f(q[0], q[1], q[2]) };
        st.Box(new Vector3f(p[0], p[1], p[2]), st.Point);
        X87 dx = (X87)q[0] - (X87)p[0], dy = (X87)q[1] - (X87)p[1], dz = (X87)q[2] - (X87)p[2];
        // Inverse squared length of the local ray; the terms are added in z, x, y order.
        double invLen2 = ((X87)1.0 / (dz * dz + dx * dx + dy * dy)).Value;
        RetailModelRay.WalkFaces(Mesh, Vertices, Spheres,
            new Vector3f(p[0], p[1], p[2]), direction, invLen2, length,
            true, st, Reverse, true);
        // The existing result is kept unless this object was hit and, when a hit already existed,
        // st.Closest is strictly less than result.Distance.
        if (!st.HitThisObject || (result.Hit && !(st.Closest < result.Distance))) return;
        RetailModelRay.FaceNormal(Mesh, st.Face, Reverse, out float nx, out float ny, out float nz, Vertices);
        var lp = new[] { st.Point.X, st.Point.Y, st.Point.Z };
        result.Struck = Owner;
        result.Point = new Vector3d(((X87)lp[0] + (X87)x).Value,
            ((X87)lp[1] + (X87)y).Value,
            ((X87)lp[2] + (X87)z).Value);
        result.NormalX = nx;
        result.NormalY = ny;
        result.NormalZ = nz;
        result.HasFrontMaterial = st.PreviousFront;
        result.HasSurface = !st.PreviousFront;
        result.SurfaceForce = 0;
        result.Distance = st.Closest;
        result.Hit = true;
        // The face's fourth int picks the entry in the mesh's GlobalMaterial.
        result.Material = Mesh.GlobalMaterial[Mesh.Faces[4 * st.Face + 3]];
    }

    private static bool Straddles(X87 lo, X87 hi, double s, double e)
    {
        var d = MeshRayDialect.Igi1;
        return MeshRay.Straddles(in d, lo.Value, hi.Value, s, e);
    }

    private static double Dist(Vector3d a, Vector3d b)
    {
        X87 x = (X87)a.X - (X87)b.X, y = (X87)a.Y - (X87)b.Y, z = (X87)a.Z - (X87)b.Z;
        return X87.Sqrt(z * z + y * y + x * x).Value;
    }

    /// <summary>
    /// Returns {t0, p0, a, b} so that Eval computes a·t³ + b·t² + t0·t + p0. At t = 0 this gives
    /// p0, and at t = 1 a + b + t0 + p0 reduces to p1.
    /// </summary>
    private static double[] Hermite(double p0, double p1, double t0, double t1)
    {
        X87 a = (X87)p0 + (X87)p0 - ((X87)p1 + (X87)p1) + (X87)t0 + (X87)t1;
        X87 b = (X87)p1 * (X87)3.0 - (X87)p0 * (X87)3.0 - ((X87)t0 + (X87)t0) - (X87)t1;
        return new[] { t0, p0, a.Value, b.Value };
    }

    private static double Eval(double[] c, double t)
    {
        X87 t2 = (X87)t * (X87)t;
        return (t2 * (X87)t * (X87)c[2] + t2 * (X87)c[3] + (X87)t * (X87)c[0] + (X87)c[1]).Value;
    }

    /// <summary>
    /// Derivative of Eval: 3a·t² + 2b·t + t0, used as the tangent for inner frames.
    /// </summary>
    private static double Deriv(double[] c, double t)
    {
        X87 a = (X87)t * (X87)c[2] * (X87)t * (X87)3.0;
        X87 b = (X87)t * (X87)c[3];
        return (a + (b + b) + (X87)c[0]).Value;
    }

    /// <summary>
    /// Yaw is atan2(y, x), but it is 0 whenever x is 0, even if y is not. Pitch is −asin(z/len)
    /// with the ratio clamped to [−1, 1]. Example: (0, 0, 1) gives yaw 0 and pitch −π/2.
    /// </summary>
    private static void DirectionToAngles(float x, float y, float z, out float pitch, out float yaw)
    {
        #pragma warning disable IGI_GUARD_0010 // transcendental subject to X87 libm fidelity; see GUARD_STATUS
        yaw = x != 0 ? X87.ToFloat(Math.Atan2(y, x)) : 0;
        X87 len = X87.Sqrt((X87)x * (X87)x + (X87)y * (X87)y + (X87)z * (X87)z);
        if (len.Value != 0)
        {
            float ratio = ((X87)z / len).F;
            if (ratio < -1f) ratio = -1f;
            else if (ratio > 1f) ratio = 1f;
            pitch = X87.ToFloat(-Math.Asin(ratio));
        }
        else pitch = 0;
        #pragma warning restore IGI_GUARD_0010
    }

    private static float Roll(float[] m)
    {
        // For a matrix from AnglesToMatrix, the length of (m[0], m[3]) is |cos β|. Below 0.0001
        // the roll cannot be separated from yaw, so 0 is returned.
        if (!(X87.SquareRoot(((X87)m[0] * (X87)m[0] + (X87)m[3] * (X87)m[3]).Value) > 0.0001)) return 0;
        #pragma warning disable IGI_GUARD_0010 // transcendental subject to X87 libm fidelity; see GUARD_STATUS
        // m[8] exactly 0 is handled as ±π/2 by the sign of m[7]; the later step maps negative
        // angles into [0, 2π).
        double value = m[8] == 0 ? (m[7] < 0 ? -Math.PI / 2 : Math.PI / 2) : Math.Atan2(m[7], m[8]);
        #pragma warning restore IGI_GUARD_0010
        if (value < 0) value += Math.PI * 2;
        return X87.ToFloat(value);
    }

    private static float[] RotZ(float a) { var s = Sin(a); var c = Cos(a); return new[] { c, -s, 0, s, c, 0, 0, 0, 1f }; }
    private static float[] RotY(float a) { var s = Sin(a); var c = Cos(a); return new[] { c, 0, s, 0, 1f, 0, -s, 0, c }; }
    private static float[] RotX(float a) { var s = Sin(a); var c = Cos(a); return new[] { 1f, 0, 0, 0, c, -s, 0, s, c }; }
    #pragma warning disable IGI_GUARD_0010 // transcendental subject to X87 libm fidelity; see GUARD_STATUS
    private static float Sin(float f) => X87.ToFloat(Math.Sin(f));
    private static float Cos(float f) => X87.ToFloat(Math.Cos(f));
    #pragma warning restore IGI_GUARD_0010

    /// <summary>
    /// Row-major product a·b; each entry adds the products for k = 0, 2, 1 in that order, which can
    /// affect rounding.
    /// </summary>
    private static float[] Multiply(float[] a, float[] b)
    {
        var m = new float[9];
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++)
            m[3 * r + c] = ((X87)b[c] * (X87)a[3 * r] + (X87)b[6 + c] * (X87)a[3 * r + 2] +
                (X87)b[3 + c] * (X87)a[3 * r + 1]).F;
        return m;
    }

    /// <summary>
    /// Maps each point's x from x0..x1 onto the sampled path and places its y and z with the local
    /// frames. Reverse runs x from x1 back to x0.
    /// </summary>
    private static float[] Bend(float[] source, float[] points, float[][] frames,
        int count, float x0, float x1, bool reverse)
    {
        X87 scaleValue = (X87)1.0f / ((X87)x1 - (X87)x0);
        float mul = scaleValue.F;
        float add = -(reverse ? x1 : x0);
        // seg = (x − x0)·count/(x1 − x0), or (x1 − x)·count/(x1 − x0) when reversed. Example: x0 =
        // 0, x1 = 4, count = 4 and x = 2.5 give seg 2.5, so i = 2 and u = 0.5; reversed it gives
        // seg 1.5, so i = 1.
        X87 scale = (X87)(double)count * (X87)mul;
        if (reverse) scale = -scale;
        var f = new float[source.Length];
        for (int v = 0; v < source.Length; v += 3)
        {
            float x = source[v], y = source[v + 1], z = source[v + 2];
            X87 seg = (((X87)add + (X87)x) * scale);
            int i = IgiMath.TruncToInt32(seg.Value);
            // i is clamped to 0..count−1 and u to [0, 1], so points past either end of x0..x1 snap
            // to the end interval's edge instead of extrapolating.
            if (i == count) i = count - 1;
            if (i < 0) i = 0;
            else if (i > count - 1) i = count - 1;
            X87 u = seg - (X87)(float)i;
            if (!(u.Value >= 0d)) u = (X87)0.0f;
            else if (!(u.Value <= 1d)) u = (X87)1.0f;
            var A = frames[i]; var B = frames[i + 1];
            // The point's own x is not used here; only y and z are turned by columns 1 and 2 of
            // the interval's start frame and offset by its sample point, then the same is done
            // with the end frame.
            X87 ax = (X87)A[2] * (X87)z + (X87)A[1] * (X87)y + (X87)points[3 * i];
            scaleValue = (X87)A[5] * (X87)z + (X87)A[4] * (X87)y;
            scaleValue = (X87)scaleValue.F + (X87)points[3 * i + 1];
            float ay = scaleValue.F;
            scaleValue = (X87)A[8] * (X87)z + (X87)A[7] * (X87)y;
            scaleValue = (X87)scaleValue.F + (X87)points[3 * i + 2];
            float az = scaleValue.F;
            X87 bx = (X87)B[2] * (X87)z + (X87)B[1] * (X87)y + (X87)points[3 * (i + 1)];
            scaleValue = (X87)B[5] * (X87)z + (X87)B[4] * (X87)y;
            scaleValue = (X87)scaleValue.F + (X87)points[3 * (i + 1) + 1];
            float by = scaleValue.F;
            scaleValue = (X87)B[8] * (X87)z + (X87)B[7] * (X87)y;
            scaleValue = (X87)scaleValue.F + (X87)points[3 * (i + 1) + 2];
            float bz = scaleValue.F;
            // Linear blend between the start and end placements by u.
            f[v] = ((bx - ax) * u + ax).F;
            scaleValue = ((X87)by - (X87)ay) * u + (X87)ay;
            f[v + 1] = scaleValue.F;
            scaleValue = ((X87)bz - (X87)az) * u + (X87)az;
            f[v + 2] = scaleValue.F;
        }
        return f;
    }
}
