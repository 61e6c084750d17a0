using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Game.World.Fracture;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// Plans how a blast breaks the prop or wall it struck.
/// </summary>
/// <remarks>
/// Only faces whose subset is breakable are ever cut; the rest of the mesh
/// stays as it is.
/// </remarks>
public static class BlastShatterPlanner
{
    /// <summary>
    /// The largest prop, in metres of bounding radius, judged small enough to
    /// break into shards. Office chairs, training targets, crates.
    /// </summary>
    public const float PropRadiusMetres = 4f;

    /// <summary>
    /// How close the blast must come to a prop before it counts as shattered.
    /// Scales with the charge, so dropping a grenade on a crate shatters the
    /// crate.
    /// </summary>
    public const float PropReach = 0.85f;

    /// <summary>
    /// How close the blast must come to a wall before it is cut open at all.
    /// </summary>
    public const float BreachReach = 0.6f;

    /// <summary>The largest building, in metres, that is panel-cut rather than cracked.</summary>
    public const float BuildingRadiusMetres = 30f;

    /// <summary>
    /// How close a blast must come for a wall to give way entirely and bring
    /// what it carries down with it.
    /// </summary>
    public const float CollapseReach = 0.45f;

    /// <summary>The most faces a prop may have and still be broken into shards.</summary>
    private const int MostPropFaces = 1500;

    /// <summary>The most faces a wall may have and still be panel-cut. More is left for the crack cut.</summary>
    private const int MostBuildingFaces = 8000;

    /// <summary>The most faces a collapsing wall may have and still be broken loose to carry its contents down.</summary>
    private const int MostCarriedFaces = 6000;

    /// <summary>
    /// How far past the wall's face a carried object may lie and still count as
    /// standing on it. An object an arm's length deep is carried by the whole
    /// building, not by this panel.
    /// </summary>
    private const float CarriedMarginMetres = 1f;

    /// <summary>
    /// How high above the wall's foot an object must stand to be carried by it.
    /// Anything resting within this of the ground is the ground's problem.
    /// </summary>
    private const float CarriedFloorMetres = 0.8f;

    /// <summary>
    /// The shatter for one blast, or <see langword="null"/> if it hits nothing
    /// close enough.
    /// </summary>
    /// <remarks>
    /// Hits every breakable prop and wall within the radius, to its reach —
    /// which scales with the charge. A grenade shatters the crate it lands
    /// against; it does not reach the wall behind it.
    /// </remarks>
    /// <param name="source">The real object the blast struck, and where it sits.</param>
    /// <param name="blastMetres">Where the charge went off, in world metres.</param>
    /// <param name="radiusMetres">The charge's damage radius, from the dictionary.</param>
    /// <param name="seed">Deterministic seed for shard placement.</param>
    public static ShatterPlan? Plan(ShatterSource source, Vector3d blastMetres, float radiusMetres, uint seed)
        => Plan(source, blastMetres, radiusMetres, seed, ShatterBudget.For(2));

