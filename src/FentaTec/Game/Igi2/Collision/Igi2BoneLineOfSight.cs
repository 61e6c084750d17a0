using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A sight segment against a bone collider's posed triangles.
/// A hit sets IsHit and scales the segment's transparency by the struck material's. A material that lets nothing through, or a face without a material row, closes the segment.
/// </summary>
public static class Igi2BoneLineOfSight
{
    private readonly record struct Box(
        float MinX,
        float MinY,
        float MinZ,
        float MaxX,
        float MaxY,
        float MaxZ)
    {
        /// <summary>
        /// A triangle whose three vertices lie beyond one face of the box is disjoint from the segment and never reaches the narrow test.
        /// </summary>
        public bool Culls(float[] v, int i0, int i1, int i2) => (v[i0] < MinX && v[i1] < MinX && v[i2] < MinX)
            || (v[i0 + 1] < MinY && v[i1 + 1] < MinY && v[i2 + 1] < MinY)
            || (v[i0 + 2] < MinZ && v[i1 + 2] < MinZ && v[i2 + 2] < MinZ)
            || (v[i0] > MaxX && v[i1] > MaxX && v[i2] > MaxX)
            || (v[i0 + 1] > MaxY && v[i1 + 1] > MaxY && v[i2 + 1] > MaxY)
            || (v[i0 + 2] > MaxZ && v[i1 + 2] > MaxZ && v[i2 + 2] > MaxZ);
    }

    /// <summary>
    /// The margin added on every side of the segment's bounding box before the per-triangle cull.
    /// </summary>
    private const float BoxPad = 40.960f;

