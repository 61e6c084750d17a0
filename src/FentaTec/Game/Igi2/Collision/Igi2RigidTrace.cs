using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// Line trace against the collision mesh of a rigid object. Each line of the trace is tested
/// against the object's mesh, and the closest face hit is recorded in world coordinates.
/// </summary>
public static partial class Igi2RigidTrace
{
    /// <summary>
    /// The portal index of a material that has no portal.
    /// </summary>
    private const int NoPortal = 65535;

    /// <summary>
    /// Traces every line of <paramref name="trace"/> against the object's collision mesh.
    /// </summary>
    public static void Trace(Igi2RigidObject model, WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(trace);
        // Model.Mesh resolves the mesh the trace asks for; a missing mesh or one with no faces
        // yields no hit and leaves every intersection untouched.
        var mesh = model.Mesh(trace.Mesh);
        if (mesh == null || mesh.Arrays.FaceCount == 0)
        {
            return;
        }

        // The owner filter is applied once for the whole object, so a rejected owner skips every
        // line of the trace.
        if (trace.Includes is { } includes && !includes(model.Owner))
        {
            return;
        }

        // Each line keeps its own intersection, and a hit already stored there from another object
        // is replaced only by a closer one.
        for (var i = 0; i < trace.Count; i++)
        {
            Line(model, mesh, trace, trace.Starts[i], trace.Ends[i], trace.Intersections[i]);
        }
    }

    /// <summary>
    /// Searches one line against the object's mesh in the object's local, unscaled frame and
    /// records the nearest face it crosses.
    /// </summary>
    private static void Line(Igi2RigidObject model, Igi2CollisionMesh mesh, WorldLineTrace trace, Vector3d from, Vector3d to, WorldIntersection hit)
    {
        // The mesh holds no sphere tree to walk, so no face can be reached.
        if (mesh.Arrays.SphereCount == 0)
        {
            return;
        }

        var scale = model.Scale;
        var inverseX = ((X87Single)1f / (X87Single)scale.X).F;
        var inverseY = ((X87Single)1f / (X87Single)scale.Y).F;
        var inverseZ = ((X87Single)1f / (X87Single)scale.Z).F;
        var start = ToLocal(from, model.Position, model.Orientation, inverseX, inverseY, inverseZ);
        var end = ToLocal(to, model.Position, model.Orientation, inverseX, inverseY, inverseZ);
        var delta = new Vector3f(
            ((X87Single)end.X - (X87Single)start.X).F,
            ((X87Single)end.Y - (X87Single)start.Y).F,
            ((X87Single)end.Z - (X87Single)start.Z).F);
        var lengthSquared = (X87Single)delta.X * delta.X + (X87Single)delta.Y * delta.Y + (X87Single)delta.Z * delta.Z;
        var lineLength = X87Single.Sqrt(lengthSquared).F;
        var search = new MeshRaySearch<X87Single>(MeshRayDialect.Igi2);
        search.TightBox(start, end);
        var faces = new Faces(mesh, trace, start, delta, lineLength, search);
        // The walk is handed the reciprocal of the squared length for its sphere tests.
        search.Walk(mesh.Arrays.Links, mesh.Arrays.Spheres, start, delta, (X87Single)1.0 / lengthSquared,
            default(MeshSphereSums), true, ref faces);
        if (search.HitThisObject)
        {
            Record(model, mesh, trace, start, search, hit);
        }
    }

    /// <summary>
    /// Brings a world point into the object's local frame: the offset from the object's position
    /// is rotated by the transpose of the orientation and then scaled by the inverse scales.
    /// </summary>
    private static Vector3f ToLocal(Vector3d world, Vector3d position, float[] matrix, float scaleX, float scaleY, float scaleZ)
    {
        // The offset is taken in single precision, so a large world coordinate loses its low bits
        // before the rotation.
        var dx = (X87Single)world.X - (X87Single)position.X;
        var dy = (X87Single)world.Y - (X87Single)position.Y;
        var dz = (X87Single)world.Z - (X87Single)position.Z;
        // Columns of the orientation are used here rather than rows, which applies the transpose,
        // the inverse of a pure rotation.
        var x = (dz * (X87Single)matrix[6] + dx * (X87Single)matrix[0] + dy * (X87Single)matrix[3]).F;
        var y = (dz * (X87Single)matrix[7] + dx * (X87Single)matrix[1] + dy * (X87Single)matrix[4]).F;
        var z = (dz * (X87Single)matrix[8] + dx * (X87Single)matrix[2] + dy * (X87Single)matrix[5]).F;
        return new Vector3f(((X87Single)scaleX * (X87Single)x).F, ((X87Single)scaleY * (X87Single)y).F, ((X87Single)scaleZ * (X87Single)z).F);
    }

