/*
 * Finds where each line of a world line trace first strikes a spline segment's collision mesh and
 * fills in that line's intersection. Trace picks one of two paths for each segment. Line and
 * Record turn the line into the mesh's own frame and turn the hit back into the world. BentLine
 * and RecordBent only shift by the segment's position. Both paths use Search to get the line's
 * direction, length and a MeshRaySearch, then walk the mesh's sphere tree with a face visitor that
 * keeps the nearest accepted crossing. Each line's intersection is updated in place, and only by a
 * nearer hit.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

public static partial class Igi2SplineSegmentTrace
{
    /// <summary>
    /// Intersects each line of the trace with the spline segment's collision mesh.
    /// </summary>
    public static void Trace(Igi2SplineSegment segment, WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(trace);

        // The trace's Mesh setting picks which mesh of the segment is tested. If there is no mesh,
        // or it has no faces, the segment is skipped and no intersection changes.
        var mesh = segment.Mesh(trace.Mesh);
        if (mesh is null || mesh.Arrays.FaceCount is 0)
        {
            return;
        }

        // A null Includes filter lets every owner through. Only an explicit false from it skips
        // the segment.
        if (trace.Includes?.Invoke(segment.Owner) is false)
        {
            return;
        }

        // Starts, Ends and Intersections are read in step by the same index, so each needs at
        // least Count entries.
        for (var index = 0; index < trace.Count; index++)
        {
            // IsBent is fixed for the segment, so every line of one segment takes the same path.
            var more = segment.IsBent
                ? BentLine(segment, mesh, trace, trace.Starts[index], trace.Ends[index], trace.Intersections[index])
                : Line(segment, mesh, trace, trace.Starts[index], trace.Ends[index], trace.Intersections[index]);
            // A false result ends the remaining lines for this segment.
            if (!more)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Searches one line against a straight piece: the line is taken into the mesh's frame, the
    /// nearest face it crosses there is found, and the hit is recorded back in the world. Every
    /// line of the trace is tried, so this returns true.
    /// </summary>
    private static bool Line(Igi2SplineSegment segment, Igi2CollisionMesh mesh, WorldLineTrace trace,
        Vector3d from, Vector3d to, WorldIntersection hit)
    {
        // m is read as three rows. The mesh's X is m[0..2] dotted with the offset from Position, Y
        // uses m[3..5] and Z uses m[6..8].
        var m = segment.ToMesh;
        var position = segment.Position;
        Vector3f ToMesh(Vector3d world)
        {
            // Each coordinate is turned into X87Single before the subtraction, so the offset is
            // formed in that type rather than in double.
            var dx = (X87Single)world.X - (X87Single)position.X;
            var dy = (X87Single)world.Y - (X87Single)position.Y;
            var dz = (X87Single)world.Z - (X87Single)position.Z;
            // The mesh frame is centred on Middle along X.
            return new Vector3f(
                (dx * (X87Single)m[0] + dy * (X87Single)m[1] + dz * (X87Single)m[2] + (X87Single)segment.Middle).F,
                (dx * (X87Single)m[3] + dy * (X87Single)m[4] + dz * (X87Single)m[5]).F,
                (dx * (X87Single)m[6] + dy * (X87Single)m[7] + dz * (X87Single)m[8]).F);
        }

        var s = ToMesh(from);
        var e = ToMesh(to);
        Search(mesh, s, e, out var search, out var d, out var lineLength, out var inverse);
        // A mesh with no sphere tree gets no search, so the line's intersection stays as it was.
        if (search is null)
        {
            return true;
        }

        var faces = new Faces(mesh.Arrays, s, d, lineLength, search);
        search.Walk(mesh.Arrays.Links, mesh.Arrays.Spheres, s, d, inverse, default(MeshSphereSums), true, ref faces);
        // The search's Closest is in mesh units here, so the nearer-than-before test is left to
        // Record, which measures in world units.
        if (search.HitThisObject)
        {
            // Record measures the hit again in the world and keeps a closer earlier hit.
            Record(segment, mesh, trace, from, hit.IsHit, search, hit);
        }

        return true;
    }

    /// <summary>
    /// Searches one line against a bent piece, whose warped vertices already sit in world axes
    /// around the piece's middle, and records the nearest face it crosses when it is nearer than
    /// the line's earlier hit. Every line of the trace is tried, so this returns true.
    /// </summary>
    private static bool BentLine(Igi2SplineSegment segment, Igi2CollisionMesh mesh, WorldLineTrace trace,
        Vector3d from, Vector3d to, WorldIntersection hit)
    {
        // Bent vertices already use world axes, so the line only needs shifting by Position, with
        // no rotation.
        var position = segment.Position;
        var s = new Vector3f(
            ((X87Single)from.X - (X87Single)position.X).F,
            ((X87Single)from.Y - (X87Single)position.Y).F,
            ((X87Single)from.Z - (X87Single)position.Z).F);
        var e = new Vector3f(
            ((X87Single)to.X - (X87Single)position.X).F,
            ((X87Single)to.Y - (X87Single)position.Y).F,
            ((X87Single)to.Z - (X87Single)position.Z).F);
        Search(mesh, s, e, out var search, out var d, out var lineLength, out var inverse);
        if (search is null)
        {
            return true;
        }

        // BentFaces differs from Faces only in passing the segment's IsFlipped flag to Cross.
        var faces = new BentFaces(mesh.Arrays, s, d, lineLength, search, segment.IsFlipped);
        search.Walk(mesh.Arrays.Links, mesh.Arrays.Spheres, s, d, inverse, default(MeshSphereSums), true, ref faces);
        // The bent search runs in world units, so its distance is compared as it stands.
        if (search.HitThisObject && (!hit.IsHit || search.Closest < hit.Distance))
        {
            RecordBent(segment, mesh, trace, search, hit);
        }

        return true;
    }

    /// <summary>
    /// The search over one line from <paramref name="s"/> to <paramref name="e"/> in the mesh's
    /// frame: its direction, length and the reciprocal of its squared length; no search when the
    /// mesh has no sphere tree to walk.
    /// </summary>
    private static void Search(Igi2CollisionMesh mesh, Vector3f s, Vector3f e, out MeshRaySearch<X87Single>? search,
        out Vector3f d, out float lineLength, out X87Single inverse)
    {
        // Example: s = (0,0,0) and e = (3,4,0) give d = (3,4,0), lengthSquared 25, lineLength 5
        // and inverse 0.04.
        d = new Vector3f(
            ((X87Single)e.X - (X87Single)s.X).F,
            ((X87Single)e.Y - (X87Single)s.Y).F,
            ((X87Single)e.Z - (X87Single)s.Z).F);
        var lengthSquared = (X87Single)d.X * d.X + (X87Single)d.Y * d.Y + (X87Single)d.Z * d.Z;
        lineLength = X87Single.Sqrt(lengthSquared).F;
        // The walk takes the reciprocal of the squared length, not of the length.
        inverse = (X87Single)1.0 / lengthSquared;
        search = null;
        if (mesh.Arrays.SphereCount == 0)
        {
            return;
        }

        // The search is built only after the sphere check, so a null search always means the mesh
        // has no spheres.
        search = new MeshRaySearch<X87Single>(MeshRayDialect.Igi2);
        // TightBox is given both endpoints of the line in the same frame the faces are in.
        search.TightBox(s, e);
    }

    /// <summary>
    /// The face visitor for straight pieces. For each face the walk reaches, it tests the line
    /// against that triangle and offers any crossing to the shared search.
    /// </summary>
    private readonly struct Faces(RetailRayMesh mesh, Vector3f s, Vector3f d, float lineLength,
        MeshRaySearch<X87Single> search) : IMeshFaceVisitor
    {
        public void Visit(int face)
        {
            var faces = mesh.Faces;
            // Faces holds four entries per face: three vertex numbers, then a material index.
            // Vertices is a flat x, y, z array, so each number is multiplied by 3. Example: face 2
            // reads faces[8], faces[9] and faces[10]; a value of 5 there points to
            // Vertices[15..17].
            var faceIndex = 3 * faces[4 * face];
            var edge1Index = 3 * faces[4 * face + 1];
            var edge2Index = 3 * faces[4 * face + 2];
            if (!search.Cross(mesh.Vertices, faceIndex, edge1Index, edge2Index, s, d, false,
                default(MeshPlaneSum), out var crossing))
            {
                return;
            }

            // Scaling T by the line length gives a distance along the line. For example, T 0.5 on
            // a line of length 5 gives 2.5.
            var lineT = (X87Single)crossing.T * (X87Single)lineLength;
            // A negative Dot marks the crossing as front. Record and RecordBent later use this to
            // choose between the enter and leave material.
            var front = crossing.Dot.Value < 0;
            // Accept decides from the distance and side whether this crossing replaces the one
            // held. Take then stores its distance, side, point and face.
            if (search.Accept(lineT, front))
            {
                search.Take(lineT, front, crossing.Point, face, s);
            }
        }
    }

    /// <summary>
    /// The face visitor for bent pieces. It matches Faces except that the flip flag goes to Cross.
    /// </summary>
    private readonly struct BentFaces(RetailRayMesh mesh, Vector3f s, Vector3f d, float lineLength,
        MeshRaySearch<X87Single> search, bool flip) : IMeshFaceVisitor
    {
        public void Visit(int face)
        {
            var faces = mesh.Faces;
            var faceIndex = 3 * faces[4 * face];
            var edge1Index = 3 * faces[4 * face + 1];
            var edge2Index = 3 * faces[4 * face + 2];
            if (!search.Cross(mesh.Vertices, faceIndex, edge1Index, edge2Index, s, d, flip,
                default(MeshPlaneSum), out var crossing))
            {
                return;
            }

            var lineT = (X87Single)crossing.T * (X87Single)lineLength;
            var front = crossing.Dot.Value < 0;
            if (search.Accept(lineT, front))
            {
                search.Take(lineT, front, crossing.Point, face, s);
            }
        }
    }

    /// <summary>
    /// Fills the intersection from the bent search's chosen face. Point and normal stay in world
    /// axes, and only Position is added to the point.
    /// </summary>
    private static void RecordBent(Igi2SplineSegment owner, Igi2CollisionMesh collisionMesh,
        WorldLineTrace trace, MeshRaySearch<X87Single> search, WorldIntersection hit)
    {
        var faces = collisionMesh.Arrays.Faces;
        var vertices = collisionMesh.Arrays.Vertices;
        var face = search.Face;
        var faceIndex = 3 * faces[4 * face];
        var edge1Index = 3 * faces[4 * face + 1];
        var edge2Index = 3 * faces[4 * face + 2];
        var materialIndex = faces[4 * face + 3];
        // The fourth entry of the face indexes GlobalMaterial to give the face's material.
        var material = collisionMesh.Arrays.GlobalMaterial[materialIndex];

        // The normal is built from the corner-to-edge2 and corner-to-edge1 offsets as they stand,
        // since bent vertices need no rotation.
        var normalOffsetX = (X87Single)vertices[edge2Index] - (X87Single)vertices[faceIndex];
        var normalOffsetY = (X87Single)vertices[edge2Index + 1] - (X87Single)vertices[faceIndex + 1];
        var normalOffsetZ = (X87Single)vertices[edge2Index + 2] - (X87Single)vertices[faceIndex + 2];
        var edge1OffsetX = ((X87Single)vertices[edge1Index] - (X87Single)vertices[faceIndex]).F;
        var edge1OffsetY = ((X87Single)vertices[edge1Index + 1] - (X87Single)vertices[faceIndex + 1]).F;
        var edge1OffsetZ = (X87Single)vertices[edge1Index + 2] - (X87Single)vertices[faceIndex + 2];

        var localNormal = Igi2MeshSearch.UnitNormal(normalOffsetX, normalOffsetY, normalOffsetZ,
            edge1OffsetX, edge1OffsetY, edge1OffsetZ);
        // A flipped segment reverses the normal so it faces the opposite side.
        if (owner.IsFlipped)
        {
            localNormal = new Vector3f(-localNormal.X, -localNormal.Y, -localNormal.Z);
        }

        var localPosition = search.Point;
        var translation = owner.Position;
        hit.HitObject = owner;
        hit.Position = new Vector3d(
            localPosition.X + translation.X,
            localPosition.Y + translation.Y,
            localPosition.Z + translation.Z);
        hit.LocalPosition = localPosition;
        hit.LocalNormal = localNormal;
        hit.Normal = localNormal;
        hit.IsHit = true;
        // Exactly one of the enter and leave materials is set, picked by the side of the face that
        // was hit.
        hit.EnterMaterial = search.PreviousFront ? material : null;
        hit.LeaveMaterial = search.PreviousFront ? null : material;
        hit.IsDoubleFace = true;
        // Closest is already in world units on this path, so it is stored unchanged.
        hit.Distance = search.Closest;
        hit.Face = face;
        // The lit case needs all three: a building mesh, a face lightmap entry other than
        // ushort.MaxValue, and a lightmapped owner. Otherwise Light is asked with false.
        hit.Light = Igi2MeshSearch.Light(owner.IsBuildingMesh
            && collisionMesh.Lightmaps[face] is not ushort.MaxValue
            && owner.IsLightmapped, localNormal, trace.Lighting);
    }

    /// <summary>
    /// Turns the straight search's hit from the mesh frame back into the world. It keeps the hit
    /// only if the line had no hit or this one is strictly nearer, then fills the intersection.
    /// </summary>
    private static void Record(Igi2SplineSegment owner, Igi2CollisionMesh collisionMesh,
        WorldLineTrace trace, Vector3d source, bool wasHit, MeshRaySearch<X87Single> search,
        WorldIntersection hit)
    {
        var matrix = owner.Orientation;
        var local = search.Point;
        // Subtracts Middle along X to undo the offset ToMesh added, before applying Orientation.
        var localX = (X87Single)local.X - (X87Single)owner.Middle;
        var localY = local.Y;
        var localZ = local.Z;
        // Orientation's rows give world X, Y and Z. Each floating-point sum rounds at every step,
        // so reordering its terms can change the result.
        var worldX = (X87Single)localY * (X87Single)matrix[1]
            + localX * (X87Single)matrix[0]
            + (X87Single)localZ * (X87Single)matrix[2];
        var worldY = ((X87Single)localZ * (X87Single)matrix[5]
            + (X87Single)localY * (X87Single)matrix[4]
            + localX * (X87Single)matrix[3]).F;
        var worldZ = ((X87Single)localY * (X87Single)matrix[7]
            + localX * (X87Single)matrix[6]
            + (X87Single)localZ * (X87Single)matrix[8]).F;
        var translation = owner.Position;
        var point = new Vector3d(
            (worldX + (X87Single)translation.X).Value,
            ((X87Single)worldY + (X87Single)translation.Y).Value,
            ((X87Single)worldZ + (X87Single)translation.Z).Value);
        // The distance is measured again in world units from the line's start, because the
        // search's own distance is in mesh units.
        var distance = Igi2Real64x3.Distance(source, point).Value;
        // Written as "not less than", so an equal distance, or one that compares false such as
        // NaN, also keeps the earlier hit.
        if (wasHit && !(distance < hit.Distance))
        {
            return;
        }

        var faces = collisionMesh.Arrays.Faces;
        var vertices = collisionMesh.Arrays.Vertices;
        var face = search.Face;
        var faceIndex = 3 * faces[4 * face];
        var edge1Index = 3 * faces[4 * face + 1];
        var edge2Index = 3 * faces[4 * face + 2];
        var materialIndex = faces[4 * face + 3];
        var material = collisionMesh.Arrays.GlobalMaterial[materialIndex];

        // Both edge offsets are rotated by Orientation before UnitNormal, so the normal comes out
        // in world axes.
        var normalOffsetX = (X87Single)vertices[edge2Index] - (X87Single)vertices[faceIndex];
        var normalOffsetY = (X87Single)vertices[edge2Index + 1] - (X87Single)vertices[faceIndex + 1];
        var normalOffsetZ = (X87Single)vertices[edge2Index + 2] - (X87Single)vertices[faceIndex + 2];
        var edge1OffsetX = ((X87Single)vertices[edge1Index] - (X87Single)vertices[faceIndex]).F;
        var edge1OffsetY = ((X87Single)vertices[edge1Index + 1] - (X87Single)vertices[faceIndex + 1]).F;
        var edge1OffsetZ = ((X87Single)vertices[edge1Index + 2] - (X87Single)vertices[faceIndex + 2]).F;
        var normalX = (normalOffsetY * (X87Single)matrix[1]
            + normalOffsetZ * (X87Single)matrix[2]
            + normalOffsetX * (X87Single)matrix[0]).F;
        var normalY = (normalOffsetZ * (X87Single)matrix[5]
            + normalOffsetX * (X87Single)matrix[3]
            + normalOffsetY * (X87Single)matrix[4]).F;
        var normalZ = normalOffsetY * (X87Single)matrix[7]
            + normalOffsetZ * (X87Single)matrix[8]
            + normalOffsetX * (X87Single)matrix[6];
        var edge1X = ((X87Single)edge1OffsetY * (X87Single)matrix[1]
            + (X87Single)edge1OffsetZ * (X87Single)matrix[2]
            + (X87Single)edge1OffsetX * (X87Single)matrix[0]).F;
        var edge1Y = ((X87Single)edge1OffsetZ * (X87Single)matrix[5]
            + (X87Single)edge1OffsetX * (X87Single)matrix[3]
            + (X87Single)edge1OffsetY * (X87Single)matrix[4]).F;
        var edge1Z = (X87Single)edge1OffsetY * (X87Single)matrix[7]
            + (X87Single)edge1OffsetZ * (X87Single)matrix[8]
            + (X87Single)edge1OffsetX * (X87Single)matrix[6];
        var localNormal = Igi2MeshSearch.UnitNormal(normalX, normalY, normalZ, edge1X, edge1Y, edge1Z);
        if (owner.IsFlipped)
        {
            localNormal = new Vector3f(-localNormal.X, -localNormal.Y, -localNormal.Z);
        }

        hit.HitObject = owner;
        hit.Position = point;
        // LocalPosition is the world point minus Position, an offset in world axes, not the
        // mesh-frame point.
        hit.LocalPosition = new Vector3f(
            ((X87Single)point.X - (X87Single)translation.X).F,
            ((X87Single)point.Y - (X87Single)translation.Y).F,
            ((X87Single)point.Z - (X87Single)translation.Z).F);
        hit.LocalNormal = localNormal;
        // Normal and LocalNormal receive the same world-axis vector.
        hit.Normal = localNormal;
        hit.IsHit = true;
        hit.EnterMaterial = search.PreviousFront ? material : null;
        hit.LeaveMaterial = search.PreviousFront ? null : material;
        hit.IsDoubleFace = true;
        // The stored distance is the world one compared above, so later lines and segments compare
        // like with like.
        hit.Distance = distance;
        hit.Face = face;
        hit.Light = Igi2MeshSearch.Light(owner.IsBuildingMesh
            && collisionMesh.Lightmaps[face] is not ushort.MaxValue
            && owner.IsLightmapped, localNormal, trace.Lighting);
    }
}
