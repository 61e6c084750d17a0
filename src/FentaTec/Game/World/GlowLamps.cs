using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The light the world carries in its own models. A <c>.mef</c> model may carry glow points
/// (<see cref="MefGlow"/>). Each one becomes a light fixture placed in the world, and the
/// sub-meshes that sit around a glow point become lit bulb surfaces.
/// </summary>
public static class GlowLamps
{
    /// <summary>A light smaller than this lights nothing — a speck of the game's fixed-point rounding.</summary>
    public const float MinimumLightRadius = 0.1f;

    /// <summary>The largest a glow is read as, in metres — a light source, however large the model bills it.</summary>
    public const float MaximumSourceRadius = 0.3f;

    /// <summary>The largest glow radius that counts towards how far a light reaches.</summary>
    public const float MaximumReachRadius = 2f;

    /// <summary>The largest span a lighting fitting is built to; a larger body is architecture, not a lamp.</summary>
    public const float MaximumFittingSpan = 3f;

    /// <summary>The gap held between a fitting's body and the light hung below it (<see cref="Result.Twin"/>).</summary>
    public const float HangClearance = 0.05f;

    /// <summary>The smallest distance from a glow within which a sub-mesh's every vertex counts as the bulb it lights (<see cref="IsGlass"/>).</summary>
    public const float MinimumGlassReach = 0.15f;

    /// <summary>The ceiling on that distance (<see cref="IsGlass"/>).</summary>
    public const float MaximumGlassReach = 0.5f;

    /// <summary>
    /// How close the averaged directions from the nearby mesh to a glow come to all pointing
    /// one way (the mean length of unit vectors) for <see cref="Facing"/> to call the light
    /// one-sided.
    /// </summary>
    public const float MinimumSidedness = 0.5f;

    /// <summary>The smallest radius of the ball of mesh a glow's direction is averaged over.</summary>
    public const float FacingReach = 1f;

    private const string LogCategory = "Emissive";

    /// <summary>
    /// Turns every glow point placed in <paramref name="scene"/> into a light fixture, and
    /// finds the sub-meshes that sit around those glow points as lit bulbs.
    /// </summary>
    /// <param name="scene">the scene just loaded; nothing in it is changed</param>
    /// <param name="resources">the disc, for the brightness of each emitting texture</param>
    /// <param name="named">the lamp readings of <c>MEFNAME.DAT</c>, or <c>null</c> to read none of it</param>
    /// <param name="logger">where the audit line goes; the null logger when none is given</param>
    /// <remarks>
    /// A placement whose model carries no glow point, or that is named but not as a lamp, is
    /// left out. A placement carrying its own bent geometry contributes nothing (a bend's glow
    /// points sit in spline space). A named placement gives fixtures but no lit sub-meshes.
    /// </remarks>
    public static Result Propose(
        WorldScene scene,
        ResourceRegistry resources,
        IReadOnlyList<LampManifest.Entry>? named = null,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(resources);
        logger ??= NullLogger.Instance;

        // Model units are 4096 to the metre. The same scale must be used here and in Skinned, or
        // the glass and fitting tests would measure in different units.
        const float metres = 1f / 4096f;
        var byModel = new Dictionary<string, LampManifest.Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in named ?? Array.Empty<LampManifest.Entry>())
        {
            // With a duplicate model name in the manifest, the later entry wins.
            byModel[entry.Model] = entry;
        }