    /// <summary>
    /// Records the face the search came to rest against, unless the intersection already holds a
    /// closer hit. For a scaled object the distance is measured again in scaled space. The face
    /// normal is rotated into world space and the hit point is scaled, rotated and moved to the
    /// object's position.
    /// </summary>
    private static void Record(Igi2RigidObject o, Igi2CollisionMesh mesh, WorldLineTrace trace, Vector3f start, MeshRaySearch<X87Single> search, WorldIntersection hit)
    {
        var transform = o.Orientation;
        var scaleX = o.Scale.X;
        var scaleY = o.Scale.Y;
        var scaleZ = o.Scale.Z;
        var local = search.Point;
        var distance = search.Closest;

        // The search measured distance in the unscaled local frame; with any non-unit scale that
        // distance is recomputed from scaled points so it can be compared with hits on other
        // objects.
        if (scaleX != 1 || scaleY != 1 || scaleZ != 1)
        {
            var ex = (X87Single)local.X * (X87Single)scaleX;
            var ey = (X87Single)local.Y * (X87Single)scaleY;
            var ez = ((X87Single)local.Z * (X87Single)scaleZ).F;
            var sx = ((X87Single)start.X * (X87Single)scaleX).F;
            var sy = (X87Single)start.Y * (X87Single)scaleY;
            var sz = ((X87Single)start.Z * (X87Single)scaleZ).F;
            var dy = sy - ey;
            var dx = (X87Single)sx - ex;
            var dz = (X87Single)sz - (X87Single)ez;
            distance = X87Single.Sqrt(dz * dz + dx * dx + dy * dy).Value;
        }

        // A tie with the stored distance keeps the earlier hit, because only a strictly closer
        // distance replaces it.
        if (hit.IsHit && !(distance < hit.Distance))
        {
            return;
        }

        var faces = mesh.Arrays.Faces;
        var vertices = mesh.Arrays.Vertices;
        var face = search.Face;
        // Faces hold four ints per face: three vertex indices, then a material index; vertices
        // hold three floats each, hence the factor of three.
        var a = 3 * faces[4 * face];
        var b = 3 * faces[4 * face + 1];
        var c = 3 * faces[4 * face + 2];
        var material = faces[4 * face + 3];
        var global = mesh.Arrays.GlobalMaterial[material];
        // The normal comes from the edges a to c and a to b, so the winding order of the face sets
        // which side is its front.
        var resting = Igi2MeshSearch.UnitNormal(
            (X87Single)vertices[c] - (X87Single)vertices[a],
            (X87Single)vertices[c + 1] - (X87Single)vertices[a + 1],
            (X87Single)vertices[c + 2] - (X87Single)vertices[a + 2],
            ((X87Single)vertices[b] - (X87Single)vertices[a]).F,
            ((X87Single)vertices[b + 1] - (X87Single)vertices[a + 1]).F,
            (X87Single)vertices[b + 2] - (X87Single)vertices[a + 2]);
        var rx = resting.X;
        var ry = resting.Y;
        var rz = resting.Z;
        // The local normal rotated into world space by the object's orientation.
        var world = new Vector3f(
            ((X87Single)transform[2] * (X87Single)rz + (X87Single)ry * (X87Single)transform[1] + (X87Single)transform[0] * (X87Single)rx).F,
            ((X87Single)transform[4] * (X87Single)ry + (X87Single)transform[3] * (X87Single)rx + (X87Single)rz * (X87Single)transform[5]).F,
            ((X87Single)transform[8] * (X87Single)rz + (X87Single)ry * (X87Single)transform[7] + (X87Single)transform[6] * (X87Single)rx).F);

        // The hit point scaled, rotated by the orientation and moved to the object's position.
        var px = (X87Single)local.X * (X87Single)scaleX;
        var py = (X87Single)local.Y * (X87Single)scaleY;
        var pz = (X87Single)local.Z * (X87Single)scaleZ;
        var wx = (pz * (X87Single)transform[2] + px * (X87Single)transform[0] + py * (X87Single)transform[1]).F;
        var wy = (pz * (X87Single)transform[5] + px * (X87Single)transform[3] + py * (X87Single)transform[4]).F;
        var wz = pz * (X87Single)transform[8] + px * (X87Single)transform[6] + py * (X87Single)transform[7];
        var p = o.Position;
        hit.HitObject = o;
        hit.Position = new Vector3d(
            ((X87Single)wx + (X87Single)p.X).Value,
            ((X87Single)wy + (X87Single)p.Y).Value,
            (wz + (X87Single)p.Z).Value);
        hit.LocalPosition = local;
        hit.LocalNormal = resting;
        hit.Normal = world;
        hit.IsHit = true;
        // Exactly one of the enter and leave materials is set: entering when the line met the face
        // from the front, leaving when it met the back.
        hit.EnterMaterial = search.PreviousFront ? global : null;
        hit.LeaveMaterial = search.PreviousFront ? null : global;
        hit.Distance = distance;
        hit.IsDoubleFace = search.IsDoubleFace;
        hit.Face = face;
        // A material index outside the portal table counts as no portal.
        hit.Portal = material >= 0 && material < mesh.Portals.Length ? mesh.Portals[material] : NoPortal;
        hit.HitUV = search.HitUV;
        // Lightmap lighting is used only for a lightmapped building mesh whose face has a lightmap
        // entry other than the all-ones value.
        hit.Light = Igi2MeshSearch.Light(o.IsBuildingMesh && mesh.Lightmaps[face] != ushort.MaxValue && o.IsLightmapped, world, trace.Lighting);
    }

