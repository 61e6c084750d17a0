/*
 * Traces a batch of world line segments against a skinned bone mesh and writes the nearest face
 * hit of each line into that line's own intersection record. Trace filters by mesh, face count and
 * the trace's owner predicate, then gates each line with SphereMeets, a cheap sphere-and-box test
 * around the body. Only lines that pass cause the vertices to be posed by Pose, once per call, and
 * that posed array is reused for all later lines. Line walks the mesh's sphere links with a Faces
 * visitor that hands each crossing to a MeshRaySearch, and Record turns the winning face into
 * world and local hit data.
 */
namespace FentaTec.Game.Igi2.Collision;

using System;
using Formats.Animation;
using Core.Numerics;
using Game.Physics;
using World;
using Game.World;

/// <summary>
/// Runtime trace helpers shared by IGI-2 collider types.
/// </summary>
public static class Igi2BoneTrace
{
    /// <summary>
    /// Animated per-line sphere-gate plus per-triangle search.
    /// The pose is built lazily on first inside-sphere line and reused for the remaining lines.
    /// </summary>
    public static void Trace(Igi2BoneCollider collider, WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(collider);
        ArgumentNullException.ThrowIfNull(trace);
        IIgi2BonedBody body = collider.Body;
        // The mesh is picked by the trace's mesh selector; a missing mesh or one with no faces
        // means this collider can add no hits.
        Igi2BoneMesh? mesh = body.BoneMesh(trace.Mesh);
        if (mesh == null || mesh.Arrays.FaceCount == 0)
        {
            return;
        }
        // The pose is fetched here but only checked when a line first passes the sphere gate, so a
        // null pose costs nothing for traces that miss the body.
        BonePose? pose = body.CurrentPose();
        Func<object, bool>? includes = trace.Includes;
        // Rejection by the predicate skips every line at once, before any geometry work.
        if (includes != null && !includes(collider.Owner))
        {
            return;
        }
        // Stays null until the first line that passes the gate, so a trace that misses the body
        // never pays for posing.
        float[]? transformed = null;
        for (int index = 0; index < trace.Count; index++)
        {
            Vector3d start = trace.Starts[index];
            Vector3d end = trace.Ends[index];
            if (!SphereMeets(body, start, end))
            {
                continue;
            }
            if (transformed == null)
            {
                if (pose == null)
                {
                    // When this runs, transformed is still null, so no line of this call has
                    // reached the face search yet; a null pose therefore yields no hits from this
                    // collider for the whole trace.
                    return;
                }
                transformed = Pose(mesh, pose, body.Orientation);
            }
            // Each line writes into its own intersection slot, which may already hold a hit; Line
            // only overwrites it with a nearer one.
            Line(collider, mesh, transformed, start, end, trace.Intersections[index]);
        }
    }