        var models = new Dictionary<MefModel, Glow[]>();
        var geometries = new Dictionary<MefModel, MeshGeometry?>();
        var brightness = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var tested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fixtures = new List<LightFixture>();
        var subMeshes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var textures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blooms = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        var bent = 0;
        foreach (var placement in scene.Placements)
        {
            // Glows and built meshes are cached per model, so a model placed many times is read
            // and built only once. Skinned reuses both caches.
            if (!models.TryGetValue(placement.Model, out var glows))
            {
                glows = Read(placement.Model, metres);
                models[placement.Model] = glows;
            }

            if (glows.Length == 0)
            {
                continue;
            }

            var isNamed = byModel.TryGetValue(placement.Instance.Name, out var entry);
            // A model named in the manifest but not as a lamp gives no fixtures, even if it
            // carries glow points.
            if (isNamed && !entry!.IsLamp)
            {
                continue;
            }

            if (placement.BentGeometry is not null)
            {
                // A bend's glow points sit in spline space.
                bent += glows.Length;
                continue;
            }

            if (!geometries.TryGetValue(placement.Model, out var geometry))
            {
                geometry = MefMeshBuilder.Build(placement.Model, metres);
                geometries[placement.Model] = geometry;
            }

            // The transpose of the orientation is used to turn model space into world space, both
            // for glow positions and for facing directions.
            var drawn = placement.Orientation.Transposed();
            foreach (var glow in glows)
            {
                if (glow.Radius < MinimumLightRadius || Luminance(glow.Colour) <= 0f)
                {
                    skipped++;
                    continue;
                }

                fixtures.Add(Describe(glow, geometry, drawn, placement));
            }

            // A named placement stops here, after its fixtures are added: named lamps never give
            // lit sub-meshes, and Skinned skips them too.
            if (geometry is null || isNamed)
            {
                continue;
            }

            foreach (var subset in geometry.Subsets)
            {
                if (subset.IndexCount < 3 || !subset.HasMaterial
                    || !placement.Pack.TryGetTextureName(placement.Instance, subset.MaterialSlot, out var texture)
                    || texture.Length == 0)
                {
                    continue;
                }

                // Keyed by instance name and material slot, so the first placement to reach a key
                // decides it for every other placement sharing that name. The same set is passed
                // to Skinned, so a sub-mesh already judged here is not judged again there.
                var key = LampDetector.Lamps.Key(placement.Instance.Name, subset.MaterialSlot);
                if (!tested.Add(key) || !IsGlass(geometry, subset.MaterialSlot, glows))
                {
                    // Read once per model sub-mesh, or not a bulb around one of the glows.
                    continue;
                }

                if (!brightness.TryGetValue(texture, out var bloom))
                {
                    bloom = LampDetector.Brightness(texture, resources);
                    brightness[texture] = bloom;
                }

                // Textures at or below 0.4 brightness are not treated as emitting. Skinned uses
                // the same threshold.
                if (bloom <= 0.4f)
                {
                    continue;
                }

                subMeshes[key] = LampDetector.Strength(bloom, 3f);
                textures.Add(texture);

                // The bloom is the largest glow radius of the whole model, not of the glow nearest
                // the sub-mesh. Blooms keeps the largest value seen across all placements that
                // wear the texture.
                var reach = 0f;
                foreach (var glow in glows)
                {
                    reach = MathF.Max(reach, glow.Radius);
                }

                blooms[texture] = blooms.TryGetValue(texture, out var known) ? MathF.Max(known, reach) : reach;
            }
        }

        // Nothing found at all returns the shared empty result, not a new one.
        if (fixtures.Count == 0 && subMeshes.Count == 0)
        {
            return Result.None;
        }

        // Sorted so the order does not depend on the order placements were loaded in.
        fixtures.Sort(LightFixtureExtractor.Compare);

        var skinned = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var skinnedTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (textures.Count > 0)
        {
            // Skinning only spreads textures already proven as bulbs here, so it is skipped when
            // none were found.
            Skinned(scene, textures, byModel, models, geometries, brightness, resources, tested, skinned, skinnedTextures);
        }

        logger.Information(LogCategory,
            $"Glows: {fixtures.Count} light(s) and {subMeshes.Count} lit sub-mesh(es) from the models' own glows" +
            (skinned.Count > 0 ? $"; {skinned.Count} more sub-mesh(es) skinned and sized like them" : string.Empty) +
            (skipped > 0 ? $"; {skipped} too small to light anything" : string.Empty) +
            (bent > 0 ? $"; {bent} on bent spline segments left out" : string.Empty) +
            ".");

