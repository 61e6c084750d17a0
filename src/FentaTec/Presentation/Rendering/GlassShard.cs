/*
 * Breaks a placed glass model into falling triangle shards around an impact point. Build reads the
 * model's collision mesh, moves the impact into the model frame, and hands each face that faces
 * the impact to AppendGlassShards. AppendGlassShards keeps splitting a face along its longest edge
 * until each piece is small enough for its distance from the impact. AppendGlassShardLeaf then
 * turns each final piece into a world-space GlassShard with a random velocity and a life that is
 * longer nearer the impact. One list collects every shard and caps the count, and one IgiRandom
 * supplies all jitter in build order.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>One property-glass splinter in world space: centre, triangle corners, normal, size,
/// velocity and remaining life.</summary>
internal readonly record struct GlassShard(Vector3d Centre, Vector3d A, Vector3d B, Vector3d C,
    Vector3d Normal, float SizeMetres, Vector3f Velocity, int LifeTicks);

/// <summary>Recursive triangle shatter for property-glass impacts. Model triangles are filtered
/// against the impulse direction and recursively split into world-space shards.</summary>
internal static class GlassShatterBuilder {
    /// <summary>
    /// An edge stays unsplit only while its length is at most its normalized impact distance times
    /// GlassImpactScale plus GlassShatterTolerance, so an edge touching the impact must be 409.6 or
    /// shorter and an edge at normalized distance 1 may reach 4915.2.
    /// </summary>
    private const double GlassImpactScale = 4505.600006;
    private const double GlassShatterTolerance = 409.600006;
    private const double FallVertexMaximum = 2048d;
    private const double GlassEdgeDistanceScale = 0.000195312503;

    /// <summary>The impact is brought into the instance's local frame, then every collision
    /// triangle facing that impulse contributes its own recursive shard build. Returns null when
    /// the model has no readable collision mesh.</summary>
    internal static List<GlassShard>? Build(FentaTec.Game.World.WorldPlacement placement, Vector3d impactUnits, IgiRandom random) {
        // A PackFormatException raised while reading is treated the same as a failed read.
        FentaTec.Formats.World.MefCollisionMesh? mesh;
        try {
            if (!FentaTec.Formats.World.MefCollisionMesh.TryRead(placement.Model.Container, out mesh) || mesh is null)
                return null;
        } catch (FentaTec.Formats.World.PackFormatException) {
            return null;
        }

        // The origin is the placement position scaled by 4096 so it can be subtracted from
        // impactUnits; shard corners are later offset by it to return to world space.
        Vector3d origin = placement.Position * 4096d;
        Matrix3f worldToLocal = placement.Orientation.Transposed();
        // The orientation carries the offset impact into the model frame, and its transpose is
        // what AppendGlassShards receives as localToWorld to carry shard geometry back out.
        Vector3d impactLocal = placement.Orientation.Transform(impactUnits - origin);
        Vector3d direction = -impactLocal;

        List<GlassShard> shards = new();
        foreach (var face in mesh.Faces) {
            // The uint casts reject negative and too-large indices in one test, so faces pointing
            // outside the vertex list are skipped instead of throwing.
            if ((uint)face.I0 >= (uint)mesh.Vertices.Count || (uint)face.I1 >= (uint)mesh.Vertices.Count
                || (uint)face.I2 >= (uint)mesh.Vertices.Count) continue;
            var a = new Vector3d(mesh.Vertices[face.I0].X, mesh.Vertices[face.I0].Y, mesh.Vertices[face.I0].Z);
            var b = new Vector3d(mesh.Vertices[face.I1].X, mesh.Vertices[face.I1].Y, mesh.Vertices[face.I1].Z);
            var c = new Vector3d(mesh.Vertices[face.I2].X, mesh.Vertices[face.I2].Y, mesh.Vertices[face.I2].Z);
            Vector3d cross = Vector3d.Cross(b - a, c - a);
            double area = cross.Length;
            // Faces with a cross length at or below 1e-6 are skipped, which also keeps the
            // division that makes the unit normal away from zero.
            if (area <= 1e-6) continue;
            // Only faces whose winding normal points back toward the impact side shatter.
            if (!PassesRetailGlassFaceFilter(direction, a, b, c)) continue;
            AppendGlassShards(random, shards, a, b, c, cross / area, impactLocal, origin,
                worldToLocal, 0);
        }
        return shards;
    }

    private static void AppendGlassShards(IgiRandom random, List<GlassShard> shards, Vector3d a,
        Vector3d b, Vector3d c, Vector3d normal, Vector3d impactLocal, Vector3d originUnits,
        Matrix3f localToWorld, int depth) {
        // Checked on every call, so the list never grows past 999 shards; once it is full, the
        // remaining triangles are dropped.
        if (shards.Count >= 999) return;
        // Depth 24 forces a leaf, which bounds the recursion even when the size test would keep
        // splitting.
        if (depth >= 24) { AppendGlassShardLeaf(random, shards, a, b, c, normal, impactLocal, originUnits, localToWorld); return; }
        double ab = (b - a).LengthSquared;
        double bc = (c - b).LengthSquared;
        double ca = (a - c).LengthSquared;
        double distCa = NormalizedGlassEdgeDistance(impactLocal, c, a);
        double distAb = NormalizedGlassEdgeDistance(impactLocal, a, b);
        double distBc = NormalizedGlassEdgeDistance(impactLocal, b, c);
        double cornerCa = distCa * GlassImpactScale + GlassShatterTolerance;
        double cornerAb = distAb * GlassImpactScale + GlassShatterTolerance;
        double cornerBc = distBc * GlassImpactScale + GlassShatterTolerance;
        // The piece becomes a leaf only when all three edges are within their limits; squaring the
        // limits avoids square roots of ab, bc and ca. Example: an edge at normalized distance 0.5
        // may be up to 0.5 * 4505.6 + 409.6 = 2662.4 long.
        if (cornerCa * cornerCa >= ca && cornerAb * cornerAb >= ab
            && cornerBc * cornerBc >= bc) {
            AppendGlassShardLeaf(random, shards, a, b, c, normal, impactLocal, originUnits, localToWorld);
            return;
        }

        // The longest edge is split: the AB branch runs when AB is at least as long as both
        // others, then BC, and CA otherwise; ties go to the earlier branch.
        if (bc <= ab && ca <= ab) {
            // t comes from the shorter side's ratio, is clamped to that side of 0.5, then moved
            // toward 0.5 by NextSingle() * 0.1. Example with lengths AB 100, BC 30, CA 80: t = 1 -
            // 0.3 = 0.7, the jitter lowers it, and the split lands at a + (b - a) * t.
            double t = bc <= ca ? 1d - Math.Sqrt(bc) / Math.Sqrt(ab) : Math.Sqrt(ca) / Math.Sqrt(ab);
            if (bc <= ca) { t = t <= 0.5 ? 0.5 : t; t -= random.NextSingle() * 0.1; }
            else { t = t >= 0.5 ? 0.5 : t; t += random.NextSingle() * 0.1; }
            Vector3d split = a + (b - a) * t;
            // Both halves share the split point and c, keep the parent's vertex order and normal,
            // and together tile the parent exactly.
            AppendGlassShards(random, shards, b, c, split, normal, impactLocal, originUnits, localToWorld, depth + 1);
            AppendGlassShards(random, shards, split, c, a, normal, impactLocal, originUnits, localToWorld, depth + 1);
        } else if (ca <= bc && ab <= bc) {
            double t = ca <= ab ? 1d - Math.Sqrt(ca) / Math.Sqrt(bc) : Math.Sqrt(ab) / Math.Sqrt(bc);
            if (ca <= ab) { t = t <= 0.5 ? 0.5 : t; t -= random.NextSingle() * 0.1; }
            else { t = t >= 0.5 ? 0.5 : t; t += random.NextSingle() * 0.1; }
            Vector3d split = b + (c - b) * t;
            AppendGlassShards(random, shards, c, a, split, normal, impactLocal, originUnits, localToWorld, depth + 1);
            AppendGlassShards(random, shards, split, a, b, normal, impactLocal, originUnits, localToWorld, depth + 1);
        } else {
            double t = ab <= bc ? 1d - Math.Sqrt(ab) / Math.Sqrt(ca) : Math.Sqrt(bc) / Math.Sqrt(ca);
            if (ab <= bc) { t = t <= 0.5 ? 0.5 : t; t -= random.NextSingle() * 0.1; }
            else { t = t >= 0.5 ? 0.5 : t; t += random.NextSingle() * 0.1; }
            Vector3d split = c + (a - c) * t;
            AppendGlassShards(random, shards, a, b, split, normal, impactLocal, originUnits, localToWorld, depth + 1);
            AppendGlassShards(random, shards, split, b, c, normal, impactLocal, originUnits, localToWorld, depth + 1);
        }
    }

    private static void AppendGlassShardLeaf(IgiRandom random, List<GlassShard> shards, Vector3d a,
        Vector3d b, Vector3d c, Vector3d normal, Vector3d impactLocal, Vector3d originUnits,
        Matrix3f localToWorld) {
        // The smallest normalized distance to any edge measures how close the impact is to this
        // piece.
        double minEdgeDistance = Math.Min(NormalizedGlassEdgeDistance(impactLocal, c, a),
            Math.Min(NormalizedGlassEdgeDistance(impactLocal, a, b),
                NormalizedGlassEdgeDistance(impactLocal, b, c)));
        // Life is (1 - minEdgeDistance + NextSingle()) * 15, rounded and at least 1. Example:
        // distance 0.2 and random 0.4 give 18 ticks, while distance 1 and random 0 give 0, which
        // is raised to 1.
        int life = Math.Max(1, (int)Math.Round((1d - minEdgeDistance + random.NextSingle()) * 0.5 * 30d));
        Vector3d centerLocal = (a + b + c) / 3d;
        const double VelocityScale = 0.0333333351;
        const double VelocityComponentUnits = FallVertexMaximum * 2d;
        // Each component is NextSingle() * 4096 - 2048 scaled by VelocityScale, so a random value
        // of 0 gives about -68.27 and 1 gives about +68.27; it is built in the model frame.
        var randomVelocity = new Vector3d(
            (random.NextSingle() * VelocityComponentUnits - FallVertexMaximum) * VelocityScale,
            (random.NextSingle() * VelocityComponentUnits - FallVertexMaximum) * VelocityScale,
            (random.NextSingle() * VelocityComponentUnits - FallVertexMaximum) * VelocityScale);

        // Corners and centre are rotated by localToWorld and then offset by the origin; the normal
        // and velocity are only rotated.
        Vector3d worldA = originUnits + localToWorld.Transform(a);
        Vector3d worldB = originUnits + localToWorld.Transform(b);
        Vector3d worldC = originUnits + localToWorld.Transform(c);
        Vector3d worldCenter = originUnits + localToWorld.Transform(centerLocal);
        Vector3d worldNormal = localToWorld.Transform(normal);
        double normalLength = worldNormal.Length;
        // A piece whose rotated normal collapses to near-zero length is dropped rather than
        // divided by a tiny value.
        if (normalLength <= 1e-9) return;
        Vector3d worldVelocity = localToWorld.Transform(randomVelocity);
        // SizeMetres is always 0 for shards built here.
        shards.Add(new GlassShard(worldCenter, worldA, worldB, worldC,
            worldNormal / normalLength, 0f,
            new Vector3f((float)worldVelocity.X, (float)worldVelocity.Y, (float)worldVelocity.Z),
            life));
    }

    /// <summary>
    /// True only for a non-degenerate triangle whose winding normal has a negative dot product with
    /// direction, which Build sets to -impactLocal.
    /// </summary>
    internal static bool PassesRetailGlassFaceFilter(Vector3d direction, Vector3d a, Vector3d b, Vector3d c) {
        Vector3d cross = Vector3d.Cross(b - a, c - a);
        return cross.Length > 1e-9 && Vector3d.Dot(direction, cross) < 0d;
    }

    /// <summary>
    /// Scales the distance from point to the nearest point on the segment by GlassEdgeDistanceScale
    /// and clamps it to 0..1: a raw distance of 2560 gives about 0.5, and anything from about 5120
    /// up gives 1.
    /// </summary>
    internal static double NormalizedGlassEdgeDistance(Vector3d point, Vector3d start, Vector3d end) {
        Vector3d edge = end - start;
        double lengthSquared = edge.LengthSquared;
        // A near-zero-length edge is measured as a single point at start.
        if (lengthSquared <= 1e-12) return Math.Clamp((point - start).Length * GlassEdgeDistanceScale, 0d, 1d);
        double t = Vector3d.Dot(point - start, edge) / lengthSquared;
        // Clamping t keeps the nearest point on the segment, so past either end the distance is
        // measured to that endpoint.
        t = Math.Clamp(t, 0d, 1d);
        Vector3d closest = start + edge * t;
        return Math.Clamp((point - closest).Length * GlassEdgeDistanceScale, 0d, 1d);
    }
}