    /// <summary>
    /// The shatter for one blast, or <see langword="null"/> if it hits nothing
    /// close enough. <paramref name="budget"/> scales the Voronoi cell counts and
    /// the panel count, so the cheapest preset keeps the shard count low.
    /// </summary>
    public static ShatterPlan? Plan(ShatterSource source, Vector3d blastMetres, float radiusMetres, uint seed,
        ShatterBudget budget)
    {
        ArgumentNullException.ThrowIfNull(source);
        var mesh = source.Geometry;
        var placement = source.Placement;

        // Instance-local, because fragments are cut in it and only drawn
        // through the placement afterwards, so an instanced copy breaks apart
        // exactly like the original.
        var worldOffset = blastMetres - placement.Position;
        var local = placement.Orientation.Transform(new Vector3f(
            (float)worldOffset.X, (float)worldOffset.Y, (float)worldOffset.Z));

        // Seeded from the blast and the placement, so one blast always breaks
        // one object the same way.
        var random = new IgiRandom(seed ^ Hash(placement.TaskName) ^ Hash(placement.Instance.Name));

        var radius = mesh.Bounds.Radius;
        // A mesh that fits within the prop radius is never treated as a wall, even when it is out
        // of reach and no plan comes back.
        if (radius <= PropRadiusMetres)
        {
            // A prop the blast reaches shatters whole into Voronoi shards.
            var gap = MathF.Max(0f, (mesh.Bounds.Centre - local).Length - radius);
            // Reach scales with the charge, so a 10 m radius reaches props up to 8.5 m from their
            // bounding sphere. Props with too many faces are skipped here rather than cracked.
            if (gap > radiusMetres * PropReach || mesh.TriangleCount > MostPropFaces)
            {
                return null;
            }

            var faces = Faces(mesh);
            if (faces.Count == 0)
            {
                return null;
            }

            var (low, high) = Box(faces);
            // A prop's Voronoi cell count grows with its size and is clamped to 5..26 before the
            // budget scales it, with a floor of 3. A 1 m crate gives round(5 + 7) = 12 cells at
            // full budget.
            var cells = Scaled(Math.Clamp((int)MathF.Round(5f + radius * 7f), 5, 26), budget, 3);
            var seeds = VoronoiFracture.SeedsToward(low, high, local, cells, random);
            var chunks = VoronoiFracture.Break(faces, seeds, ReadOnlySpan<FracturePlane>.Empty, MinimumArea(radius));
            if (chunks.Count == 0)
            {
                return null;
            }
            return new ShatterPlan(source, null, chunks, false, low, high, default, 0, false);
        }

        // A wall: how near the blast comes to its breakable faces.
        var (nearest, distance) = Nearest(mesh, local);
        var reach = radiusMetres * BreachReach;
        if (distance > reach)
        {
            return null;
        }

        // Close enough, and the wall small enough, it gives way whole in panels.
        if (distance <= radiusMetres * CollapseReach
            && radius <= BuildingRadiusMetres && mesh.TriangleCount <= MostBuildingFaces)
        {
            var faces = Faces(mesh);
            if (faces.Count > 0)
            {
                var (low, high) = Box(faces);
                // If panel cutting yields nothing, control falls through to the ragged-hole cut
                // below rather than giving up on the wall.
                var panels = PanelFracture.Break(faces, local, random, budget.Panels);
                if (panels.Count > 0)
                {
                    return new ShatterPlan(source, null, panels, true, low, high, default, 0, false);
                }
            }
        }

        // Otherwise a ragged hole, larger the closer the charge, is cut out of
        // the wall and what it removed is broken into shards.
        var holeSize = Math.Clamp(1.4f + radiusMetres * 0.22f * (1f - distance / reach), 1.4f, 6f);
        // When the blast sits on the surface the direction toward it is undefined, so a fixed axis
        // stands in for it instead of normalizing a zero vector.
        var normal = distance > 0.001f ? (nearest - local).Normalized() : Vector3f.UnitZ;
        // The hole's centre is pushed a quarter of its size past the nearest point, away from the
        // blast, so the cut bites into the wall.
        var holeCentre = nearest + normal * (holeSize * 0.25f);
        var planes = BreachCutter.RaggedBall(holeCentre, holeSize, random, 14);
        var cut = BreachCutter.Cut(mesh, planes);
        if (cut is null)
        {
            return null;
        }

        var removed = Breakable(cut.Removed, mesh);
        if (removed.Count == 0)
        {
            // The cut can remove only faces that are not breakable. The wall still gets its hole,
            // but no shards.
            return new ShatterPlan(source, cut.Kept, [], false, default, default, holeCentre, holeSize, false);
        }

        var (removedLow, removedHigh) = Box(removed);
        var shardCells = Scaled(Math.Clamp((int)MathF.Round(holeSize * 6f), 8, 30), budget, 4);
        var shardSeeds = VoronoiFracture.SeedsToward(removedLow, removedHigh, local, shardCells, random);
        // The shards are cut with the same planes as the hole, so their outer faces match the
        // hole's ragged rim.
        var shards = VoronoiFracture.Break(removed, shardSeeds, planes, MinimumArea(holeSize));
        return new ShatterPlan(source, cut.Kept, shards, false, default, default, holeCentre, holeSize, false);
    }