    /// <summary>
    /// Segment-versus-model-radius-sphere test around the rotated root translation, followed by
    /// a per-axis range check of the segment ends against the radius.
    /// </summary>
    public static bool SphereMeets(IIgi2BonedBody body, Vector3d start, Vector3d end)
    {
        ArgumentNullException.ThrowIfNull(body);
        Matrix3f orientation = body.Orientation;
        Vector3f translation = body.RootTranslation;
        Vector3d position = body.Position;
        float radius = body.ModelRadius;
        // The root translation is rotated into world axes (each orientation row dotted with it),
        // so the sphere centre is the body position plus this vector.
        float translationX = ((X87Single)orientation.M12 * (X87Single)translation.Y + (X87Single)orientation.M11 * (X87Single)translation.X + (X87Single)orientation.M13 * (X87Single)translation.Z).F;
        float translationY = ((X87Single)orientation.M22 * (X87Single)translation.Y + (X87Single)orientation.M21 * (X87Single)translation.X + (X87Single)orientation.M23 * (X87Single)translation.Z).F;
        float translationZ = ((X87Single)orientation.M32 * (X87Single)translation.Y + (X87Single)orientation.M31 * (X87Single)translation.X + (X87Single)orientation.M33 * (X87Single)translation.Z).F;
        float fz = ((X87Single)start.Z - (X87Single)position.Z).F;
        float toX = ((X87Single)end.X - (X87Single)position.X).F;
        float toY = ((X87Single)end.Y - (X87Single)position.Y).F;
        float ez = ((X87Single)end.Z - (X87Single)position.Z).F;
        // from* and toTranslation* are the segment ends relative to the sphere centre; fz, toX,
        // toY and ez are intermediates relative to the body position only.
        float fromX = ((X87Single)start.X - (X87Single)position.X - (X87Single)translationX).F;
        float fromY = ((X87Single)start.Y - (X87Single)position.Y - (X87Single)translationY).F;
        float fromZ = ((X87Single)fz - (X87Single)translationZ).F;
        float toTranslationX = ((X87Single)toX - (X87Single)translationX).F;
        float toTranslationY = ((X87Single)toY - (X87Single)translationY).F;
        float toTranslationZ = ((X87Single)ez - (X87Single)translationZ).F;
        // Per-axis min/max of the segment ends.
        float lowX = fromX < toTranslationX ? fromX : toTranslationX;
        float lowY = fromY < toTranslationY ? fromY : toTranslationY;
        float lowZ = fromZ < toTranslationZ ? fromZ : toTranslationZ;
        float highX = fromX > toTranslationX ? fromX : toTranslationX;
        float highY = fromY > toTranslationY ? fromY : toTranslationY;
        float highZ = fromZ > toTranslationZ ? fromZ : toTranslationZ;
        float lineX = ((X87Single)end.X - (X87Single)start.X).F;
        float lineY = ((X87Single)end.Y - (X87Single)start.Y).F;
        float lineZ = ((X87Single)end.Z - (X87Single)start.Z).F;
        float negFromX = -fromX;
        float negFromY = -fromY;
        float negFromZ = -fromZ;
        float dot = ((X87Single)negFromZ * (X87Single)lineZ + (X87Single)negFromY * (X87Single)lineY + (X87Single)negFromX * (X87Single)lineX).F;
        X87Single fromSquared = (X87Single)negFromX * (X87Single)negFromX + (X87Single)negFromY * (X87Single)negFromY + (X87Single)negFromZ * (X87Single)negFromZ;
        // Holds the reciprocal of the squared segment length, so discriminant is |from|² −
        // (from·line)²/|line|², the squared distance from the centre to the infinite line through
        // the segment.
        X87Single inverseLength = (X87Single)1.0 / ((X87Single)lineX * (X87Single)lineX + (X87Single)lineY * (X87Single)lineY + (X87Single)lineZ * (X87Single)lineZ);
        X87Single discriminant = fromSquared - inverseLength * ((X87Single)dot * (X87Single)dot);
        // Written as a negated >= so that a NaN distance also fails the test.
        if (!(((X87Single)radius * (X87Single)radius).Value >= discriminant.Value))
        {
            return false;
        }
        // The infinite-line test alone accepts segments that stop short of the sphere, so the
        // ends' box must also overlap the cube of half-side radius. Example: centre at origin,
        // radius 2, segment from (5,0,0) to (3,0,0): the line passes through the centre, but lowX
        // is 3 > 2, so it is rejected.
        if (!(lowX <= radius) || !(lowY <= radius) || !(lowZ <= radius))
        {
            return false;
        }
        float negRadius = -radius;
        // The gate is conservative: passing it means the line comes within radius and the box
        // overlaps the cube, not that the segment surely enters the sphere.
        return highX >= negRadius && highY >= negRadius && highZ >= negRadius;
    }