    /// <summary>
    /// Tests the sight segment against the collider's mesh in its current pose, relative to the body's position.
    /// </summary>
    public static void Meet(Igi2BoneCollider collider, WorldLineOfSight sight)
    {
        ArgumentNullException.ThrowIfNull(collider);
        ArgumentNullException.ThrowIfNull(sight);
        IIgi2BonedBody body = collider.Body;
        Igi2BoneMesh mesh = body.BoneMesh(0);
        // A missing mesh, or one without faces, leaves the segment unchanged.
        if (mesh is null || mesh.Arrays.FaceCount == 0)
        {
            return;
        }

        var pose = body.CurrentPose();
        // The Includes filter runs before the sphere test, so excluded owners never cost a bounds
        // check.
        if (sight.Includes is not null && !sight.Includes(collider.Owner))
        {
            return;
        }

        // The sphere test is the broad phase. Without a pose there is nothing to skin, so the
        // segment is left untouched.
        if (pose is null || !Igi2BoneTrace.SphereMeets(body, sight.Start, sight.End))
        {
            return;
        }

        var center = body.Position;
        // The segment is moved into the body's frame, because posed vertices are relative to
        // body.Position, not to the world.
        float ox = ((X87Single)sight.Start.X - (X87Single)center.X).F;
        float oy = ((X87Single)sight.Start.Y - (X87Single)center.Y).F;
        float oz = ((X87Single)sight.Start.Z - (X87Single)center.Z).F;
        float dx = ((X87Single)sight.End.X - (X87Single)center.X).F;
        float dy = ((X87Single)sight.End.Y - (X87Single)center.Y).F;
        float dz = ((X87Single)sight.End.Z - (X87Single)center.Z).F;

        // Bounding box of the segment, padded on every side.
        var box = new Box(
            ((X87Single)(ox >= dx ? dx : ox) - (X87Single)BoxPad).F,
            ((X87Single)(oy >= dy ? dy : oy) - (X87Single)BoxPad).F,
            ((X87Single)(oz >= dz ? dz : oz) - (X87Single)BoxPad).F,
            ((X87Single)(ox <= dx ? dx : ox) + (X87Single)BoxPad).F,
            ((X87Single)(oy <= dy ? dy : oy) + (X87Single)BoxPad).F,
            ((X87Single)(oz <= dz ? dz : oz) + (X87Single)BoxPad).F);
        var origin = new Vector3f(ox, oy, oz);
        // The direction is End minus Start, so a crossing parameter of 0..1 covers exactly the
        // segment.
        var dir = new Vector3f(
            ((X87Single)sight.End.X - (X87Single)sight.Start.X).F,
            ((X87Single)sight.End.Y - (X87Single)sight.Start.Y).F,
            ((X87Single)sight.End.Z - (X87Single)sight.Start.Z).F);
        float[] verts = Pose(mesh, pose);
        int[] faces = mesh.Arrays.Faces;
        for (int f = 0; f < mesh.Arrays.FaceCount; f++)
        {
            // Faces hold four ints per face: three vertex indices, then the material index.
            // Multiplying by 3 turns a vertex index into its x offset in the posed array.
            int i0 = 3 * faces[(4 * f) + 0];
            int i1 = 3 * faces[(4 * f) + 1];
            int i2 = 3 * faces[(4 * f) + 2];
            // The per-triangle cull against the padded box skips the exact test for far triangles.
            if (box.Culls(verts, i0, i1, i2))
            {
                continue;
            }

            if (Crosses(verts, i0, i1, i2, origin, dir, out float den))
            {
                // Any crossing counts as a hit, whether or not it changes the transparency.
                sight.IsHit = true;
                int index = faces[(4 * f) + 3];
                // The fourth entry of each face is a material index. An index outside Rows gets
                // the 65535 marker, so a face without a material row closes the segment like an
                // opaque one.
                int row = index >= 0 && index < mesh.Rows.Length ? mesh.Rows[index] : 65535;

                if (row == 65535)
                {
                    sight.Transparency = 0f;
                    // Leaving the loop stops later faces from touching the closed segment.
                    break;
                }

                float transparency = sight.Materials.TransparencyOf(row);

                // Only a crossing with a negative denominator scales the transparency. Any struck
                // face whose material lets nothing through still closes the segment, whichever way
                // it faces.
                if (den < 0f)
                {
                    sight.Transparency *= transparency;
                }

                if (transparency == 0f)
                {
                    sight.Transparency = 0f;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Each vertex through its bone's rotation and position; a bone index outside the pose takes the identity rotation and a zero position.
    /// </summary>
    private static float[] Pose(Igi2BoneMesh mesh, BonePose pose)
    {
        float[] local = mesh.Arrays.Vertices;
        int count = local.Length / 3;
        int block = count & ~3;
        // Posing writes into a new array, so the mesh's local vertices are left as they are.
        var posed = new float[local.Length];
        for (int v = 0; v < count; v++)
        {
            int bone = mesh.Bones[v];
            // The uint cast also sends negative bone indices to the identity rotation and zero
            // position.
            var rot = (uint)bone < pose.BoneCount ? pose.Rotations[bone] : Matrix3f.Identity;
            var pos = (uint)bone < pose.BoneCount ? pose.Positions[bone] : default(Vector3f);
            float lx = local[(3 * v) + 0];
            float ly = local[(3 * v) + 1];
            float lz = local[(3 * v) + 2];
            // Every fourth vertex inside complete blocks of four sums its terms in a different
            // order. Each X87Single step rounds, so the order can change the result's low bits and
            // must be kept. With 10 vertices, block is 8, vertices 3 and 7 take this branch, and
            // vertices 8 and 9 never do.
            if (v < block && (v & 3) == 3)
            {
                posed[(3 * v) + 0] = (((X87Single)rot.M12 * (X87Single)ly) + ((X87Single)rot.M11 * (X87Single)lx) + ((X87Single)rot.M13 * (X87Single)lz) + (X87Single)pos.X).F;
                posed[(3 * v) + 1] = (((X87Single)rot.M22 * (X87Single)ly) + ((X87Single)rot.M21 * (X87Single)lx) + ((X87Single)rot.M23 * (X87Single)lz) + (X87Single)pos.Y).F;
                posed[(3 * v) + 2] = (((X87Single)rot.M32 * (X87Single)ly) + ((X87Single)rot.M31 * (X87Single)lx) + ((X87Single)rot.M33 * (X87Single)lz) + (X87Single)pos.Z).F;
            }
            else
            {
                posed[(3 * v) + 0] = (((X87Single)rot.M13 * (X87Single)lz) + ((X87Single)rot.M12 * (X87Single)ly) + ((X87Single)rot.M11 * (X87Single)lx) + (X87Single)pos.X).F;
                posed[(3 * v) + 1] = (((X87Single)rot.M23 * (X87Single)lz) + ((X87Single)rot.M22 * (X87Single)ly) + ((X87Single)rot.M21 * (X87Single)lx) + (X87Single)pos.Y).F;
                posed[(3 * v) + 2] = (((X87Single)rot.M33 * (X87Single)lz) + ((X87Single)rot.M32 * (X87Single)ly) + ((X87Single)rot.M31 * (X87Single)lx) + (X87Single)pos.Z).F;
            }
        }

        return posed;
    }

    /// <summary>
    /// Segment against triangle: the crossing parameter along the segment over the plane's denominator, then the barycentric coordinates
    /// on the pair of axes that drops the normal's largest component.
    /// </summary>
    private static bool Crosses(float[] v, int i0, int i1, int i2, Vector3f s, Vector3f d, out float den)
    {
        float ax = v[i0], ay = v[i0 + 1], az = v[i0 + 2];
        float e0x = ((X87Single)v[i2] - (X87Single)ax).F;
        float e0y = ((X87Single)v[i2 + 1] - (X87Single)ay).F;
        float e0z = ((X87Single)v[i2 + 2] - (X87Single)az).F;
        float e1x = ((X87Single)v[i1] - (X87Single)ax).F;
        float e1y = ((X87Single)v[i1 + 1] - (X87Single)ay).F;
        float e1z = ((X87Single)v[i1 + 2] - (X87Single)az).F;
        float ux = (((X87Single)e1z * (X87Single)e0y) - ((X87Single)e1y * (X87Single)e0z)).F;
        float uy = (((X87Single)e1z * (X87Single)e0x) - ((X87Single)e1x * (X87Single)e0z)).F;
        // The normal's y component is the negation of uy. uy is kept separately as the divisor in
        // the second branch.
        float uz = -uy;
        float vz = (((X87Single)e1y * (X87Single)e0x) - ((X87Single)e1x * (X87Single)e0y)).F;
        den = (((X87Single)vz * (X87Single)d.Z) + ((X87Single)uz * (X87Single)d.Y) + ((X87Single)ux * (X87Single)d.X)).F;
        if (den == 0f)
        {
            return false;
        }

        // fraction is where the segment meets the triangle's plane. Below 0 or above 1, the plane is
        // crossed beyond one end.
        float fraction = (((((X87Single)ax - (X87Single)s.X) * (X87Single)ux) + (((X87Single)ay - (X87Single)s.Y) * (X87Single)uz) + (((X87Single)az - (X87Single)s.Z) * (X87Single)vz)) / (X87Single)den).F;
        if (fraction < 0f || fraction > 1f)
        {
            return false;
        }

        float hx = (((X87Single)fraction * (X87Single)d.X) + (X87Single)s.X).F;
        float hy = (((X87Single)fraction * (X87Single)d.Y) + (X87Single)s.Y).F;
        float hz = (((X87Single)fraction * (X87Single)d.Z) + (X87Single)s.Z).F;
        float la = MathF.Abs(ux);
        float lo = MathF.Abs(uz);
        float ln = MathF.Abs(vz);
        X87Single u;
        X87Single omega;
        // The hit is projected onto the two axes that drop the normal's largest component. On ties
        // the later branches win, and the last branch takes the rest.
        if (la > lo && la > ln)
        {
            float ey = ((X87Single)hz - (X87Single)az).F;
            float ez = ((X87Single)hy - (X87Single)ay).F;
            u = (((X87Single)ey * (X87Single)e0y) - ((X87Single)ez * (X87Single)e0z)) / (X87Single)ux;
            if (!Within(u) || !Second(MathF.Abs(e0y) <= MathF.Abs(e0z), ey, e1z, e0z, ez, e1y, e0y, u, out omega))
            {
                return false;
            }
        }
        else if (lo > ln)
        {
            // A zero divisor gives no hit rather than an infinite coordinate.
            if (uy == 0f)
            {
                return false;
            }

            float ey = ((X87Single)hz - (X87Single)az).F;
            float ex = ((X87Single)hx - (X87Single)ax).F;
            u = (((X87Single)ey * (X87Single)e0x) - ((X87Single)ex * (X87Single)e0z)) / (X87Single)uy;
            if (!Within(u) || !Second(MathF.Abs(e0x) <= MathF.Abs(e0z), ey, e1z, e0z, ex, e1x, e0x, u, out omega))
            {
                return false;
            }
        }
        else
        {
            if (vz == 0f)
            {
                return false;
            }

            float ey = ((X87Single)hy - (X87Single)ay).F;
            float ex = ((X87Single)hx - (X87Single)ax).F;
            u = (((X87Single)ey * (X87Single)e0x) - ((X87Single)ex * (X87Single)e0y)) / (X87Single)vz;
            if (!Within(u) || !Second(MathF.Abs(e0x) <= MathF.Abs(e0y), ey, e1y, e0y, ex, e1x, e0x, u, out omega))
            {
                return false;
            }
        }

        // The third barycentric coordinate is 1 - u - omega, so the hit is inside when omega >= 0
        // and u + omega <= 1.
        return !(omega.Value < 0d) && !((omega + u).Value > 1d);
    }

    private static bool Within(X87Single u) => !(u.Value < 0d) && !(u.Value > 1d);

    /// <summary>
    /// The second barycentric coordinate, solved on whichever axis of the pair has the larger edge component.
    /// </summary>
    private static bool Second(bool useFirst, float pa, float ea0, float ea1, float pb, float eb0, float eb1, X87Single u, out X87Single w)
    {
        if (useFirst)
        {
            if (ea1 == 0f)
            {
                w = default;
                return false;
            }

            w = ((X87Single)pa - ((X87Single)ea0 * u)) / (X87Single)ea1;
            return true;
        }

        w = ((X87Single)pb - ((X87Single)eb0 * u)) / (X87Single)eb1;
        return true;
    }
}
