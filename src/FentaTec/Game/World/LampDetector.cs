using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>Finds which sub-meshes of a world draw a lit lamp.</summary>
/// <remarks>
/// <para>
/// A lamp is a sub-mesh of a LIGHT/LAMP model whose texture is <em>bright and white</em> (a lit bulb or lamp glass) AND
/// whose geometry is <em>small</em> and raised off the ground. A wall, floor or roof run is many metres in at least two
/// dimensions.
/// </para>
/// <para>
/// Entries from a <see cref="LampManifest"/> settle their names in full and override the automatic judgement.
/// </para>
/// </remarks>
public static class LampDetector
{
    /// <summary>Above this mean height over the ground the sub-mesh counts as raised.</summary>
    public const double MinimumHeight = 1.2;

    /// <summary>At or above this extent in x or y the sub-mesh is a wall, floor, roof or table run, which no fixture is.</summary>
    public const double MaximumWidth = 3.0;

    /// <summary>At or above this extent along z the sub-mesh is too tall for a fixture head.</summary>
    public const double MaximumThickness = 1.0;

    /// <summary>
    /// A sub-mesh that is not mostly horizontal must have every extent below this size to count as
    /// compact.
    /// </summary>
    public const double MaximumCompactSize = 0.60;
    /// <summary>
    /// A sub-mesh that is not mostly horizontal must have every extent above this size, so flat
    /// cards are not read as compact.
    /// </summary>
    public const double MinimumCompactSize = 0.03;

    /// <summary>Bright, not saturated: a texture must be brighter than this to count as lit.</summary>
    public const float MinimumBrightness = 0.40f;

    /// <summary>
    /// A texture must be less saturated than this to count as lit, so coloured glass and paint are
    /// left out.
    /// </summary>
    public const float MaximumSaturation = 0.35f;

    /// <summary>The radiance an automatically detected lamp is given.</summary>
    public const float LampRadiance = 3.0f;

    /// <summary>The cap on the strength of any one lit sub-mesh.</summary>
    public const float MaximumStrength = 8f;

    private const string LogCategory = "Emissive";

    /// <summary>The named lamps that actually glow in <paramref name="scene"/> and the real light sources they mark lit.</summary>
    /// <param name="named">
    /// Modder-curated entries from every loaded <see cref="LampManifest"/>, earliest load first. For a name with
    /// entries its entries <b>are</b> the referent — lit textures and radiance — and they override
    /// every <em>automatic</em> judgement below for that name.
    /// </param>
    public static Lamps Detect(WorldScene scene, ResourceRegistry resources, IReadOnlyList<LampManifest.Entry>? named = null, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(resources);
        var log = logger ?? NullLogger.Instance;

        var looks = new Dictionary<string, TextureLook>(StringComparer.OrdinalIgnoreCase);
        var textures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var subMeshes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        Confirm(scene, resources, looks, textures, subMeshes, named ?? Array.Empty<LampManifest.Entry>(), log);
        return new Lamps(textures, subMeshes);
    }

    /// <summary>What a lamp's <c>radiance</c> earns at a texture's brightness, capped at <see cref="MaximumStrength"/>.</summary>
    internal static float Strength(float brightness, float radiance)
        => Math.Clamp(radiance / MathF.Max(brightness, 0.01f), 1f / 16f, MaximumStrength);