    /// <summary>Builds per-vertex positions posed by the bones and rotated by the body orientation.</summary>
    private static float[] Pose(Igi2BoneMesh mesh, BonePose pose, Matrix3f o)
    {
        float[] vertices = mesh.Arrays.Vertices;
        // Vertices are packed as x,y,z floats, so count is the number of whole vertices.
        int count = vertices.Length / 3;
        // Rounds count down to a multiple of four; for example 10 vertices give 8.
        int paired = count & ~3;
        float[] transformed = new float[vertices.Length];
        for (int vertex = 0; vertex < count; vertex++)
        {
            int bone = mesh.Bones[vertex];
            // The unsigned compare sends negative and too-large bone indices to identity rotation
            // and zero translation, leaving that vertex at its bind position.
            Matrix3f rotation = (uint)bone < (uint)pose.BoneCount ? pose.Rotations[bone] : Matrix3f.Identity;
            Vector3f translation = (uint)bone < (uint)pose.BoneCount ? pose.Positions[bone] : default;
            float x = vertices[3 * vertex], y = vertices[3 * vertex + 1], z = vertices[3 * vertex + 2];
            // Bone step: the bone's rotation times the vertex, plus the bone's position.
            float tx = ((X87Single)rotation.M12 * (X87Single)y + (X87Single)rotation.M13 * (X87Single)z + (X87Single)rotation.M11 * (X87Single)x + (X87Single)translation.X).F;
            float ty = ((X87Single)rotation.M22 * (X87Single)y + (X87Single)rotation.M23 * (X87Single)z + (X87Single)rotation.M21 * (X87Single)x + (X87Single)translation.Y).F;
            float tz = ((X87Single)rotation.M32 * (X87Single)y + (X87Single)rotation.M33 * (X87Single)z + (X87Single)rotation.M31 * (X87Single)x + (X87Single)translation.Z).F;
            // Vertices below paired and the up-to-three tail vertices add the same three products
            // in a different order; with single-precision rounding the result can differ in the
            // last bit. With 10 vertices, vertices 8 and 9 take the second order.
            transformed[3 * vertex] = vertex < paired ? ((X87Single)tz * (X87Single)o.M13 + (X87Single)ty * (X87Single)o.M12 + (X87Single)tx * (X87Single)o.M11).F : ((X87Single)ty * (X87Single)o.M12 + (X87Single)tx * (X87Single)o.M11 + (X87Single)tz * (X87Single)o.M13).F;
            // The result is in world axes but still relative to the body's position; Line
            // subtracts that position from the lines instead of adding it to the vertices.
            transformed[3 * vertex + 1] = ((X87Single)ty * (X87Single)o.M22 + (X87Single)tz * (X87Single)o.M23 + (X87Single)tx * (X87Single)o.M21).F;
            transformed[3 * vertex + 2] = ((X87Single)ty * (X87Single)o.M32 + (X87Single)tz * (X87Single)o.M33 + (X87Single)tx * (X87Single)o.M31).F;
        }
        return transformed;
    }

    /// <summary>
    /// Searches one line against the posed faces, which sit in world axes around the body's
    /// position, and records the nearest face crossed when it is nearer than the line's earlier
    /// hit. The bind-pose sphere tree does not bound the posed faces, so every face is visited.
    /// </summary>
    private static void Line(Igi2BoneCollider collider, Igi2BoneMesh mesh, float[] posed, Vector3d start, Vector3d end, WorldIntersection hit)
    {
        // A mesh with no spheres has nothing for Walk to traverse, so the line is skipped.
        if (mesh.Arrays.SphereCount == 0)
        {
            return;
        }
        Vector3d position = collider.Body.Position;
        // Lines enter the posed vertices' frame by subtracting the body position only; no rotation
        // is needed because Pose already applied the orientation.
        var s = new Vector3f(((X87Single)start.X - (X87Single)position.X).F, ((X87Single)start.Y - (X87Single)position.Y).F, ((X87Single)start.Z - (X87Single)position.Z).F);
        var e = new Vector3f(((X87Single)end.X - (X87Single)position.X).F, ((X87Single)end.Y - (X87Single)position.Y).F, ((X87Single)end.Z - (X87Single)position.Z).F);
        var d = new Vector3f(((X87Single)e.X - (X87Single)s.X).F, ((X87Single)e.Y - (X87Single)s.Y).F, ((X87Single)e.Z - (X87Single)s.Z).F);
        X87Single lengthSquared = (X87Single)d.X * d.X + (X87Single)d.Y * d.Y + (X87Single)d.Z * d.Z;
        // lineLength turns the search's crossing parameter into a distance, while the reciprocal
        // of lengthSquared is handed to Walk.
        float lineLength = X87Single.Sqrt(lengthSquared).F;
        var search = new MeshRaySearch<X87Single>(MeshRayDialect.Igi2);
        search.TightBox(s, e);
        var faces = new Faces(mesh.Arrays.Faces, posed, s, d, lineLength, search);
        search.Walk(mesh.Arrays.Links, mesh.Arrays.Spheres, s, d, (X87Single)1.0 / lengthSquared, default(MeshSphereSums), false, ref faces);
        // Distances are in world units, so they compare directly with a stored hit; an equal
        // distance keeps the earlier hit.
        if (search.HitThisObject && (!hit.IsHit || search.Closest < hit.Distance))
        {
            Record(collider, mesh, posed, search, hit);
        }
    }

