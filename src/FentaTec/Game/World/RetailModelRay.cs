/*
 * Casts a world-space segment against one placed model's collision mesh and replaces the caller's
 * ray result only when this model gives a nearer hit. Cast first rejects the model with a box
 * around its scaled bounding sphere. It then moves the segment, and any earlier hit, into the
 * model's local space and hands WalkFaces a search seeded with that earlier hit, so only nearer
 * faces can win. WalkFaces drives the sphere-tree walk with the Faces visitor, which skips portal
 * materials and feeds each crossing to the search. FaceNormal supplies the hit face's unnormalized
 * normal, which Cast rotates back to world space; term order and float rounding points in the X87
 * arithmetic shape the result.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>IGI.EXE model ray casting.</summary>
public static class RetailModelRay
{
    /// <summary>
    /// Casts one segment against a placed model and keeps the closest hit in
    /// <paramref name="result"/>, using native extended-precision arithmetic.
    /// </summary>
    public static void Cast(
        RetailRayModel o,
        Vector3d s,
        Vector3d e,
        ref RetailRayResult result)
    {
        ArgumentNullException.ThrowIfNull(o);
        var mr = o.Mesh;
        // A mesh without faces can never be hit, so the result is left untouched.
        if (mr.FaceCount == 0) return;
        var m = o.M;
        var vx = o.Scale[0];
        var vy = o.Scale[1];
        var vz = o.Scale[2];
        var ox = o.Position[0];
        var oy = o.Position[1];
        var oz = o.Position[2];
        var pf = result.Hit && result.HasFrontMaterial;
        var ph = result.Hit;
        // nx ends up as the largest of the three scales, so the culling radius covers the model
        // stretched along any axis; scale (1, 3, 2) with ModelRadius 2 gives a radius of 6.
        var mx = vz < vy ? vy : vz;
        var nx = vx <= mx ? mx : vx;
        var radius = (X87)o.ModelRadius * (X87)nx;
        var r = radius.F;
        // The segment must pass the per-axis Straddles test against the span from position minus
        // radius to position plus radius on all three axes; the x lower bound subtracts the
        // extended-precision radius, while every other bound uses its float rounding r.
        if ((MeshRay.Straddles(MeshRayDialect.Igi1, ((X87)ox - radius).Value, ((X87)r + (X87)ox).Value, s.X, e.X)
            && MeshRay.Straddles(MeshRayDialect.Igi1, ((X87)oy - (X87)r).Value, ((X87)r + (X87)oy).Value, s.Y, e.Y))
            && MeshRay.Straddles(MeshRayDialect.Igi1, ((X87)oz - (X87)r).Value, ((X87)r + (X87)oz).Value, s.Z, e.Z))
        {
            // Local applies the transpose of M to the offset from the model position, and each
            // local coordinate is then divided by the x scale vx alone.
            Local(o, s, true, out var sx, out var sy, out var sz);
            var sX = ((X87)sx / (X87)vx).F;
            var sY = ((X87)sy / (X87)vx).F;
            var sZ = ((X87)sz / (X87)vx).F;
            Local(o, e, false, out var ex, out var ey, out var ez);
            var eX = ((X87)ex / (X87)vx).F;
            var eY = ((X87)ey / (X87)vx).F;
            var eW = (X87)ez / (X87)vx;
            var eZ = eW.F;
            // ldx, ldy and ldz hold the z, y and x differences respectively; dir below puts them
            // back in x, y, z order.
            var ldx = eW - (X87)sZ;
            var ldy = (X87)eY - (X87)sY;
            var ldz = (X87)eX - (X87)sX;
            // This is the squared local segment length: its reciprocal becomes inverse, and its
            // root lenf turns a crossing parameter into a distance in Faces.Visit.
            var ld = ldz * ldz + ldy * ldy + ldx * ldx;
            var len = X87.Sqrt(ld);
            var lenf = len.F;
            // d is the far corner of the search box: the local end point, or the earlier hit when
            // there is one, so the box shrinks to what can still beat that hit.
            var d = new[] { eX, eY, eZ };
            var closest = 0.0;
            // An earlier world hit point is moved into local space the same way as the end points,
            // and closest becomes its local distance from the start, rounded to float.
            if (ph)
            {
                var p = result.Point;
                var lx = (X87)p.X - (X87)ox;
                var ly = (X87)p.Y - (X87)oy;
                var lzx = (X87)p.Z - (X87)oz;
                var lz = lzx.F;
                var ix = (ly * (X87)m[3]
                    + (X87)lz * (X87)m[6]
                    + lx * (X87)m[0]).F;
                var iy = ((X87)lz * (X87)m[7]
                    + lx * (X87)m[1]
                    + ly * (X87)m[4]).F;
                var iz = (ly * (X87)m[5]
                    + (X87)lz * (X87)m[8]
                    + lx * (X87)m[2]).F;
                var izx = (X87)iz / (X87)vx;
                d = [((X87)ix / (X87)vx).F, ((X87)iy / (X87)vx).F, izx.F];
                var ddx = izx - (X87)sZ;
                var ddy = (X87)d[1] - (X87)sY;
                var ddz = (X87)d[0] - (X87)sX;
                closest = X87.ToFloat(X87.Sqrt(ddz * ddz
                    + ddy * ddy
                    + ddx * ddx).Value);
            }
            var invx = (X87)1d / ld;
            var inverse = invx.Value;
            var dir = new Vector3f(ldz.F, ldy.F, ldx.F);
            // Without sphere-tree records there is nothing to walk, and the result stays as it
            // was.
            if (mr.SphereCount > 0)
            {
                var start = new Vector3f(sX, sY, sZ);
                var search = new MeshRaySearch<X87>(MeshRayDialect.Igi1);
                // Seeding the distance, hit flag and front flag from the earlier result lets the
                // search reject faces that cannot beat it.
                search.Closest = closest;
                search.IsHit = ph;
                search.PreviousFront = pf;
                search.Point = new Vector3f(eX, eY, eZ);
                search.Box(start, new(d[0], d[1], d[2]));
                // Portal-material faces are skipped, no mirroring is applied and sphere culling is
                // on.
                WalkFaces(mr, mr.Vertices, mr.Spheres, start, dir, inverse, lenf, false, search, false, true);
                if (search.HitThisObject)
                {
                    closest = search.Closest;
                    var hit = new[] { search.Point.X, search.Point.Y, search.Point.Z };
                    // With non-unit scale the search distance was measured in space divided by vx,
                    // so it is recomputed with each axis multiplied by its own scale; a local
                    // start (0,0,0) and hit (1,0,0) under x scale 2 gives 2.
                    if (vx != 1f || vy != 1f || vz != 1f)
                    {
                        var tx = (X87)hit[0] * (X87)vx;
                        var ty = (X87)hit[1] * (X87)vy;
                        var tz = (X87)hit[2] * (X87)vz;
                        var rx = ((X87)sX * (X87)vx).F;
                        var ry = ((X87)sY * (X87)vy).F;
                        var rz = (X87)sZ * (X87)vz;
                        var sdx = rz - tz;
                        var sdy = (X87)ry - ty;
                        var sdz = (X87)rx - tx;
                        closest = X87.Sqrt(sdz * sdz + sdy * sdy + sdx * sdx).Value;
                    }
                    // Only a first hit, or one strictly nearer than the stored distance, replaces
                    // the result; an equal distance keeps the earlier object.
                    if (!result.Hit || closest < result.Distance)
                    {
                        // The face normal is multiplied by M to bring it to world orientation; it
                        // stays unnormalized.
                        FaceNormal(mr, search.Face, false, out var ox2, out var oy2, out var oz2);
                        var wx = ((X87)m[2] * (X87)oz2
                            + (X87)m[1] * (X87)oy2
                            + (X87)m[0] * (X87)ox2).F;
                        var wy = ((X87)ox2 * (X87)m[3]
                            + (X87)m[5] * (X87)oz2
                            + (X87)m[4] * (X87)oy2).F;
                        var wz = ((X87)m[8] * (X87)oz2
                            + (X87)m[7] * (X87)oy2
                            + (X87)m[6] * (X87)ox2).F;
                        // The hit is scaled per axis, rotated by M and offset by the model
                        // position; ax and ay are rounded to float before the position is added,
                        // but az is not.
                        var ix = (X87)hit[0] * (X87)vx;
                        var iy = (X87)hit[1] * (X87)vy;
                        var iz = (X87)hit[2] * (X87)vz;
                        var ax = (X87)(iy * (X87)m[1]
                            + iz * (X87)m[2]
                            + ix * (X87)m[0]).F + (X87)ox;
                        var ay = (X87)(iz * (X87)m[5]
                            + ix * (X87)m[3]
                            + iy * (X87)m[4]).F + (X87)oy;
                        var az = iy * (X87)m[7]
                            + iz * (X87)m[8]
                            + ix * (X87)m[6] + (X87)oz;
                        result.Struck = o.Owner;
                        result.Point = new(ax.Value, ay.Value, az.Value);
                        result.NormalX = wx;
                        result.NormalY = wy;
                        result.NormalZ = wz;
                        // For a hit from this path, HasSurface is always the opposite of
                        // HasFrontMaterial.
                        result.HasFrontMaterial = search.PreviousFront;
                        result.HasSurface = !search.PreviousFront;
                        result.SurfaceForce = 0f;
                        result.Distance = closest;
                        result.Hit = true;
                        // The face's fourth integer is its mesh material index, which is mapped
                        // through GlobalMaterial.
                        result.Material = mr.GlobalMaterial[mr.Faces[4 * search.Face + 3]];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rotates a world point's offset from the model position into model space by the transpose of
    /// M; both branches compute the same sums in different term orders, which can round differently
    /// in extended precision.
    /// </summary>
    static void Local(RetailRayModel o, Vector3d p, bool fromStart, out float x, out float y, out float z)
    {
        var m = o.M;
        var dx = (X87)p.X - (X87)o.Position[0];
        var dy = (X87)p.Y - (X87)o.Position[1];
        var dz = (X87)p.Z - (X87)o.Position[2];
        if (fromStart)
        {
            x = (dz * (X87)m[6] + dx * (X87)m[0] + dy * (X87)m[3]).F;
            y = (dz * (X87)m[7] + dx * (X87)m[1] + dy * (X87)m[4]).F;
            z = (dz * (X87)m[8] + dx * (X87)m[2] + dy * (X87)m[5]).F;
        }
        else
        {
            x = (dy * (X87)m[3] + dz * (X87)m[6] + dx * (X87)m[0]).F;
            y = (dz * (X87)m[7] + dx * (X87)m[1] + dy * (X87)m[4]).F;
            z = (dy * (X87)m[5] + dz * (X87)m[8] + dx * (X87)m[2]).F;
        }
    }

    /// <summary>Walks the native face mesh with model and world visitors.</summary>
    internal static void WalkFaces(
        RetailRayMesh mesh,
        float[] vertices,
        float[] spheres,
        Vector3f start,
        Vector3f d,
        double inverse,
        float lenf,
        bool portals,
        MeshRaySearch<X87> search,
        bool mirror,
        bool cullSpheres)
    {
        // The visitor is a struct passed by reference, so Walk calls Visit on this one instance
        // for each face it reaches, and every accepted crossing accumulates in search.
        var f = new Faces(mesh, vertices, start, d, lenf, portals, search, mirror);
        search.Walk(mesh.Links, spheres, start, d, (X87)inverse, MeshSphereSums.ZxyAlways, cullSpheres, ref f);
    }

    /// <summary>Same native face normal used by ray, actor, and world polygon searches.</summary>
    internal static void FaceNormal(RetailRayMesh mesh, int f, bool mirror, out float nx, out float ny, out float nz, float[]? vertices = null)
    {
        // Returns (C − A) × (B − A) for the face's vertices A, B and C, unnormalized; A=(0,0,0),
        // B=(1,0,0), C=(0,1,0) gives (0,0,−1), and mirror flips the sign. A supplied vertices
        // array replaces the mesh's own array with the same layout.
        var p = vertices ?? mesh.Vertices;
        var r = mesh.Faces;
        var a = r[4 * f];
        var b = r[4 * f + 1];
        var c = r[4 * f + 2];
        var x = p[3 * a];
        var y = p[3 * a + 1];
        var z = p[3 * a + 2];
        var dcx = (X87)p[3 * c] - (X87)x;
        var dcy = (X87)p[3 * c + 1] - (X87)y;
        var dcz = (X87)p[3 * c + 2] - (X87)z;
        // The x and y components of the edge from A to B are rounded to float, while the z
        // component stays extended.
        var dbx = ((X87)p[3 * b] - (X87)x).F;
        var dby = ((X87)p[3 * b + 1] - (X87)y).F;
        var dbz = (X87)p[3 * b + 2] - (X87)z;
        nx = (dbz * dcy - (X87)dby * dcz).F;
        ny = (-(dbz * dcx
            - (X87)dbx * dcz)).F;
        nz = ((X87)dby * dcx
            - (X87)dbx * dcy).F;
        if (mirror)
        {
            nx = -nx;
            ny = -ny;
            nz = -nz;
        }
    }

    /// <summary>
    /// Carries the per-cast state each face test needs: the local segment start and direction, its
    /// float length, the portal and mirror flags, and the shared search.
    /// </summary>
    readonly struct Faces : IMeshFaceVisitor
    {
        readonly RetailRayMesh mesh;
        readonly float[] vertices;
        readonly Vector3f s;
        readonly Vector3f d;
        readonly float lenf;
        readonly bool portals;
        readonly MeshRaySearch<X87> search;
        readonly bool mirror;

        public Faces(
            RetailRayMesh mesh,
            float[] vertices,
            Vector3f s,
            Vector3f d,
            float lenf,
            bool portals,
            MeshRaySearch<X87> search,
            bool mirror)
        {
            this.mesh = mesh;
            this.vertices = vertices;
            this.s = s;
            this.d = d;
            this.lenf = lenf;
            this.portals = portals;
            this.search = search;
            this.mirror = mirror;
        }

        public void Visit(int face)
        {
            var r = mesh.Faces;
            var o = r[4 * face + 3];
            // Faces whose material is flagged as a portal are skipped unless portals are wanted;
            // the unsigned cast treats a negative or too-large material index as not a portal.
            if (!portals && (uint)o < mesh.Portal.Length && mesh.Portal[o])
                return;
            if (!search.Cross(
                vertices, 3 * r[4 * face], 3 * r[4 * face + 1], 3 * r[4 * face + 2],
                s, d, mirror, MeshPlaneSum.ZYX, out var crossing))
                return;
            // The crossing parameter times the segment's float length gives the distance, so T
            // 0.25 on a segment of length 8 gives 2; the sign of the dot product is passed on as a
            // flag.
            var dis = (X87)crossing.T * (X87)lenf;
            var dot = crossing.Dot.Value < 0d;
            // Accept judges the distance and flag against the current best, and only then does
            // Take record the crossing with its face index.
            if (search.Accept(dis, dot))
                search.Take(dis, dot, crossing.Point, face, s);
        }
    }
}