    private static void Confirm(
        WorldScene scene,
        ResourceRegistry resources,
        Dictionary<string, TextureLook> looks,
        HashSet<string> textures,
        Dictionary<string, float> subMeshes,
        IReadOnlyList<LampManifest.Entry> named,
        IFentaTecLogger log)
    {
        var built = new Dictionary<MefModel, MeshGeometry>();
        var decided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // per instance and material slot
        double ground = scene.GroundHeight;

        var entriesByName = new Dictionary<string, LampManifest.Entry>(StringComparer.OrdinalIgnoreCase);
        var brightest = new Dictionary<string, (string Key, string Texture, float Brightness)>(StringComparer.OrdinalIgnoreCase);
        // Later entries for the same model overwrite earlier ones, so the last loaded manifest
        // wins for a name.
        foreach (var entry in named)
            entriesByName[entry.Model] = entry;

        // Fixture textures are collected from every placement first, so a texture bound under a
        // LIGHT or LAMP name also qualifies on other placements that share it.
        HashSet<string> lampFixtureTextures = FixtureTextures(scene);
        foreach (var p in scene.Placements)
        {
            MeshGeometry? g = p.BentGeometry;
            // Bent geometry is per placement and never cached; unbent models are built once and
            // shared through this cache.
            if (g is null && !built.TryGetValue(p.Model, out g))
            {
                g = MefMeshBuilder.Build(p.Model, 1f / 4096f);
                built[p.Model] = g;
            }
            // A model that builds to nothing is skipped, and the null stays cached so it is not
            // rebuilt.
            if (g is null) continue;

            foreach (var sub in g.Subsets)
            {
                // Fewer than three indices cannot form a triangle, and a subset without a material
                // has no texture to judge.
                if (sub.IndexCount < 3 || !sub.HasMaterial) continue;
                if (!p.Pack.TryGetTextureName(p.Instance, sub.MaterialSlot, out var texture) || texture.Length == 0) continue;

                var lookup = Lamps.Key(p.Instance.Name, sub.MaterialSlot);
                // Each instance and material slot is judged once, so a second placement or subset
                // sharing the same key cannot add or change its strength.
                if (!decided.Add(lookup)) continue;

                TextureLook look = Look(texture, resources, looks);

                if (entriesByName.TryGetValue(p.Instance.Name, out var entry))
                {
                    // A named entry overrides the automatic judgement for its name.
                    if (!entry.IsLamp) continue;
                    // An entry with no textures is resolved after the loop, because the brightest
                    // texture is only known once all placements are seen.
                    if (entry.Textures.Count == 0)
                    {
                        // No declared textures: the brightest texture bound under the name is its lamp glow.
                        if (!brightest.TryGetValue(entry.Model, out var best) || look.Brightness > best.Brightness)
                            brightest[entry.Model] = (lookup, texture, look.Brightness);
                    }
                    else if (entry.Textures.Contains(texture, StringComparer.OrdinalIgnoreCase))
                    {
                        // Strength divides radiance by brightness, so a dim texture is driven
                        // harder: radiance 3 at brightness 0.5 gives 6, and at 0.25 it would give
                        // 12 but is capped at 8.
                        subMeshes[lookup] = Strength(look.Brightness, entry.Radiance);
                        textures.Add(texture);
                    }
                }
                else if (lampFixtureTextures.Contains(texture)
                    && look.Brightness > MinimumBrightness
                    && look.Saturation < MaximumSaturation
                    && IsFixtureShaped(g, sub, p, ground))
                {
                    // A name the manifest does not settle is judged automatically, per texture.
                    subMeshes[lookup] = Strength(look.Brightness, LampRadiance);
                    textures.Add(texture);
                }
            }
        }

        foreach (var (model, (key, texture, brightness)) in brightest)
        {
            // A name with no declared textures lights only its single brightest sub-mesh, chosen
            // after every placement is seen; its strength uses that texture's own brightness and
            // the entry's radiance.
            subMeshes[key] = Strength(brightness, entriesByName[model].Radiance);
            textures.Add(texture);
        }

        log.Information(LogCategory, subMeshes.Count > 0
            ? $"Lamps: {subMeshes.Count} sub-mesh(es) drawing {string.Join(", ", textures)}" + (named.Count > 0 ? $" ({named.Count} named by hand)." : ".")
            : "Nothing in this level is a light fixture.");
    }