    /// <summary>Each visited face crossed by the line offers its crossing to the search.</summary>
    private readonly struct Faces(int[] faces, float[] posed, Vector3f s, Vector3f d, float lineLength, MeshRaySearch<X87Single> search) : IMeshFaceVisitor
    {
        public void Visit(int face)
        {
            // Faces hold four ints each, three vertex indices then a material; multiplying an
            // index by 3 gives that vertex's x offset in posed.
            if (!search.Cross(posed, 3 * faces[4 * face], 3 * faces[4 * face + 1], 3 * faces[4 * face + 2], s, d, false, default(MeshPlaneSum), out var crossing))
            {
                return;
            }
            // The crossing parameter times the line's length is the distance along the line.
            X87Single distance = (X87Single)crossing.T * (X87Single)lineLength;
            // A negative dot counts as a front crossing; Accept decides, using the search's own
            // state, whether this crossing replaces its current best.
            bool front = crossing.Dot.Value < 0;
            if (search.Accept(distance, front))
            {
                search.Take(distance, front, crossing.Point, face, s);
            }
        }
    }

    /// <summary>
    /// Stores the hit of a bone-mesh face search: world and local position, face normal and its
    /// local counterpart, enter/leave material, distance, face and the bone sector of the face.
    /// </summary>
    private static void Record(Igi2BoneCollider collider, Igi2BoneMesh mesh, float[] v, MeshRaySearch<X87Single> search, WorldIntersection hit)
    {
        IIgi2BonedBody body = collider.Body;
        Matrix3f orientation = body.Orientation;
        Vector3d position = body.Position;
        int[] faces = mesh.Arrays.Faces;
        int face = search.Face;
        int pair = 4 * face;
        int middle = faces[pair];
        int neighbor = faces[pair + 1];
        int apex = faces[pair + 2];
        // Offsets of the three corners in the posed array, used for the normal below.
        int m0 = 3 * middle;
        int n0 = 3 * neighbor;
        int a0 = 3 * apex;
        int material = faces[pair + 3];
        // A material index outside the global table, including a negative one, falls back to
        // collision material 1.
        int collision = (uint)material < (uint)mesh.Arrays.GlobalMaterial.Length ? mesh.Arrays.GlobalMaterial[material] : 1;
        // The normal comes from edges apex−middle and neighbor−middle of the posed face, so it is
        // in world axes.
        Vector3f normal = Igi2MeshSearch.UnitNormal((X87Single)v[a0] - (X87Single)v[m0], (X87Single)v[a0 + 1] - (X87Single)v[m0 + 1], (X87Single)v[a0 + 2] - (X87Single)v[m0 + 2], ((X87Single)v[n0] - (X87Single)v[m0]).F, ((X87Single)v[n0 + 1] - (X87Single)v[m0 + 1]).F, (X87Single)v[n0 + 2] - (X87Single)v[m0 + 2]);
        Vector3f localPosition = search.Point;
        hit.HitObject = collider;
        // The search point is relative to the body position, so adding the position gives the
        // world hit point.
        hit.Position = new Vector3d(((X87Single)localPosition.X + (X87Single)position.X).Value, ((X87Single)localPosition.Y + (X87Single)position.Y).Value, ((X87Single)localPosition.Z + (X87Single)position.Z).Value);
        hit.LocalPosition = localPosition;
        hit.Normal = normal;
        // Multiplies by the transpose of orientation, which maps the world-axis normal back into
        // body axes when orientation is a pure rotation.
        hit.LocalNormal = new Vector3f(((X87Single)orientation.M31 * (X87Single)normal.Z + (X87Single)orientation.M21 * (X87Single)normal.Y + (X87Single)orientation.M11 * (X87Single)normal.X).F, ((X87Single)orientation.M32 * (X87Single)normal.Z + (X87Single)orientation.M22 * (X87Single)normal.Y + (X87Single)orientation.M12 * (X87Single)normal.X).F, ((X87Single)orientation.M33 * (X87Single)normal.Z + (X87Single)orientation.M23 * (X87Single)normal.Y + (X87Single)orientation.M13 * (X87Single)normal.X).F);
        hit.IsHit = true;
        // Only one of enter and leave is set, chosen by whether the winning crossing was a front
        // one.
        hit.EnterMaterial = search.PreviousFront ? collision : null;
        hit.LeaveMaterial = search.PreviousFront ? null : collision;
        hit.IsDoubleFace = search.IsDoubleFace;
        hit.Distance = search.Closest;
        hit.Face = face;
        hit.Light = 1f;
        int b0 = mesh.Bones[middle];
        int b1 = mesh.Bones[neighbor];
        // The neighbor's bone wins only when it differs from the middle's and matches the apex's;
        // otherwise the middle's bone is used. Bones (2,5,5) give 5, (2,5,7) give 2 and (2,2,5)
        // give 2.
        hit.Sector = b1 != b0 && b1 == mesh.Bones[apex] ? b1 : b0;
    }
}