    /// <summary>
    /// What a wall the blast has brought down carries down with it, or
    /// <see langword="null"/> if <paramref name="rider"/> is not carried.
    /// </summary>
    /// <remarks>
    /// An object counts as carried when it is attached to the wall, or when it
    /// stands over the wall's collapsing face, judged in the wall's own space —
    /// by where it stands, not by how near the blast is to it.
    /// </remarks>
    /// <param name="rider">The object that may be carried.</param>
    /// <param name="attached">Whether the object is fixed to the wall.</param>
    /// <param name="building">The plan the blast made for the wall.</param>
    /// <param name="blastMetres">Where the charge went off, in world metres.</param>
    /// <param name="seed">Deterministic seed for panel placement.</param>
    /// <param name="budget">The preset's shatter budget.</param>
    public static ShatterPlan? PlanCarried(ShatterSource rider, bool attached, ShatterPlan building,
        Vector3d blastMetres, uint seed, ShatterBudget budget)
    {
        ArgumentNullException.ThrowIfNull(rider);
        ArgumentNullException.ThrowIfNull(building);
        var mesh = rider.Geometry;
        if (!building.Collapse || mesh.TriangleCount > MostCarriedFaces)
        {
            // Only a wall that gives way carries anything down, and only a
            // rider small enough to break loose goes with it.
            return null;
        }

        var placement = rider.Placement;
        // The transposed orientation takes the rider's mesh-local vertices out to world axes. The
        // orientation itself takes world offsets into instance-local space, as in Plan.
        var across = placement.Orientation.Transposed();
        var falls = building.Source.Placement;

        // Where each of the rider's corners is, in the wall's own space.
        var low = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var high = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
        foreach (var vertex in mesh.Vertices)
        {
            // Each vertex goes from rider space to world, then into the wall's space. The world
            // offset is kept in doubles so large map coordinates keep their precision before the
            // subtraction.
            var local = across.Transform(vertex.Position);
            var world = placement.Position
                + new Vector3d(local.X, local.Y, local.Z)
                - falls.Position;
            var corner = falls.Orientation.Transform(new Vector3f(
                (float)world.X, (float)world.Y, (float)world.Z));
            low = new Vector3f(MathF.Min(low.X, corner.X), MathF.Min(low.Y, corner.Y), MathF.Min(low.Z, corner.Z));
            high = new Vector3f(MathF.Max(high.X, corner.X), MathF.Max(high.Y, corner.Y), MathF.Max(high.Z, corner.Z));
        }

        // Attached riders skip the position test and are always carried once the wall collapses.
        if (!attached)
        {
            var centre = (low + high) * 0.5f;
            // This is a horizontal X/Y footprint test on the box centre, widened by the margin on
            // every side.
            var overWall = centre.X > building.Low.X - CarriedMarginMetres
                && centre.X < building.High.X + CarriedMarginMetres
                && centre.Y > building.Low.Y - CarriedMarginMetres
                && centre.Y < building.High.Y + CarriedMarginMetres;
            // The rider's lowest point must sit above the wall's floor band and no more than the
            // margin above its top. Z is taken as up in the wall's space.
            var standingOnTheWall = low.Z > building.Low.Z + CarriedFloorMetres
                && low.Z < building.High.Z + CarriedMarginMetres;
            if (!overWall || !standingOnTheWall)
            {
                return null;
            }
        }

        // Nothing breakable: the rider goes down without leaving any pieces.
        var faces = Faces(mesh);
        if (faces.Count == 0)
        {
            // The plan is marked as carried with no chunks, so the rider is still taken down even
            // though it leaves no fragments.
            return new ShatterPlan(rider, null, [], false, default, default, default, 0, true);
        }

        // A rider larger than a prop is panel-cut, the way a wall the charge
        // meets directly gives way.
        var loaded = mesh.Bounds.Radius > PropRadiusMetres
            && mesh.TriangleCount <= MostBuildingFaces;

        var (boxLow, boxHigh) = Box(faces);
        if (loaded)
        {
            var buildingLocal = placement.Orientation.Transform(new Vector3f(
                (float)(blastMetres - placement.Position).X,
                (float)(blastMetres - placement.Position).Y,
                (float)(blastMetres - placement.Position).Z));
            // The extra constant separates this stream from the one Plan would seed for the same
            // object, so a rider panel-cut here doesn't copy its own direct-hit pattern.
            var carriedRandom = new IgiRandom(seed ^ Hash(placement.TaskName) ^ Hash(placement.Instance.Name)
                ^ 0x5EC0DEu);
            var panels = PanelFracture.Break(faces, buildingLocal, carriedRandom, budget.Panels);
            if (panels.Count > 0)
            {
                return new ShatterPlan(rider, null, panels, true, boxLow, boxHigh, default, 0, true);
            }
        }

        // Otherwise the rider falls as one piece spanning its faces.
        var chunk = new FractureChunk(faces, (boxLow + boxHigh) * 0.5f,
            (boxHigh - boxLow).Length * 0.5f,
            MathF.Max(boxHigh.X - boxLow.X, 0.05f)
            * MathF.Max(boxHigh.Y - boxLow.Y, 0.05f)
            * MathF.Max(boxHigh.Z - boxLow.Z, 0.05f));

        return new ShatterPlan(rider, null, [chunk], false, boxLow, boxHigh, default, 0, true);
    }

    private static List<FracturePolygon> Faces(MeshGeometry mesh)
    {
        var faces = new List<FracturePolygon>(mesh.TriangleCount);
        for (var region = 0; region < mesh.Subsets.Length; region++)
        {
            var subset = mesh.Subsets[region];
            if (!IsBreakable(subset))
            {
                continue;
            }

            var end = subset.IndexOffset + subset.IndexCount;
            // The loop stops on a trailing index that doesn't make a full triangle. The subset
            // index is carried along so Breakable can filter cut faces later.
            for (var offset = subset.IndexOffset; offset + 2 < end; offset += 3)
            {
                faces.Add(new FracturePolygon(
                [
                    mesh.Vertices[mesh.Indices[offset]],
                    mesh.Vertices[mesh.Indices[offset + 1]],
                    mesh.Vertices[mesh.Indices[offset + 2]],
                ], region));
            }
        }
        return faces;
    }