    /// <summary>Every texture bound to a placement whose model is a named light fixture.</summary>
    private static HashSet<string> FixtureTextures(WorldScene scene)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in scene.Placements)
        {
            if (!IsNamedLightFixture(p.Instance.Name)) continue;
            for (int slot = 0; slot < p.Instance.SlotCount; slot++)
                if (p.Pack.TryGetTextureName(p.Instance, slot, out var texture) && texture.Length > 0)
                    set.Add(texture);
        }
        return set;
    }

    /// <summary>Whether the instance's model name contains <c>LIGHT</c> or <c>LAMP</c>.</summary>
    public static bool IsNamedLightFixture(string instance)
        => !string.IsNullOrEmpty(instance)
        && ModelNameRegistry.TryGetModelName(instance, out var model)
        && (model.Contains("LIGHT", StringComparison.OrdinalIgnoreCase) || model.Contains("LAMP", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether this sub-mesh has the geometry of a lamp head: raised, narrow, and either facing up/down or compact.</summary>
    private static bool IsFixtureShaped(MeshGeometry geometry, in MeshSubset subset, in WorldPlacement placement, double ground)
    {
        var vertices = geometry.Vertices;
        var indices = geometry.Indices;
        // The transposed orientation maps local vertices into world space.
        var worldFromLocal = placement.Orientation.Transposed();
        var origin = placement.Position;

        // The subset range is clamped to the index buffer, and triangles with an out-of-range
        // vertex are skipped rather than read.
        int start = Math.Max(subset.IndexOffset, 0);
        int end = Math.Min(subset.IndexOffset + subset.IndexCount, indices.Length);

        var lo = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var hi = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        var normal = default(Vector3d);       // area-weighted, so larger faces speak louder
        double height = 0;
        int count = 0;

        for (int i = start; i + 2 < end; i += 3)
        {
            int a = indices[i], b = indices[i + 1], c = indices[i + 2];
            if (a >= vertices.Length || b >= vertices.Length || c >= vertices.Length) continue;

            var p0 = ToWorld(vertices[a].Position, worldFromLocal, origin);
            var p1 = ToWorld(vertices[b].Position, worldFromLocal, origin);
            var p2 = ToWorld(vertices[c].Position, worldFromLocal, origin);

            normal += Vector3d.Cross(p1 - p0, p2 - p0);
            height += p0.Z + p1.Z + p2.Z;
            count += 3;

            lo = Lower(lo, p0); lo = Lower(lo, p1); lo = Lower(lo, p2);
            hi = Upper(hi, p0); hi = Upper(hi, p1); hi = Upper(hi, p2);
        }
        // No usable triangle means the shape cannot be judged, so it is never a fixture.
        if (count == 0) return false;

        // Mean vertex height counts each triangle corner, so shared vertices are weighted by how
        // many triangles use them.
        if (height / count - ground <= MinimumHeight) return false;

        var extent = hi - lo;
        double footprint = Math.Max(extent.X, extent.Y);

        // A footprint at or under 0.05 is too small or flat in plan to be a fixture.
        if (footprint <= 0.05 || footprint >= MaximumWidth || extent.Z >= MaximumThickness) return false;
        // A mostly up- or down-facing surface, with more than half of its summed normal along z,
        // counts as a lamp face at once; opposite faces cancel in the sum, so closed shapes fall
        // through to the compactness test.
        if (normal.Length > 0 && Math.Abs(normal.Z / normal.Length) > 0.5) return true;
        double smallest = Math.Min(extent.X, Math.Min(extent.Y, extent.Z));
        double largest  = Math.Max(extent.X, Math.Max(extent.Y, extent.Z));
        // Compact means every extent lies strictly between 0.03 and 0.60.
        return largest < MaximumCompactSize && smallest > MinimumCompactSize;
    }

    private static Vector3d ToWorld(FentaTec.Core.Numerics.Vector3f local, in Matrix3f drawn, in Vector3d origin)
    {
        var rotated = drawn.Transform(new Vector3d(local.X, local.Y, local.Z));
        return new Vector3d(origin.X + rotated.X, origin.Y + rotated.Y, origin.Z + rotated.Z);
    }

    private static Vector3d Lower(in Vector3d a, in Vector3d b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    private static Vector3d Upper(in Vector3d a, in Vector3d b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    // ----- texture -----

    private static TextureLook Look(string texture, ResourceRegistry resources, Dictionary<string, TextureLook> cache)
    {
        // Unknown results are cached too, so an unreadable texture is only tried once per cache.
        if (cache.TryGetValue(texture, out var cached)) return cached;

        var look = TextureLook.Unknown;
        ReadOnlyMemory<byte> bytes = default;
        try
        {
            // At least four bytes are needed before the texture header is checked.
            if (resources.TryLoad(LoadedPack.TextureResourceName(texture), out bytes) && bytes.Length >= 4 && TexFile.IsTexture(bytes.Span))
                look = Measure(TexFile.LoadLevelZero(bytes.Span));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
        {
            // cannot measure it: it stays Unknown
        }

        // The cache holds whatever was found, including Unknown after a failed load.
        cache[texture] = look;
        return look;
    }

    /// <summary>Brightness, saturation and hue of a decoded level-0 image.</summary>
    private static TextureLook Measure(TextureImage image)
    {
        var pixels = image.GetLevel(0);
        if (pixels.Length == 0) return TextureLook.Unknown;

        double mean = 0, saturation = 0, red = 0, green = 0, blue = 0;
        int tinted = 0;
        foreach (var p in pixels)
        {
            int hi = Math.Max(p.R, Math.Max(p.G, p.B));
            int lo = Math.Min(p.R, Math.Min(p.G, p.B));

            // Brightness is the per-pixel maximum channel as stored, not linear light; an
            // all-white texture gives 1.
            mean += hi / 255.0;
            red += SrgbCurve.ToLinear(p.R);
            green += SrgbCurve.ToLinear(p.G);
            blue += SrgbCurve.ToLinear(p.B);

            // Pixels at 8 or below in every channel are left out of saturation, since their hue is
            // noise; an all-dark image has saturation 0.
            if (hi > 8)
            {
                // Saturation per pixel is (max − min) / max: white gives 0 and pure red gives 1.
                saturation += (double)(hi - lo) / hi;
                tinted++;
            }
        }

        // Tint is the linear channel sums scaled so the largest channel is 1; a black image falls
        // back to white.
        double peak = Math.Max(red, Math.Max(green, blue));
        var tint = peak > 1e-3
            ? new Vector3f((float)(red / peak), (float)(green / peak), (float)(blue / peak))
            : new Vector3f(1f, 1f, 1f);

        return new TextureLook(
            (float)(mean / pixels.Length),
            tinted > 0 ? (float)(saturation / tinted) : 0f,
            tint);
    }

    /// <summary>The measured mean level of <paramref name="texture"/> as stored — the number the threshold is about, and nothing else.</summary>
    public static float Brightness(string texture, ResourceRegistry resources)
    {
        ArgumentException.ThrowIfNullOrEmpty(texture); ArgumentNullException.ThrowIfNull(resources);
        // A fresh cache each call means nothing is shared between calls.
        return Look(texture, resources, new Dictionary<string, TextureLook>(StringComparer.OrdinalIgnoreCase)).Brightness;
    }

    /// <summary>The measured saturation of <paramref name="texture"/>: width between its greatest and smallest colour component.</summary>
    /// <remarks>White is <c>0</c> and a saturated colour is near <c>1</c>; a pixel that is nearly black is not counted.</remarks>
    public static float Saturation(string texture, ResourceRegistry resources)
    {
        ArgumentException.ThrowIfNullOrEmpty(texture); ArgumentNullException.ThrowIfNull(resources);
        return Look(texture, resources, new Dictionary<string, TextureLook>(StringComparer.OrdinalIgnoreCase)).Saturation;
    }

    /// <summary>Resolves each texture's chromaticity once and shares those decisions across calls.</summary>
    public static Func<string, Vector3f> Tint(ResourceRegistry resources)
    {
        ArgumentNullException.ThrowIfNull(resources);

        var cache = new Dictionary<string, TextureLook>(StringComparer.OrdinalIgnoreCase);
        // The returned function keeps one cache for its lifetime, so each texture is loaded at
        // most once through it.
        return texture => Look(texture, resources, cache).Tint;
    }

    /// <summary>The lit textures, and the strength of each lit sub-mesh by <see cref="Key"/>.</summary>
    public readonly record struct Lamps(IReadOnlySet<string> Textures, IReadOnlyDictionary<string, float> SubMeshes)
    {
        public static Lamps None { get; } = new(
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// A default Lamps has null collections, so Count, Contains and TryGetStrength treat null
        /// as empty.
        /// </summary>
        public int Count => SubMeshes?.Count ?? 0;

        /// <summary>
        /// The key joins the instance name and slot with '#', and must match the key used in
        /// detection.
        /// </summary>
        public static string Key(string instance, int slot) => instance + "#" + slot.ToString();

        public bool Contains(string instance, int slot)
            => SubMeshes != null && !string.IsNullOrEmpty(instance) && SubMeshes.ContainsKey(Key(instance, slot));

        public bool TryGetStrength(string instance, int slot, out float strength)
        {
            strength = 0f;
            return SubMeshes != null && !string.IsNullOrEmpty(instance) && SubMeshes.TryGetValue(Key(instance, slot), out strength);
        }
    }

    /// <summary>Mean brightness <c>0</c>…<c>1</c>, saturation, and the colour light from it takes on.</summary>
    private readonly record struct TextureLook(float Brightness, float Saturation, Vector3f Tint)
    {
        public static TextureLook Unknown { get; } = new(0f, 0f, new Vector3f(1f, 1f, 1f));
    }
}
