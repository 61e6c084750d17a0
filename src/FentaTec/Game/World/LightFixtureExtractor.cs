using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Finds the emitting polygons in a built world and proposes a real light at
/// each one.
///
/// <para>A lamp is <em>a drawn rectangle in an emitter texture</em>. Nothing
/// in the level says it is a light. This scanner finds those rectangles and
/// turns each one into a <see cref="LightFixture"/>.</para>
///
/// <para>The output is a <em>suggestion</em> for a human at the level editor,
/// never a light added silently.</para>
/// </summary>
public static class LightFixtureExtractor
{
    /// <summary>
    /// Two emitting triangles within this distance belong to the same fixture.
    /// </summary>
    /// <remarks>
    /// Distances are measured between triangle centroids.
    /// </remarks>
    public const float DefaultClusterDistance = 1.5f;

    /// <summary>
    /// Falloff reach per metre of fixture extent.
    /// </summary>
    /// <remarks>
    /// Extent, not area alone: a long thin swatch and a compact fixture of the
    /// same square metreage throw very different amounts of light. The value
    /// is an estimate, not a reading.
    /// </remarks>
    public const float DefaultRadiusScale = 12f;

    /// <summary>
    /// No fixture reaches less than this.
    /// </summary>
    /// <remarks>
    /// A light painted into a wall and neighbouring nothing would otherwise
    /// get a radius of near zero, which is noise, not a proposal.
    /// </remarks>
    public const float MinimumRadius = 2f;

    /// <summary>
    /// Category under which the proposal summary is logged.
    /// </summary>
    private const string LogCategory = "Emissive";

    /// <summary>
    /// Proposes a <see cref="LightFixture"/> for every cluster of emissive
    /// geometry.
    /// </summary>
    /// <param name="meshes">
    /// Placed world meshes, their submeshes addressed by material slot with
    /// the slot's texture resolved.
    /// </param>
    /// <param name="emitterTextures">
    /// Textures that count as emitters. Compared without case.
    /// </param>
    /// <param name="colour">
    /// The illumination colour for a fixture's dominant texture. Defaults to
    /// white so the scanner reports emissive area without inventing any
    /// palette.
    /// </param>
    public static IReadOnlyList<LightFixture> Propose(
        IEnumerable<PlacedMesh> meshes,
        IEnumerable<string> emitterTextures,
        Func<string, Vector3f>? colour = null,
        float clusterDistance = DefaultClusterDistance,
        float radiusScale = DefaultRadiusScale)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        ArgumentNullException.ThrowIfNull(emitterTextures);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(clusterDistance);
        ArgumentOutOfRangeException.ThrowIfNegative(radiusScale);

        // Duplicates that differ only in case collapse into one entry. With no emitter textures,
        // nothing is scanned.
        var emitters = new HashSet<string>(emitterTextures, StringComparer.OrdinalIgnoreCase);
        if (emitters.Count == 0)
        {
            return Array.Empty<LightFixture>();
        }

        var triangles = new List<Triangle>();
        // The list is materialized once. Triangle.Mesh and MountFinder then address the same
        // meshes by the same index.
        var placed = meshes.ToList();

        for (var i = 0; i < placed.Count; i++)
        {
            var mesh = placed[i];
            Gather(in mesh, i, emitters, triangles);
        }

        if (triangles.Count == 0)
        {
            return Array.Empty<LightFixture>();
        }

        var fixtures = new List<LightFixture>();
        // One finder is shared by all clusters, so each mesh's bounds are computed at most once.
        var finder = new MountFinder(placed);
        foreach (var cluster in Cluster(triangles, clusterDistance))
        {
            var fixture = Describe(triangles, cluster, colour, radiusScale);
            // Only fixtures without a facing of their own are given a mount direction. A
            // directional fixture keeps the facing derived from its emitters.
            if (!fixture.IsDirectional)
            {
                // The area an omnidirectional light must ignore is the area
                // the light is bolted to. Only a proposal comes here, so a
                // level's own direction is never second-guessed by this.
                if (finder.Facing(in fixture, triangles, cluster) is { } facing)
                {
                    fixture = fixture with { Direction = facing };
                }
            }

            fixtures.Add(fixture);
        }