    /// <summary>
    /// Visitor run for each candidate face; it filters portals and the ignored material, then hands
    /// an accepted crossing to the search.
    /// </summary>
    private readonly struct Faces(Igi2CollisionMesh mesh, WorldLineTrace trace, Vector3f start, Vector3f delta, float lineLength, MeshRaySearch<X87Single> search) : IMeshFaceVisitor
    {
        public void Visit(int face)
        {
            var faces = mesh.Arrays.Faces;
            var material = faces[4 * face + 3];
            var portal = material >= 0 && material < mesh.Portals.Length ? mesh.Portals[material] : NoPortal;
            // Portal faces only count when the trace asks for portals.
            if (portal != NoPortal && !trace.TracePortals)
            {
                return;
            }

            var a = 3 * faces[4 * face];
            var b = 3 * faces[4 * face + 1];
            var c = 3 * faces[4 * face + 2];
            if (!search.Cross(mesh.Arrays.Vertices, a, b, c, start, delta, false, default(MeshPlaneSum), out var crossing))
            {
                return;
            }

            // A portal face is skipped where the line meets it from behind.
            if (portal != NoPortal)
            {
                // A dot of zero, a line running along the portal plane, is not skipped here, but
                // it is not counted as a front hit either.
                if (crossing.Dot.Value > 0)
                {
                    return;
                }
            }

            // The crossing parameter runs along the line, so multiplying by its length gives a
            // distance; for example T of 0.25 on a 400 long line gives 100.
            var distance = (X87Single)crossing.T * (X87Single)lineLength;
            var front = crossing.Dot.Value < 0;
            if (!search.Accept(distance, front))
            {
                return;
            }
            // A material without a row falls back to its own index when it is compared with the
            // ignored material.
            var row = material >= 0 && material < mesh.Rows.Length ? mesh.Rows[material] : material;
            if (row == trace.IgnoreMaterial)
            {
                return;
            }

            // The UV is stored before Take so it belongs to the face being taken.
            search.HitUV = (crossing.U.F, crossing.V.F);
            search.Take(distance, front, crossing.Point, face, start);
        }
    }
}
