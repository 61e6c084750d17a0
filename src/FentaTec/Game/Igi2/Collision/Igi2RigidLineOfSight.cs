using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A line of sight against one rigid object: a box test on the object's scaled radius, then the segment
/// moved into the mesh's own space and walked through its spheres, face by face.
/// </summary>
public static class Igi2RigidLineOfSight
{
    /// <summary>The meet, one object, on its first mesh level. <paramref name="sight"/>'s
    /// <c>Includes</c>, when set, decides whether this object's owner is tested.</summary>
    public static void Meet(Igi2RigidObject model, WorldLineOfSight sight)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(sight);
        var mesh = model.Mesh(0);
        // An already blocked sight is left unchanged, so later objects cannot clear or alter its
        // result.
        if (mesh is null || mesh.Arrays.FaceCount == 0 || sight.IsBlocked)
        {
            return;
        }
        if (sight.Includes is { } includes && !includes(model.Owner))
        {
            return;
        }

        float[] o = model.Orientation;
        var scale = model.Scale;
        // The largest axis scale, so the box encloses the mesh under any non-uniform scale.
        float maxScale = scale.Y > scale.Z ? scale.Y : scale.Z;
        maxScale = maxScale < scale.X ? scale.X : maxScale;
        // Half the side of the world box around the position, e.g. radius 100 at scales (1, 2,
        // 1.5) gives 200.
        float reach = ((X87Single)model.Radius * (X87Single)maxScale).F;
        // The object's box on each axis against the segment.
        if (!MeshRay.Straddles(MeshRayDialect.Igi2,
                ((X87Single)model.Position.X - (X87Single)reach).Value,
                ((X87Single)reach + (X87Single)model.Position.X).Value,
                sight.Start.X, sight.End.X) ||
            !MeshRay.Straddles(MeshRayDialect.Igi2,
                ((X87Single)model.Position.Y - (X87Single)reach).Value,
                ((X87Single)reach + (X87Single)model.Position.Y).Value,
                sight.Start.Y, sight.End.Y) ||
            !MeshRay.Straddles(MeshRayDialect.Igi2,
                ((X87Single)model.Position.Z - (X87Single)reach).Value,
                ((X87Single)reach + (X87Single)model.Position.Z).Value,
                sight.Start.Z, sight.End.Z))
        {
            return;
        }
        // World to mesh space: the difference from the origin first, then the rotation.
        X87Single differenceX = (X87Single)sight.Start.X - (X87Single)model.Position.X;
        X87Single differenceY = (X87Single)sight.Start.Y - (X87Single)model.Position.Y;
        X87Single differenceZ = (X87Single)sight.Start.Z - (X87Single)model.Position.Z;
        // Multiplies by the transpose of the row-major orientation, that is its inverse for a pure
        // rotation, taking world into mesh axes.
        float start0 = (differenceZ * (X87Single)o[6] + differenceX * (X87Single)o[0]
            + differenceY * (X87Single)o[3]).F;
        float start1 = (differenceZ * (X87Single)o[7] + differenceX * (X87Single)o[1]
            + differenceY * (X87Single)o[4]).F;
        float start2 = (differenceZ * (X87Single)o[8] + differenceX * (X87Single)o[2]
            + differenceY * (X87Single)o[5]).F;
        // Scale applied after the rotation.
        float inverseScaleX = ((X87Single)1f / (X87Single)scale.X).F;
        float inverseScaleY = ((X87Single)1f / (X87Single)scale.Y).F;
        float inverseScaleZ = ((X87Single)1f / (X87Single)scale.Z).F;
        var start = new Vector3f(((X87Single)start0 * inverseScaleX).F, ((X87Single)start1 * inverseScaleY).F,
            ((X87Single)inverseScaleZ * start2).F);
        X87Single differenceX2 = (X87Single)sight.End.X - (X87Single)model.Position.X;
        X87Single differenceY2 = (X87Single)sight.End.Y - (X87Single)model.Position.Y;
        X87Single differenceZ2 = (X87Single)sight.End.Z - (X87Single)model.Position.Z;
        float end0 = (differenceZ2 * (X87Single)o[6] + differenceX2 * (X87Single)o[0]
            + differenceY2 * (X87Single)o[3]).F;
        float end1 = (differenceY2 * (X87Single)o[4] + differenceZ2 * (X87Single)o[7]
            + differenceX2 * (X87Single)o[1]).F;
        float end2 = (differenceZ2 * (X87Single)o[8] + differenceX2 * (X87Single)o[2]
            + differenceY2 * (X87Single)o[5]).F;
        var end = new Vector3f(((X87Single)inverseScaleX * end0).F, ((X87Single)inverseScaleY * end1).F,
            ((X87Single)inverseScaleZ * end2).F);