        // The sort runs after all facings are settled, so the order reflects the final fixtures.
        fixtures.Sort(Compare);
        return fixtures;
    }

    /// <summary>
    /// Proposes fixtures for an assembled world, using its own lamp list.
    /// </summary>
    public static IReadOnlyList<LightFixture> ProposeFromScene(
        WorldScene scene,
        LampDetector.Lamps lamps,
        Func<string, Vector3f>? colour = null,
        float clusterDistance = DefaultClusterDistance,
        float radiusScale = DefaultRadiusScale,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        return ProposeFromScene(scene, (IEnumerable<string>)(lamps.Textures ?? new HashSet<string>()), colour, clusterDistance, radiusScale, logger, lamps);
    }

    /// <summary>
    /// Proposes fixtures for an assembled world, given its lamp textures.
    /// </summary>
    /// <remarks>
    /// <paramref name="lamps"/> carries the per-submesh origin where the
    /// detector could tell which geometry is a lamp, so only those submeshes
    /// count. Omit it for a caller-supplied texture set with no origin
    /// information; every slot's occupants then count, which is what an
    /// explicitly chosen set means.
    /// </remarks>
    public static IReadOnlyList<LightFixture> ProposeFromScene(
        WorldScene scene,
        IEnumerable<string> emitterTextures,
        Func<string, Vector3f>? colour = null,
        float clusterDistance = DefaultClusterDistance,
        float radiusScale = DefaultRadiusScale,
        IFentaTecLogger? logger = null,
        LampDetector.Lamps lamps = default)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(emitterTextures);

        var log = logger ?? NullLogger.Instance;
        var cache = new Dictionary<MefModel, MeshGeometry>();
        var placed = new List<PlacedMesh>();

        foreach (var placement in scene.Placements)
        {
            // A placement the live game reshaped carries bent geometry, and
            // that is the geometry its slots actually occupy.
            var geometry = placement.BentGeometry;
            // Placements without bent geometry share one built mesh per model, so a model placed
            // many times is built only once.
            if (geometry is null && !cache.TryGetValue(placement.Model, out geometry))
            {
                geometry = MefMeshBuilder.Build(placement.Model, 1f / 4096f);
                cache[placement.Model] = geometry;
            }

            // A placement whose geometry could not be obtained contributes nothing.
            if (geometry is null)
            {
                continue;
            }

            // The placement is copied into a local so the slot lambda captures this placement's
            // own value.
            var drawn = placement;
            var known = lamps.SubMeshes is not null;
            placed.Add(new PlacedMesh(
                geometry,
                placement.Position,
                placement.Orientation,
                slot => known && !lamps.Contains(drawn.Instance.Name, slot)
                    ? null
                    : drawn.Pack.TryGetTextureName(drawn.Instance, slot, out var name) ? name : null));
        }

        var fixtures = Propose(placed, emitterTextures, colour, clusterDistance, radiusScale);
        // The log records only counts. The fixtures themselves are returned for review.
        log.Information(LogCategory,
            $"Proposed {fixtures.Count} light fixture(s) from {placed.Count} placement(s). " +
            "Every one of them is a candidate for review, not a light the level declared.");

        return fixtures;
    }

    /// <summary>
    /// One mesh instance: its geometry, its placement and the texture each
    /// material slot draws.
    /// </summary>
    /// <remarks>
    /// Positions here go through <see cref="Orientation"/> and
    /// <see cref="Position"/> alone.
    /// </remarks>
    public readonly record struct PlacedMesh(
        MeshGeometry Geometry,
        Vector3d Position,
        Matrix3f Orientation,
        Func<int, string?> TextureForSlot);

    /// <summary>
    /// An emissive polygon reduced to its three world-space corners and the
    /// texture that makes it emit.
    /// </summary>
    private readonly record struct Triangle(string Texture, Vector3d A, Vector3d B, Vector3d C, int Mesh = -1)
    {
        public Vector3d Centroid => new((A.X + B.X + C.X) / 3.0, (A.Y + B.Y + C.Y) / 3.0, (A.Z + B.Z + C.Z) / 3.0);

        /// <summary>Surface area of the triangle.</summary>
        public double Area => 0.5 * Vector3d.Cross(B - A, C - A).Length;
    }

    private static void Gather(in PlacedMesh mesh, int meshIndex, HashSet<string> emitters, List<Triangle> into)
    {
        if (mesh.Geometry is null || mesh.TextureForSlot is null)
        {
            return;
        }

        var vertices = mesh.Geometry.Vertices;
        var indices = mesh.Geometry.Indices;

        foreach (var subset in mesh.Geometry.Subsets)
        {
            // Subsets too small for one triangle, or without a material, have no texture to test.
            if (subset.IndexCount < 3 || !subset.HasMaterial)
            {
                continue;
            }

            var texture = mesh.TextureForSlot(subset.MaterialSlot);
            if (texture is null || !emitters.Contains(texture))
            {
                continue;
            }

            // The subset's index range is clamped to the index buffer. A negative offset starts at
            // 0, and an overrun stops at the buffer's end.
            var first = Math.Max(subset.IndexOffset, 0);
            var end = Math.Min(subset.IndexOffset + subset.IndexCount, indices.Length);

            // Triangle lists only.
            for (var i = first; i + 2 < end; i += 3)
            {
                var ia = indices[i];
                var ib = indices[i + 1];
                var ic = indices[i + 2];
                // A triangle that names a vertex past the vertex array is skipped, not thrown on.
                if (ia >= vertices.Length || ib >= vertices.Length || ic >= vertices.Length)
                {
                    continue;
                }

                into.Add(new Triangle(
                    texture,
                    ToWorld(vertices[ia].Position, in mesh),
                    ToWorld(vertices[ib].Position, in mesh),
                    ToWorld(vertices[ic].Position, in mesh),
                    meshIndex));
            }
        }
    }

    /// <summary>
    /// Local-to-world through the placement's own transform.
    /// </summary>
    /// <remarks>
    /// The forward rotation is the transpose of the placement's orientation.
    /// </remarks>
    private static Vector3d ToWorld(Vector3f local, in PlacedMesh mesh)
    {
        // The placement's orientation is applied transposed to get local-to-world, then the
        // position is added.
        var offset = mesh.Orientation.Transposed().Transform(new Vector3d(local.X, local.Y, local.Z));
        return new Vector3d(
            mesh.Position.X + offset.X,
            mesh.Position.Y + offset.Y,
            mesh.Position.Z + offset.Z);
    }

    /// <summary>
    /// Connected components: triangles within <paramref name="clusterDistance"/>
    /// of one another end up in the same component.
    /// </summary>
    /// <remarks>
    /// Union-find over a grid keyed by the cluster distance, so the work is
    /// near-linear rather than quadratic in the triangle count.
    /// </remarks>
    private static List<List<int>> Cluster(List<Triangle> triangles, float clusterDistance)
    {
        var count = triangles.Count;
        var parent = new int[count];
        var centroids = new Vector3d[count];

        for (var i = 0; i < count; i++)
        {
            parent[i] = i;
            centroids[i] = triangles[i].Centroid;
        }

        // Neighbouring cells, so the scan is linear rather than quadratic in
        // the triangle count. Distances are measured between centroids, not
        // between triangles.
        double cell = clusterDistance;
        // The cell size equals the reach. Any two centroids within reach therefore lie in the same
        // or adjacent cells, so the 3×3×3 scan misses no pair.
        double reach = clusterDistance;
        var reachSquared = reach * reach;
        var grid = new Dictionary<(int X, int Y, int Z), List<int>>();

        // Each triangle is compared only with triangles already in the grid, and is inserted after
        // its scan. Every pair is tested exactly once.
        for (var i = 0; i < count; i++)
        {
            var centroid = centroids[i];
            var (cx, cy, cz) = ((int)Math.Floor(centroid.X / cell), (int)Math.Floor(centroid.Y / cell), (int)Math.Floor(centroid.Z / cell));

            for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var neighbours))
                {
                    continue;
                }

                foreach (var other in neighbours)
                {
                    if (Vector3d.DistanceSquared(centroid, centroids[other]) <= reachSquared)
                    {
                        Union(parent, i, other);
                    }
                }
            }

            if (!grid.TryGetValue((cx, cy, cz), out var cell_))
            {
                cell_ = new List<int>();
                grid[(cx, cy, cz)] = cell_;
            }

            cell_.Add(i);
        }

        var byRoot = new Dictionary<int, int>();
        var clusters = new List<List<int>>();

        // Clusters come out ordered by their lowest triangle index, and members keep ascending
        // order.
        for (var i = 0; i < count; i++)
        {
            var root = Find(parent, i);
            if (!byRoot.TryGetValue(root, out var slot))
            {
                slot = clusters.Count;
                byRoot[root] = slot;
                clusters.Add(new List<int>());
            }

            clusters[slot].Add(i);
        }

        return clusters;
    }

    private static LightFixture Describe(
        List<Triangle> triangles,
        List<int> cluster,
        Func<string, Vector3f>? colour,
        float radiusScale)
    {
        double area = 0;
        var weighted = default(Vector3d);
        var plain = default(Vector3d);

        foreach (var index in cluster)
        {
            var triangle = triangles[index];
            var a = triangle.Area;
            var centroid = triangle.Centroid;

            area += a;
            weighted += centroid * a;
            plain += centroid;
        }

        // The position is the emitting area's own centre, area-weighted. An
        // unweighted mean would pull the light toward densely split areas.
        var position = area > 0
            ? weighted * (1.0 / area)
            : plain * (1.0 / cluster.Count);

        double extent = 0;
        var seen = new List<(string Texture, double Area, int Count)>();
        var normal = default(Vector3d);
        double coveredArea = 0;

        foreach (var index in cluster)
        {
            var triangle = triangles[index];
            // Squared distances are compared until the single square root below. Extent is the
            // distance from the centre to the farthest corner.
            extent = Math.Max(extent, Vector3d.DistanceSquared(position, triangle.A));
            extent = Math.Max(extent, Vector3d.DistanceSquared(position, triangle.B));
            extent = Math.Max(extent, Vector3d.DistanceSquared(position, triangle.C));
            Accumulate(seen, triangle.Texture, triangle.Area);

            // Summed as a vector, so several coplanar triangles reinforce
            // each other while an opposing pair cancels.
            var triangleNormal = Vector3d.Cross(triangle.B - triangle.A, triangle.C - triangle.A);
            normal += triangleNormal;
            coveredArea += triangleNormal.Length;
        }

        extent = Math.Sqrt(extent);
        var dominant = Dominant(seen);

        // Without a colour callback the fixture is white. Negative channels from a callback are
        // clamped to zero.
        var colourValue = NonNegative(colour?.Invoke(dominant) ?? new Vector3f(1f, 1f, 1f));
        var facing = Facing(normal, coveredArea);
        // EmittingRect receives either a unit vector or a zero vector from Facing.
        var (direction, width, height) = EmittingRect(triangles, cluster, position, facing);
        // Radius starts at 0 because it depends on the fixture's Luminance, which is only
        // available once the fixture exists.
        var fixture = new LightFixture(
            dominant,
            position,
            0f,
            colourValue,
            (float)area,
            (float)extent,
            cluster.Count,
            facing,
            direction,
            width,
            height);

        // Extent times sqrt(luminance): reach grows with how bright the
        // fixture is, not linearly.
        var radius = (float)extent * radiusScale * MathF.Sqrt(MathF.Max(fixture.Luminance, 0f));

        // The floor also applies when radiusScale is 0.
        return fixture with { Radius = MathF.Max(radius, MinimumRadius) };
    }

    /// <summary>
    /// The plane the fixture opens along, and its true extent within it.
    /// </summary>
    /// <remarks>
    /// A lamp is a rectangle of light, and its two spans need not be equal.
    /// Measuring the extent from the bounding sphere would round both up to
    /// its radius. The axis is fitted on the fixture's own plane rather than
    /// on world axes, from the area-weighted second moments of the corners
    /// about their own mean; the longer span is reported as the width.
    /// </remarks>
    private static (Vector3f Direction, float Width, float Height) EmittingRect(
        List<Triangle> triangles, List<int> cluster, Vector3d centre, Vector3f facing)
    {
        var length = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y + facing.Z * facing.Z);
        // Facing returns either a unit vector or zero, so this threshold separates them. An
        // omnidirectional fixture reports no plane and zero spans.
        if (length < 0.5)
        {
            return (default(Vector3f), 0f, 0f);
        }

        var normal = new Vector3d(facing.X, facing.Y, facing.Z) * (1.0 / length);

        // Two axes spanning the plane the fixture opens along. The cross
        // product comes from a world axis that is not nearly parallel to the
        // normal, so it can never collapse to zero.
        var seed = Math.Abs(normal.Z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        var uAxis = Vector3d.Cross(normal, seed);
        uAxis *= 1.0 / uAxis.Length;
        // Normal and uAxis are unit and orthogonal, so vAxis is unit too without renormalizing.
        var vAxis = Vector3d.Cross(normal, uAxis);

        double total = 0, su = 0, sv = 0, suu = 0, svv = 0, suv = 0;
        foreach (var index in cluster)
        {
            var t = triangles[index];
            // Each triangle's area is split equally over its three corners, so large triangles
            // weigh more in the moments.
            var a = t.Area / 3.0;
            foreach (var point in new[] { t.A, t.B, t.C })
            {
                var du = Vector3d.Dot(point - centre, uAxis);
                var dv = Vector3d.Dot(point - centre, vAxis);
                total += a; su += a * du; sv += a * dv; suu += a * du * du; svv += a * dv * dv; suv += a * du * dv;
            }
        }

        // Principal axis of the second moments about the spread's own mean.
        var uAxisOut = uAxis;
        if (total > 0)
        {
            var mu = su / total;
            var mv = sv / total;
            var varU = suu / total - mu * mu;
            var varV = svv / total - mv * mv;
            var covUV = suv / total - mu * mv;
            // Angle of the principal axis of the 2×2 covariance, measured from uAxis. With covUV =
            // 0 and varU > varV the angle is 0, so uAxis is kept. With varU = varV and covUV > 0
            // the angle is 45°, the diagonal.
            var angle = 0.5 * Math.Atan2(2.0 * covUV, varU - varV);
            uAxisOut = uAxis * Math.Cos(angle) + vAxis * Math.Sin(angle);
        }

        // The axis perpendicular to the fitted one, still within the fixture's plane.
        var mAxis = Vector3d.Cross(normal, uAxisOut);

        // The true rectangle: two spans, no squaring.
        double width = 0, height = 0;
        // Spans are half-widths: the farthest corner from the centre along each axis, not the full
        // edge length.
        foreach (var index in cluster)
        {
            var t = triangles[index];
            foreach (var point in new[] { t.A, t.B, t.C })
            {
                width = Math.Max(width, Math.Abs(Vector3d.Dot(point - centre, uAxisOut)));
                height = Math.Max(height, Math.Abs(Vector3d.Dot(point - centre, mAxis)));
            }
        }

        // The longer span always ends up as width, with the direction along it.
        if (height > width)
        {
            (width, height) = (height, width);
            uAxisOut = mAxis;
        }

        return (
            new Vector3f((float)uAxisOut.X, (float)uAxisOut.Y, (float)uAxisOut.Z),
            (float)Math.Max(width, 0.02),
            (float)Math.Max(height, 0.02));
    }

    /// <summary>
    /// Axis a directional light should follow, or none when there is no
    /// answer to give.
    /// </summary>
    /// <remarks>
    /// The mean normal over the fixture's own emitters. Normals pointing up
    /// are folded into the downward half-space.
    /// </remarks>
    private static Vector3f Facing(Vector3d summed, double totalArea)
    {
        var length = summed.Length;

        // Coplanar normals reinforce and differently tilted ones cancel
        // toward zero. A fixture whose emitters are not roughly coplanar has
        // no single aim, so it stays omnidirectional.
        if (totalArea <= 0 || length <= 0 || length / totalArea < 0.66)
        {
            return default(Vector3f);
        }

        var facing = summed * (1.0 / length);

        // Any normal with positive Z is negated, so a returned facing never points up. For
        // example, (0, 0, 1) becomes (0, 0, -1).
        if (facing.Z > 0)
        {
            facing = new Vector3d(-facing.X, -facing.Y, -facing.Z);
        }

        return new Vector3f((float)facing.X, (float)facing.Y, (float)facing.Z);
    }

    private static string Dominant(List<(string Texture, double Area, int Count)> byTexture)
    {
        // A cluster always has at least one triangle, so the list has at least one entry.
        var best = byTexture[0].Texture;
        var bestArea = byTexture[0].Area;
        var bestCount = byTexture[0].Count;

        foreach (var (texture, area, count) in byTexture)
        {
            // Most emissive area, then most polygons. On a full tie the
            // first seen stays, so the result is deterministic.
            if (area > bestArea || (area == bestArea && count > bestCount))
            {
                best = texture;
                bestArea = area;
                bestCount = count;
            }
        }

        return best;
    }

    private static void Accumulate(List<(string Texture, double Area, int Count)> byTexture, string texture, double area)
    {
        for (var i = 0; i < byTexture.Count; i++)
        {
            // Texture names are merged ignoring case, matching the emitter set. The first spelling
            // seen is the one kept.
            if (string.Equals(byTexture[i].Texture, texture, StringComparison.OrdinalIgnoreCase))
            {
                byTexture[i] = (byTexture[i].Texture, byTexture[i].Area + area, byTexture[i].Count + 1);
                return;
            }
        }

        byTexture.Add((texture, area, 1));
    }

    private static Vector3f NonNegative(Vector3f colour)
    {
        return new Vector3f(MathF.Max(colour.X, 0f), MathF.Max(colour.Y, 0f), MathF.Max(colour.Z, 0f));
    }

    /// <summary>
    /// Proposals in scan order: brightest first, then by position.
    /// </summary>
    internal static int Compare(LightFixture left, LightFixture right)
    {
        // Intensity is compared right to left, so brighter fixtures sort first. Ties fall back to
        // position so the order is stable.
        var byIntensity = right.Intensity.CompareTo(left.Intensity);
        if (byIntensity != 0)
        {
            return byIntensity;
        }

        var byX = left.Position.X.CompareTo(right.Position.X);
        if (byX != 0)
        {
            return byX;
        }

        var byY = left.Position.Y.CompareTo(right.Position.Y);
        return byY != 0 ? byY : left.Position.Z.CompareTo(right.Position.Z);
    }

    private static int Find(int[] parent, int index)
    {
        while (parent[index] != index)
        {
            // Each visited node is pointed at its grandparent, which shortens later Find calls.
            parent[index] = parent[parent[index]]; // Path halving.
            index = parent[index];
        }

        return index;
    }

    private static void Union(int[] parent, int left, int right)
    {
        var a = Find(parent, left);
        var b = Find(parent, right);
        if (a == b)
        {
            return;
        }

        // Lower root wins so the result does not depend on grid order.
        if (a < b)
        {
            parent[b] = a;
        }
        else
        {
            parent[a] = b;
        }
    }

    /// <summary>
    /// Where a fixture's light is bolted to, so it can face away from that
    /// surface.
    /// </summary>
    private sealed class MountFinder
    {
        private const double Clearance = 0.1;

        private readonly List<PlacedMesh> meshes;
        private readonly (Vector3d Min, Vector3d Max)?[] bounds;

        public MountFinder(List<PlacedMesh> meshes)
        {
            this.meshes = meshes;
            this.bounds = new (Vector3d, Vector3d)?[this.meshes.Count];
        }

        /// <summary>
        /// The outward direction from the nearest surface the fixture is
        /// bolted to, when that read is reliable, and otherwise nothing.
        /// </summary>
        /// <remarks>
        /// Nothing when the nearest surface lies below the fixture: that is
        /// the ground it hangs over. Nothing, too, when no other mesh's
        /// surface is within the fixture's extent plus a small clearance.
        /// </remarks>
        public Vector3f? Facing(in LightFixture fixture, List<Triangle> triangles, List<int> cluster)
        {
            var own = new HashSet<int>();
            foreach (var index in cluster)
            {
                // Meshes that carry any of this cluster's emitters are excluded, so a lamp is
                // never mounted on its own housing.
                own.Add(triangles[index].Mesh);
            }

            var point = fixture.Position;
            // Only surfaces within the fixture's own extent plus Clearance count as a mount. A
            // fixture 0.4 in extent searches 0.5.
            double reach = fixture.Extent + Clearance;
            double reduced = reach * reach;
            var normal = default(Vector3d);
            var found = false;

            for (var m = 0; m < this.meshes.Count; m++)
            {
                // A fixture's own meshes are excluded whole, not face by
                // face.
                if (own.Contains(m) || !this.Near(m, point, reach))
                {
                    continue;
                }

                var placed = this.meshes[m];
                var vertices = placed.Geometry.Vertices;
                var indices = placed.Geometry.Indices;

                for (var i = 0; i + 2 < indices.Length; i += 3)
                {
                    var a = indices[i];
                    var b = indices[i + 1];
                    var c = indices[i + 2];

                    if (a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
                    {
                        continue;
                    }

                    var corner = CollisionTriangle.ClosestPoint(
                        point,
                        LightFixtureExtractor.ToWorld(vertices[a].Position, in placed),
                        LightFixtureExtractor.ToWorld(vertices[b].Position, in placed),
                        LightFixtureExtractor.ToWorld(vertices[c].Position, in placed));

                    var distance = Vector3d.DistanceSquared(point, corner);
                    // Surfaces that touch the fixture centre exactly are skipped, because no
                    // direction away from them can be formed. Each hit shrinks the search radius,
                    // so the closest point found last is the nearest one.
                    if (distance < reduced && distance > 1e-8)
                    {
                        reduced = distance;
                        normal = corner;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                return null;
            }

            // "normal" holds the closest surface point, not a normal. The direction runs from that
            // point to the fixture.
            var away = (point - normal).Normalized();

            // A surface below the fixture is the support under it, not its
            // mounting face, and declining means "no opinion" rather than
            // "omni".
            if (away.Z > 0.5)
            {
                return null;
            }

            return new Vector3f((float)away.X, (float)away.Y, (float)away.Z);
        }

        private bool Near(int index, Vector3d point, double reach)
        {
            // Bounds are computed on first use and cached per mesh. Meshes never tested are never
            // transformed.
            var box = this.bounds[index] ??= this.Bound(index);
            return point.X >= box.Min.X - reach && point.X <= box.Max.X + reach
                && point.Y >= box.Min.Y - reach && point.Y <= box.Max.Y + reach
                && point.Z >= box.Min.Z - reach && point.Z <= box.Max.Z + reach;
        }

        private (Vector3d Min, Vector3d Max) Bound(int index)
        {
            var placed = this.meshes[index];
            // A mesh with no vertices keeps min above max, so Near is always false for it.
            var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);

            foreach (var vertex in placed.Geometry.Vertices)
            {
                var world = LightFixtureExtractor.ToWorld(vertex.Position, in placed);
                min = new Vector3d(Math.Min(min.X, world.X), Math.Min(min.Y, world.Y), Math.Min(min.Z, world.Z));
                max = new Vector3d(Math.Max(max.X, world.X), Math.Max(max.Y, world.Y), Math.Max(max.Z, world.Z));
            }

            return (min, max);
        }
    }
}