        return new Result(fixtures, subMeshes, textures, skinned, skinnedTextures, blooms);
    }

    /// <summary>
    /// Lights the sub-meshes of models without glow points that wear one of the lit bulb
    /// textures in <paramref name="glass"/>, when the sub-mesh is the size of a fitting.
    /// </summary>
    private static void Skinned(
        WorldScene scene,
        HashSet<string> glass,
        Dictionary<string, LampManifest.Entry> byModel,
        Dictionary<MefModel, Glow[]> glowsOf,
        Dictionary<MefModel, MeshGeometry?> built,
        Dictionary<string, float> brightness,
        ResourceRegistry resources,
        HashSet<string> tested,
        Dictionary<string, float> skinned,
        HashSet<string> skinnedTextures)
    {
        const float metres = 1f / 4096f;
        foreach (var placement in scene.Placements)
        {
            // Only placements whose model Propose already read, and found to have no glows, are
            // looked at. A model first seen here therefore can never be skinned.
            if (placement.BentGeometry is not null
                || byModel.ContainsKey(placement.Instance.Name)
                || !glowsOf.TryGetValue(placement.Model, out var glows)
                || glows.Length != 0)
            {
                continue;
            }

            if (!built.TryGetValue(placement.Model, out var geometry))
            {
                geometry = MefMeshBuilder.Build(placement.Model, metres);
                built[placement.Model] = geometry;
            }

            if (geometry is null)
            {
                continue;
            }

            foreach (var subset in geometry.Subsets)
            {
                if (subset.IndexCount < 3 || !subset.HasMaterial
                    || !placement.Pack.TryGetTextureName(placement.Instance, subset.MaterialSlot, out var texture)
                    || !glass.Contains(texture))
                {
                    continue;
                }

                var key = LampDetector.Lamps.Key(placement.Instance.Name, subset.MaterialSlot);
                // There is no glow to measure against, so size alone decides: a sub-mesh wearing
                // bulb glass across a wall is left unlit.
                if (!tested.Add(key) || !IsFittingSized(geometry, subset.MaterialSlot))
                {
                    continue;
                }

                if (!brightness.TryGetValue(texture, out var bloom))
                {
                    bloom = LampDetector.Brightness(texture, resources);
                    brightness[texture] = bloom;
                }

                if (bloom <= 0.4f)
                {
                    continue;
                }

                skinned[key] = LampDetector.Strength(bloom, 3f);
                skinnedTextures.Add(texture);
            }
        }
    }

    /// <summary>
    /// Whether every connected piece of the sub-mesh at <paramref name="slot"/> stays within
    /// <see cref="MaximumFittingSpan"/> along each axis.
    /// </summary>
    private static bool IsFittingSized(MeshGeometry geometry, int slot)
    {
        var vertices = geometry.Vertices;
        var faces = geometry.Indices;
        var writer = new Dictionary<int, int>();
        int Find(int index)
        {
            var node = index;
            while (writer[node] != node)
            {
                writer[node] = writer[writer[node]];
                node = writer[node];
            }

            return node;
        }

        foreach (var subset in geometry.Subsets)
        {
            if (subset.MaterialSlot != slot)
            {
                continue;
            }

            var start = Math.Max(subset.IndexOffset, 0);
            var end = Math.Min(subset.IndexOffset + subset.IndexCount, faces.Length);
            for (var index = start; index + 2 < end; index += 3)
            {
                var a = faces[index];
                var b = faces[index + 1];
                var c = faces[index + 2];
                // An index past the vertex array makes the sub-mesh fail outright rather than
                // being skipped, so broken geometry is never lit.
                if (a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
                {
                    return false;
                }

                writer.TryAdd(a, a);
                writer.TryAdd(b, b);
                writer.TryAdd(c, c);
                // Joins the three corners of the triangle into one piece. Whole triangles are
                // read, so a trailing index count that is not a multiple of three drops the last
                // partial face.
                writer[Find(b)] = Find(a);
                writer[Find(c)] = Find(a);
            }
        }

        if (writer.Count == 0)
        {
            return false;
        }

        var bounds = new Dictionary<int, (Vector3f Low, Vector3f High)>();
        // Copies the keys before looping, because Find rewrites the parent entries of the
        // dictionary it walks.
        foreach (var vertex in writer.Keys.ToArray())
        {
            var point = vertices[vertex].Position;
            var piece = Find(vertex);
            bounds[piece] = bounds.TryGetValue(piece, out var span)
                ? (
                    new Vector3f(MathF.Min(span.Low.X, point.X), MathF.Min(span.Low.Y, point.Y), MathF.Min(span.Low.Z, point.Z)),
                    new Vector3f(MathF.Max(span.High.X, point.X), MathF.Max(span.High.Y, point.Y), MathF.Max(span.High.Z, point.Z)))
                : (point, point);
        }

        foreach (var span in bounds.Values)
        {
            var low = span.Low;
            var high = span.High;
            // The largest axis extent of one connected piece. A shade 0.4 wide and 3.5 tall fails,
            // because each piece is judged on its own longest side.
            var extent = MathF.Max(high.X - low.X, MathF.Max(high.Y - low.Y, high.Z - low.Z));
            if (extent > MaximumFittingSpan)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The glow points of <paramref name="model"/> in metres, or none at all.
    /// </summary>
    private static Glow[] Read(MefModel model, float metres)
    {
        var points = model.Glows;
        if (points.Count == 0)
        {
            return [];
        }

        var lighting = new Glow[points.Count];
        for (var index = 0; index < lighting.Length; index++)
        {
            var point = points[index];
            lighting[index] = new Glow(
                new(point.Position.X * metres, point.Position.Y * metres, point.Position.Z * metres),
                MathF.Abs(point.Radius) * metres,
                new(Math.Clamp(point.Colour.X, 0f, 1f), Math.Clamp(point.Colour.Y, 0f, 1f), Math.Clamp(point.Colour.Z, 0f, 1f)));
        }

        return lighting;
    }

    /// <summary>
    /// The fixture a glow point of <paramref name="placement"/> becomes: placed in the world,
    /// its size capped at <see cref="MaximumSourceRadius"/>, pointing where the surrounding
    /// mesh says it faces (if it faces one way at all).
    /// </summary>
    private static LightFixture Describe(in Glow glow, MeshGeometry? geometry, in Matrix3f drawn, WorldPlacement placement)
    {
        var local = drawn.Transform(new Vector3d(glow.Position.X, glow.Position.Y, glow.Position.Z));
        var position = new Vector3d(placement.Position.X + local.X, placement.Position.Y + local.Y, placement.Position.Z + local.Z);
        // The area uses the capped radius, so a 2 m billed glow lights like a 0.3 m source (area ≈
        // 0.283 m²), while its reach below still uses up to 2 m.
        var radius = MathF.Min(glow.Radius, MaximumSourceRadius);
        var area = MathF.PI * radius * radius;
        var facing = geometry is not null ? Facing(glow, geometry) : default;
        var direction = default(Vector3f);
        // The facing is either zero or unit length, so this test only separates "no direction"
        // from "one direction".
        if (facing.X * facing.X + facing.Y * facing.Y + facing.Z * facing.Z > 0.25f)
        {
            var turned = drawn.Transform(new Vector3d(facing.X, facing.Y, facing.Z));
            direction = new Vector3f((float)turned.X, (float)turned.Y, (float)turned.Z);
        }

        var fixture = new LightFixture("glow:" + placement.Instance.Name, position, 0f, Hue(glow.Colour), area, radius, 0,
            direction, default(Vector3f), 0f, 0f);
        // Reach grows with the glow's uncapped size, limited to MaximumReachRadius, and with the
        // square root of brightness. A 1 m glow at luminance 0.25 reaches 1 × 12 × 0.5 = 6 m. The
        // floor of 2 m keeps dim or tiny lights from vanishing.
        var reach = MathF.Min(glow.Radius, MaximumReachRadius) * 12f * MathF.Sqrt(MathF.Max(fixture.Luminance, 0f));
        return fixture with { Radius = MathF.Max(reach, 2f) };
    }

    /// <summary>
    /// The direction from the mesh around <paramref name="glow"/> towards it, or zero when the
    /// nearby mesh does not lie mostly on one side (<see cref="MinimumSidedness"/>).
    /// </summary>
    private static Vector3f Facing(in Glow glow, MeshGeometry geometry)
    {
        double x = 0d;
        double y = 0d;
        double z = 0d;
        var count = 0;
        var reach = MathF.Max(glow.Radius, FacingReach);
        var reachSquared = reach * reach;
        foreach (var vertex in geometry.Vertices)
        {
            var dx = glow.Position.X - vertex.Position.X;
            var dy = glow.Position.Y - vertex.Position.Y;
            var dz = glow.Position.Z - vertex.Position.Z;
            var distanceSquared = dx * dx + dy * dy + dz * dz;
            // Vertices sitting on the glow itself are skipped, since they have no direction and
            // would divide by a near-zero distance.
            if (distanceSquared > reachSquared || distanceSquared < 1e-8f)
            {
                continue;
            }

            var distance = MathF.Sqrt(distanceSquared);
            x += dx / distance;
            y += dy / distance;
            z += dz / distance;
            count++;
        }

        if (count == 0)
        {
            return default;
        }

        // The mean length of the summed unit vectors: 1 when every nearby vertex lies on one side
        // of the glow, near 0 when they surround it. Four vertices all straight below give 1. Two
        // below and two above give 0.
        var sidedness = Math.Sqrt(x * x + y * y + z * z) / count;
        if (sidedness < MinimumSidedness)
        {
            return default;
        }

        // Divides by the sum's own length (sidedness × count), so the result is a unit vector.
        var scale = 1d / (sidedness * count);
        return new Vector3f((float)(x * scale), (float)(y * scale), (float)(z * scale));
    }

    /// <summary>
    /// Whether the sub-mesh at <paramref name="slot"/> has vertices, all of them near one of
    /// <paramref name="glows"/> (<see cref="IsNear"/>).
    /// </summary>
    private static bool IsGlass(MeshGeometry geometry, int slot, Glow[] glows)
    {
        var vertices = geometry.Vertices;
        var indices = geometry.Indices;
        var any = false;
        foreach (var subset in geometry.Subsets)
        {
            if (subset.MaterialSlot != slot)
            {
                continue;
            }

            var start = Math.Max(subset.IndexOffset, 0);
            var end = Math.Min(subset.IndexOffset + subset.IndexCount, indices.Length);
            for (var index = start; index < end; index++)
            {
                var vertex = indices[index];
                // One vertex away from every glow fails the whole sub-mesh. A slot with no indices
                // returns false through `any`.
                if (vertex >= vertices.Length || !IsNear(vertices[vertex].Position, glows))
                {
                    return false;
                }

                any = true;
            }
        }

        return any;
    }

    private static bool IsNear(Vector3f point, Glow[] glows)
    {
        foreach (var glow in glows)
        {
            // The glass radius follows the glow's size but is held between 0.15 and 0.5 m. A 0.05
            // m glow still claims glass within 0.15 m, and a 2 m glow claims only 0.5 m.
            var reach = Math.Clamp(glow.Radius, MinimumGlassReach, MaximumGlassReach);
            var dx = point.X - glow.Position.X;
            var dy = point.Y - glow.Position.Y;
            var dz = point.Z - glow.Position.Z;
            if (dx * dx + dy * dy + dz * dz <= reach * reach)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The colour scaled so its brightest channel is one.</summary>
    private static Vector3f Hue(Vector3f colour)
    {
        var peak = MathF.Max(colour.X, MathF.Max(colour.Y, colour.Z));
        // Written as a negated comparison so that a NaN peak also returns the colour unchanged
        // instead of dividing by it.
        if (!(peak > 0f))
        {
            return colour;
        }

        return new Vector3f(colour.X / peak, colour.Y / peak, colour.Z / peak);
    }

    private static float Luminance(Vector3f colour)
    {
        // Rec. 709 luma weights. A colour of pure blue at 1 gives 0.0722, which still counts as
        // lit.
        return 0.2126f * colour.X + 0.7152f * colour.Y + 0.0722f * colour.Z;
    }

    /// <summary>
    /// The result of <see cref="Propose"/>: the fixtures, the per-sub-mesh bulb strengths,
    /// the emissive textures behind them, the skinned sub-meshes and their textures, and each
    /// emissive texture's largest glow radius.
    /// </summary>
    /// <param name="Fixtures">The lights, sorted.</param>
    /// <param name="SubMeshes">The lit sub-meshes and their strengths.</param>
    /// <param name="Textures">The emissive textures behind <paramref name="SubMeshes"/>.</param>
    /// <param name="Skinned">Lit sub-meshes of models without glow points that wear one of <paramref name="Textures"/>.</param>
    /// <param name="SkinnedTextures">The textures behind <paramref name="Skinned"/>.</param>
    /// <param name="Blooms">The largest glow radius, in metres, behind each of <paramref name="Textures"/>.</param>
    public readonly record struct Result(IReadOnlyList<LightFixture> Fixtures,
        IReadOnlyDictionary<string, float> SubMeshes, IReadOnlySet<string> Textures,
        IReadOnlyDictionary<string, float> Skinned, IReadOnlySet<string> SkinnedTextures,
        IReadOnlyDictionary<string, float> Blooms)
    {
        /// <summary>Nothing to light — an outdoor map's environment, say.</summary>
        public static Result None { get; } = new(
            Array.Empty<LightFixture>(),
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// The light the ray tracer meets instead of <paramref name="fixture"/>: when its
        /// texture is also skinned, the fixture grown to that texture's bloom and, unless it
        /// is directional, hung <see cref="HangClearance"/> below its body pointing down.
        /// Falls back to the fixture itself otherwise.
        /// </summary>
        public LightFixture Twin(in LightFixture fixture)
        {
            // The null checks cover a default-constructed Result, whose collections are all null.
            if (Blooms is null || SkinnedTextures is null || !SkinnedTextures.Contains(fixture.Texture)
                || !Blooms.TryGetValue(fixture.Texture, out var reach))
            {
                return fixture;
            }

            var blind = fixture with
            {
                Area = MathF.Max(fixture.Area, MathF.PI *
                    MathF.Min(reach, MaximumSourceRadius) * MathF.Min(reach, MaximumSourceRadius)),
            };
            var radius = MathF.Min(reach, MaximumReachRadius) * 12f * MathF.Sqrt(MathF.Max(blind.Luminance, 0f));
            blind = blind with { Radius = MathF.Max(blind.Radius, radius) };
            if (blind.IsDirectional)
            {
                return blind;
            }

            // Non-directional twins move below the body by its extent plus the clearance, so a ray
            // traced from the light does not start inside the fitting's own mesh.
            return blind with
            {
                Position = blind.Position with { Z = blind.Position.Z - blind.Extent - HangClearance },
                Direction = new Vector3f(0f, 0f, -1f),
            };
        }
    }

    private readonly record struct Glow(Vector3f Position, float Radius, Vector3f Colour);
}