        var search = new MeshRaySearch<X87Single>(MeshRayDialect.Igi2);
        search.TightBox(start, end);
        // The direction is the unnormalised mesh-space segment, so crossing T runs along it from
        // start to end.
        float direction2 = ((X87Single)end.Z - (X87Single)start.Z).F;
        float direction1 = ((X87Single)end.Y - (X87Single)start.Y).F;
        float direction0 = ((X87Single)end.X - (X87Single)start.X).F;
        X87Single lengthSquared = (X87Single)direction0 * direction0 + (X87Single)direction1 * direction1
            + (X87Single)direction2 * direction2;
        // This is the reciprocal of the squared length, despite its name; a zero-length segment
        // gives infinity.
        X87Single inverseLength = (X87Single)1.0 / lengthSquared;

        // Checked after the box is tightened, so a mesh with faces but no spheres tests nothing.
        if (mesh.Arrays.SphereCount == 0)
        {
            return;
        }
        var direction = new Vector3f(direction0, direction1, direction2);
        var faces = new Faces(mesh, sight, start, direction, search);
        search.Walk(mesh.Arrays.Links, mesh.Arrays.Spheres, start, direction, inverseLength,
            MeshSphereSums.ZxyChildXyzSibling, true, ref faces);
    }

    /// <summary>Face rows: each crossed face marks the hit, multiplies its material's transparency into
    /// the sight when seen head-on, keeps the nearest material, and stops the search on an opaque face or
    /// on a face without material (<see cref="Igi2MeshSearch.None"/>).</summary>
    private readonly struct Faces(
        Igi2CollisionMesh mesh,
        WorldLineOfSight sight,
        Vector3f start,
        Vector3f direction,
        MeshRaySearch<X87Single> search) : IMeshFaceVisitor
    {
        public void Visit(int face)
        {
            var raw = mesh.Arrays.Faces;
            // Faces whose code resolves to a portal are skipped.
            int portal = raw[4 * face + 3];
            // The face's fourth code indexes both the portal and material tables; a code past the
            // portal table counts as no portal.
            if (((uint)portal < (uint)mesh.Portals.Length ? mesh.Portals[portal] : Igi2MeshSearch.None) != Igi2MeshSearch.None)
            {
                return;
            }
            int ia = raw[4 * face + 0] * 3;
            int ib = raw[4 * face + 1] * 3;
            int ic = raw[4 * face + 2] * 3;
            if (!search.Cross(mesh.Arrays.Vertices, ia, ib, ic, start, direction,
                    false, MeshPlaneSum.ZYX, out var crossing))
            {
                return;
            }
            // Marked before the material check, so even a face without material counts as a hit.
            sight.IsHit = true;
            // The same code indexes the rows; a code past the table reads as no material and
            // blocks.
            int material = (uint)portal < (uint)mesh.Rows.Length ? mesh.Rows[portal] : Igi2MeshSearch.None;
            if (material == Igi2MeshSearch.None)
            {
                // No material: the sight is blocked, after the hit mark above.
                Stop();
                return;
            }
            float transparency = sight.Materials.TransparencyOf(material);
            // Transparency only from surfaces seen head-on.
            if (crossing.Dot.Value < 0.0)
            {
                // Transparencies multiply, e.g. two faces of 0.5 leave 0.25.
                sight.Transparency = ((X87Single)transparency * (X87Single)sight.Transparency).F;
            }
            // The first material seen is always kept, then only a nearer crossing replaces it.
            if (sight.Material is null || sight.T > crossing.T)
            {
                sight.Material = material;
                sight.T = crossing.T;
            }
            // An opaque material stops the walk after the nearest material has been recorded.
            if (transparency == 0f)
            {
                Stop();
            }
        }

        private void Stop()
        {
            // A stopped sight carries zero transparency, whatever had been multiplied in before.
            sight.Transparency = 0f;
            search.Stopped = true;
        }
    }
}