    /// <summary>
    /// The faces among <paramref name="faces"/> whose subset is breakable.
    /// </summary>
    private static List<FracturePolygon> Breakable(IReadOnlyList<FracturePolygon> faces, MeshGeometry mesh)
    {
        var breakable = new List<FracturePolygon>(faces.Count);
        foreach (var face in faces)
        {
            // Subset indices taken from cut output are bounds-checked before lookup. Out-of-range
            // ones are dropped.
            if (face.Subset >= 0 && face.Subset < mesh.Subsets.Length
                && IsBreakable(mesh.Subsets[face.Subset]))
            {
                breakable.Add(face);
            }
        }
        return breakable;
    }

    /// <summary>
    /// Whether a subset is worth cutting at all: it has indices, and its blend
    /// is one the fracture handles.
    /// </summary>
    private static bool IsBreakable(MeshSubset subset) =>
        subset.IndexCount > 0 &&
        subset.Blend is SubsetBlend.Opaque or SubsetBlend.AlphaTested;

    private static (Vector3f Position, float Distance) Nearest(MeshGeometry mesh, Vector3f point)
    {
        var best = float.MaxValue;
        var position = mesh.Bounds.Centre;

        foreach (var subset in mesh.Subsets)
        {
            if (!IsBreakable(subset))
            {
                continue;
            }

            for (var offset = subset.IndexOffset; offset + 2 < subset.IndexOffset + subset.IndexCount; offset += 3)
            {
                var candidate = ClosestOnTriangle(point,
                    mesh.Vertices[mesh.Indices[offset]].Position,
                    mesh.Vertices[mesh.Indices[offset + 1]].Position,
                    mesh.Vertices[mesh.Indices[offset + 2]].Position);

                var distance = (candidate - point).LengthSquared;
                if (distance < best)
                {
                    best = distance;
                    position = candidate;
                }
            }
        }

        // With no breakable faces, best stays at float.MaxValue, so the distance is huge and Plan
        // treats the wall as out of reach.
        return (position, MathF.Sqrt(best));
    }

    /// <summary>
    /// Ericson's closest point on a triangle. Fine at the handful of triangles
    /// a wall subset has; a hundred thousand of these would want a BVH.
    /// </summary>
    public static Vector3f ClosestOnTriangle(Vector3f p, Vector3f a, Vector3f b, Vector3f c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3f.Dot(ab, ap);
        var d2 = Vector3f.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0)
        {
            return a;
        }

        var bp = p - b;
        var d3 = Vector3f.Dot(ab, bp);
        var d4 = Vector3f.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3)
        {
            return b;
        }

        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            return a + ab * (d1 / (d1 - d3));
        }

        var cp = p - c;
        var d5 = Vector3f.Dot(ab, cp);
        var d6 = Vector3f.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6)
        {
            return c;
        }

        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            return a + ac * (d2 / (d2 - d6));
        }

        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        {
            return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        }

        // Inside the face region, the point is reconstructed from the barycentric weights va, vb
        // and vc, normalized by their sum.
        var denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    private static (Vector3f Low, Vector3f High) Box(List<FracturePolygon> faces)
    {
        var low = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var high = new Vector3f(float.MinValue, float.MinValue, float.MinValue);

        foreach (var face in faces)
        {
            foreach (var vertex in face.Vertices)
            {
                low = new Vector3f(MathF.Min(low.X, vertex.Position.X), MathF.Min(low.Y, vertex.Position.Y), MathF.Min(low.Z, vertex.Position.Z));
                high = new Vector3f(MathF.Max(high.X, vertex.Position.X), MathF.Max(high.Y, vertex.Position.Y), MathF.Max(high.Z, vertex.Position.Z));
            }
        }

        return (low, high);
    }

    /// <summary>The preset's Voronoi cell count, floored so shard size stays sane.</summary>
    private static int Scaled(int cells, ShatterBudget budget, int least) =>
        Math.Max(least, (int)MathF.Round(cells * budget.CellScale));

    /// <summary>The smallest piece worth keeping, in square metres.</summary>
    private static float MinimumArea(float size) =>
        MathF.Max(1e-5f, size * size * 1e-4f);

    private static uint Hash(string text)
    {
        // FNV-1a, because string.GetHashCode() is randomised per process and the
        // seed has to come out the same on every run.
        uint hash = 2166136261;
        foreach (var character in text)
        {
            // Each UTF-16 code unit is hashed in turn, with the multiply wrapping modulo 2^32.
            hash = (hash ^ character) * 16777619;
        }
        return hash;
    }
}
