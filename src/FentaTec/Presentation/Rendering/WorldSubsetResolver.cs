using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Engine.Resources;
using FentaTec.Presentation.Lighting;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// World's residency and per-material state. Material-driven work — subset resolution,
/// lamps lighting baked-on fixtures, glass flags, per-subset textures and materials,
/// per-page lightmaps. When materials or lamps change, World re-resolves its subsets
/// without changing what is loaded.
/// </summary>
/// <param name="transforms">Authored-frame geometry and bending.</param>
/// <param name="textures">The renderer's shared texture cache. Also owns the detail maps —
/// textures and their detail attach and release together.</param>
/// <param name="lightmaps">The renderer's lightmap pages.</param>
internal sealed class WorldSubsetResolver(IGraphicsDevice device, IFentaTecLogger logger,
    WorldPlacementTransforms transforms, WorldTextureCache textures, WorldLightmapPages lightmaps)
{
    /// <summary>
    /// How far a lamp's placement may sit from the fixture position it binds to.
    /// </summary>
    private const double LampBindingRadius = 4;

    private readonly IGraphicsDevice _device = device;
    private readonly IFentaTecLogger _logger = logger;
    private readonly WorldPlacementTransforms _transforms = transforms;
    private readonly WorldTextureCache _textures = textures;
    private readonly WorldLightmapPages _lightmaps = lightmaps;

    private readonly Dictionary<string, MeshGeometry> _geometry = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MeshHandle> _meshes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Placements are keyed by reference, so two placements that compare equal still get separate
    /// resolved models.
    /// </summary>
    private readonly Dictionary<WorldPlacement, ResolvedWorldModel> _resolved = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<WorldPlacement, ResolvedWorldModel> _resolvedDestroyed = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<WorldPlacement, ResolvedWorldModel[]> _resolvedVariants = new(ReferenceEqualityComparer.Instance);
    /// <summary>Each level placement's model, resolved at its authored identity.</summary>
    private readonly Dictionary<WorldPlacement, ResolvedWorldModel> _resolvedLevels = new(ReferenceEqualityComparer.Instance);

    /// <summary>Each breached placement's own model — the holed diagram, its own mesh and query, shown in place of the resolved one and owned here.</summary>
    private readonly Dictionary<WorldPlacement, ResolvedWorldModel> _breached = new(ReferenceEqualityComparer.Instance);

    /// <summary>The materials the subsets resolve against. Replacing them melts the subsets.</summary>
    internal MaterialLibrary Materials
    {
        get => _materials;
        // A null library falls back to the empty one, so Default and For never see null.
        set { _materials = value ?? MaterialLibrary.Empty; MeltResolvedSubsets(); }
    }
    private MaterialLibrary _materials = MaterialLibrary.Empty;

    /// <summary>
    /// Which baked-on lamps are on. World sets it on load. Replacing it melts the resolved subsets.
    /// </summary>
    internal LampSwitchboard? Switchboard
    {
        get => _switchboard;
        // Setting the same switchboard again is a no-op, so it does not throw away subsets that
        // are still valid.
        set { if (ReferenceEquals(_switchboard, value)) return; _switchboard = value; MeltResolvedSubsets(); }
    }
    private LampSwitchboard? _switchboard;

    /// <summary>The lamps occupying each hull, by the load's vocabulary detection. World sets it on load.</summary>
    internal LampDetector.Lamps Lamps { get; set; } = LampDetector.Lamps.None;


    /// <summary>
    /// Makes a placement resident — its geometry meshed, its lightmap pages baked, its
    /// textures decoded — so residency never decodes, bakes or uploads under a frame.
    /// </summary>
    internal void MakeResident(WorldScene scene, WorldPlacement authored)
    {
        // Residency works on the displayed placement, so a bent hull warms the same geometry and
        // per-task mesh that ResolveModel will ask for.
        WorldPlacement displayed = _transforms.DisplayedPlacement(authored);
        MeshGeometry? geometry = displayed.BentGeometry ?? GetGeometry(displayed);
        if (geometry is null) return;
        // A bent hull's mesh belongs to its task, like its geometry.
        GetMesh(displayed.BentGeometry is null ? displayed.Instance.Name : displayed.TaskName, geometry);
        _lightmaps.GetLightmapPages(scene, displayed);
        foreach (MeshSubset subset in geometry.Subsets)
        {
            if (subset.IndexCount > 0 && subset.HasMaterial && displayed.Pack.TryGetTextureName(displayed.Instance, subset.MaterialSlot, out string texName)) _textures.GetTexture(texName);
        }
    }

    /// <summary>
    /// Picks the model to draw for this frame and refreshes entry.Displayed whenever the variant or
    /// destroyed state differs from what the entry last saw. Returns null when the geometry cannot
    /// be built or uploaded.
    /// </summary>
    internal ResolvedWorldModel? SelectModel(WorldPlacement authored, ref WorldFrameEntry entry, bool destroyed, int variant)
    {
        // A placement that opened stays open: the holed diagram is its model, and a save override or a descent must not put the solid one back over it.
        if (_breached.Count > 0 && _breached.TryGetValue(authored, out var breachedModel)) { entry.Displayed ??= _transforms.DisplayedPlacement(authored); return breachedModel; }
        ResolvedWorldModel? model;
        // A variant of zero or more selects a door representation. A negative variant selects
        // between the intact and destroyed tables.
        if (variant >= 0)
        {
            // Doors keep a model per authored representation, so switching between them does not re-resolve placements already warm.
            if (!_resolvedVariants.TryGetValue(authored, out ResolvedWorldModel?[]? perDoor))
            { perDoor = new ResolvedWorldModel?[authored.Variants.Count]; _resolvedVariants[authored] = perDoor; }
            // The variant indexes an array sized to authored.Variants.Count, so it must be below
            // that count.
            model = perDoor[variant];
            // A cached model is kept, and only the displayed placement is recomputed when the
            // variant or destroyed state changes.
            if (model is null || entry.Displayed is null || variant != entry.Variant || destroyed != entry.WasDestroyed)
            {
                WorldPlacement variantDisplayed = _transforms.DisplayedPlacement(authored);
                // A failed resolve stores null, so the next frame tries again instead of caching
                // the failure.
                model ??= ResolveModel(variantDisplayed);
                perDoor[variant] = model;
                entry.Displayed = variantDisplayed;
            }
        }
        else
        {
            Dictionary<WorldPlacement, ResolvedWorldModel> table = destroyed ? _resolvedDestroyed : _resolved;
            if (!table.TryGetValue(authored, out model))
            {
                WorldPlacement stateDisplayed = _transforms.DisplayedPlacement(authored);
                model = ResolveModel(stateDisplayed);
                entry.Displayed = stateDisplayed;
                // A null model is cached here as well, so an unbuildable placement is not resolved
                // again every frame.
                table[authored] = model;
            }
            else if (entry.Displayed is null || destroyed != entry.WasDestroyed || entry.Variant >= 0)
            {
                entry.Displayed = _transforms.DisplayedPlacement(authored);
            }
        }
        return model;
    }

    /// <summary>
    /// Forgets the resolved models, their queries and the breaches. The meshes and
    /// geometry are kept.
    /// </summary>
    internal void ForgetResolved()
    {
        // Breaches go first because their own meshes and queries are released here. The tables
        // cleared below only drop references.
        MendBreaches();
        DestroyResolvedQueries();
        _resolved.Clear();
        _resolvedDestroyed.Clear();
        _resolvedVariants.Clear();
        _resolvedLevels.Clear();
    }

    /// <summary>
    /// Resolves a level at its authored identity. A bent level resolves its own bend and
    /// mesh, so it arrives here already displacing.
    /// </summary>
    internal ResolvedWorldModel ResolveLevel(WorldPlacement level)
    {
        // A null result is cached too, so a level that failed to resolve stays null until
        // ForgetResolved or Clear.
        if (!_resolvedLevels.TryGetValue(level, out ResolvedWorldModel? model))
        {
            model = ResolveModel(level);
            _resolvedLevels[level] = model;
        }
        return model;
    }

    /// <summary>
    /// Opens a workspace — mounts the driller's diagram as the placement's model. From then the
    /// placement draws as its own holed mesh until mended.
    /// </summary>
    internal bool Breach(WorldPlacement authored, MeshGeometry holed)
    {
        // The mesh is uploaded before any prior breach is touched, so a failed upload leaves the
        // existing breach, or the solid model, in place.
        MeshHandle mesh = _device.CreateMesh(holed.Vertices, holed.Indices);
        if (!mesh.IsValid) return false;
        // Re-breaching replaces the holed model, and the previous holed mesh and query are
        // destroyed here.
        if (_breached.Remove(authored, out var prior)) Release(prior);
        _breached[authored] = new ResolvedWorldModel(holed, mesh);
        return true;
    }

    /// <summary>Whether a workspace has been opened in the placement.</summary>
    internal bool IsBreached(WorldPlacement authored) => _breached.ContainsKey(authored);

    /// <summary>Closes every workspace, each back to its resolved model.</summary>
    internal void MendBreaches()
    {
        // Only breach models own their meshes. Resolved models share cached meshes, so they are
        // never passed to Release.
        foreach (ResolvedWorldModel model in _breached.Values) Release(model);
        _breached.Clear();
    }

    /// <summary>Destroys a resolved model's own mesh and query; the geometry is the load's.</summary>
    private void Release(ResolvedWorldModel model)
    {
        if (model.Query.IsValid) { _device.DestroyOcclusionQuery(model.Query); model.Query = OcclusionQueryHandle.None; }
        _device.DestroyMesh(model.Mesh);
    }

    /// <summary>Destroys the world meshes; called at shutdown.</summary>
    internal void DestroyMeshes()
    {
        MendBreaches();
        // Shared cache handles are destroyed but still kept in the dictionary, so Clear must
        // follow before any reuse.
        foreach (var mesh in _meshes.Values) _device.DestroyMesh(mesh);
    }

    /// <summary>Forgets the meshes and geometry, so a reload re-resolves them; the GPU handles must already be released.</summary>
    internal void Clear()
    {
        // Only references are dropped here. Queries and meshes must already have been destroyed
        // through DestroyResolvedQueries and DestroyMeshes.
        _meshes.Clear();
        _geometry.Clear();
        _resolved.Clear();
        _resolvedDestroyed.Clear();
        _resolvedVariants.Clear();
        _resolvedLevels.Clear();
    }

    /// <summary>Destroys every resolved model's occlusion query.</summary>
    internal void DestroyResolvedQueries()
    {
        foreach (var model in _resolved.Values) if (model is not null && model.Query.IsValid) { _device.DestroyOcclusionQuery(model.Query); model.Query = OcclusionQueryHandle.None; }
        foreach (var model in _resolvedDestroyed.Values) if (model is not null && model.Query.IsValid) { _device.DestroyOcclusionQuery(model.Query); model.Query = OcclusionQueryHandle.None; }
        foreach (var model in _resolvedLevels.Values) if (model is not null && model.Query.IsValid) { _device.DestroyOcclusionQuery(model.Query); model.Query = OcclusionQueryHandle.None; }
        foreach (var perDoor in _resolvedVariants.Values) foreach (var model in perDoor) if (model is not null && model.Query.IsValid) { _device.DestroyOcclusionQuery(model.Query); model.Query = OcclusionQueryHandle.None; }
    }

    /// <summary>Resolves a displayed placement to a drawable model, or null if its geometry cannot be built or uploaded.</summary>
    internal ResolvedWorldModel? ResolveModel(WorldPlacement displayed)
    {
        MeshGeometry? geometry = displayed.BentGeometry ?? GetGeometry(displayed);
        if (geometry is null) return null;
        // A bent hull's mesh is its own vertex data, one per task; keyed by the instance's name it would share
        // a mesh whose index range was udpated for a different instance's geometry, and the hull would draw
        // as another room's walls at its own place.
        MeshHandle mesh = GetMesh(displayed.BentGeometry is null ? displayed.Instance.Name : displayed.TaskName, geometry);
        // The invalid handle is cached in GetMesh, so this placement stays null on every later
        // resolve.
        if (!mesh.IsValid) return null;   // over the device's whole budget
        return new ResolvedWorldModel(geometry, mesh);
    }

    /// <summary>
    /// The same material half-lit — its emissive scaled by the glow, and dark below a
    /// threshold.
    /// </summary>
    internal static SurfaceMaterial Dimmed(SurfaceMaterial material, float glow)
    {
        float lit = material.Emissive * glow;
        SurfaceMaterial dimmed = material;
        // Values below 0.3 snap to zero, so a dim lamp reads as off rather than faintly lit. For
        // example, emissive 1 with glow 0.25 gives 0, and with glow 0.5 gives 0.5.
        dimmed = dimmed with { Emissive = lit < 0.3f ? 0f : lit };
        return dimmed;
    }

    /// <summary>
    /// Resolves each indexed subset once per resolved model — its texture, material
    /// definition and lightmap page.
    /// </summary>
    internal WorldSubsetDraw[] ResolveSubsets(WorldScene scene, ResolvedWorldModel model, WorldPlacement displayed)
    {
        TextureHandle[] lightmapPages = _lightmaps.GetLightmapPages(scene, displayed);

        int indexedSubsets = 0;
        foreach (MeshSubset subset in model.Geometry.Subsets)
            if (subset.IndexCount > 0) indexedSubsets++;

        // The array is sized to the indexed subsets counted above, so the second pass must skip
        // exactly the same zero-index subsets.
        var result = new WorldSubsetDraw[indexedSubsets];
        int resultCount = 0;
        bool carriesLamp = false;
        // The glow value is carried across subsets, and TryGetStrength may update it through ref.
        float glow = 0f;
        foreach (MeshSubset subset in model.Geometry.Subsets)
        {
            if (subset.IndexCount == 0) continue;
            TextureHandle texture = TextureHandle.None;
            SurfaceMaterial material = _materials.Default;
            bool dimSource = false;
            if (subset.HasMaterial && displayed.Pack.TryGetTextureName(displayed.Instance, subset.MaterialSlot, out string textureName))
            {
                texture = _textures.GetTexture(textureName);
                material = _materials.For(textureName);
                // Whether a subset is a lamp is the load's vocabulary (LampDetector); a lamp with
                // no emissive of its own glows at the detected strength.
                if (material.Emissive <= 0 && Lamps.TryGetStrength(displayed.Instance.Name, subset.MaterialSlot, out glow))
                { material = material with { Emissive = glow }; carriesLamp = true; dimSource = true; }
            }
            // A page index with no baked page draws with no lightmap instead of going out of
            // range.
            TextureHandle lightmap = subset.LightmapPage < lightmapPages.Length ? lightmapPages[subset.LightmapPage] : TextureHandle.None;
            result[resultCount++] = new WorldSubsetDraw(subset.IndexOffset, subset.IndexCount, subset.TriangleCount, texture, material, lightmap, dimSource, subset.SkinIndexCount, subset.Blend);
        }
        var carrier = model;
        // A model that carries no lamps never asks the switchboard.
        carrier.LampFixture = carriesLamp && Switchboard is { } board ? board.NearestFixture(displayed.Position, LampBindingRadius) : -1;
        // A non-null Subsets array marks the model as resolved until the next melt.
        model.Subsets = result;
        bool glasses = false;
        foreach (var subset in result) glasses |= subset.Material.Glass;
        model.HasGlass = glasses;
        return result;
    }

    /// <summary>Drops every resolved model's subsets, so they resolve again.</summary>
    internal void MeltResolvedSubsets()
    {
        // Only subsets are dropped here. Meshes, queries and the models themselves survive, so
        // changing a material or lamp never reloads geometry.
        foreach (var model in _resolved.Values) if (model is not null) model.Subsets = null;
        foreach (var model in _resolvedDestroyed.Values) if (model is not null) model.Subsets = null;
        foreach (var model in _resolvedLevels.Values) if (model is not null) model.Subsets = null;
        foreach (var perDoor in _resolvedVariants.Values) foreach (var model in perDoor) if (model is not null) model.Subsets = null;
    }

    /// <summary>
    /// Geometry is cached by instance name, so every unbent placement of the same instance shares
    /// one build.
    /// </summary>
    internal MeshGeometry GetGeometry(WorldPlacement placement)
    {
        if (_geometry.TryGetValue(placement.Instance.Name, out MeshGeometry? existing)) return existing;
        // The 1/4096 factor scales the model's stored units into world units at build time.
        MeshGeometry geometry = MefMeshBuilder.Build(placement.Model, 1f / 4096f);
        _geometry[placement.Instance.Name] = geometry;
        return geometry;
    }

    internal MeshHandle GetMesh(string name, MeshGeometry geometry)
    {
        if (_meshes.TryGetValue(name, out MeshHandle existing)) return existing;
        var mesh = MeshHandle.None;
        try { mesh = _device.CreateMesh(geometry.Vertices, geometry.Indices); }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)   // structurally out of range, or the device's ceiling
        {
            // Cached below as such — a defective hull is never re-uploaded.
            _logger.Warning("World", $"Model '{name}' did not upload: {ex.Message}");
        }
        // A failed upload caches an invalid handle, and callers test IsValid rather than retrying.
        _meshes[name] = mesh;
        return mesh;
    }

    /// <summary>
    /// Captures the level's surface cache from its own resolved geometry — the same hulls the
    /// frame draws, meshed, their materials resolved. Null where the capture fails.
    /// </summary>
    internal (SurfaceCacheCapture.Result Baked, SurfaceCacheInstances Instances)? CaptureSurfaceCache(WorldScene scene, float cardResolution)
    {
        var subjects = new List<SurfaceCacheCapture.Subject>();
        var handles = new List<MeshHandle>();
        // Maps an instance name to its subject index, so every placement of that instance reuses
        // one set of baked cards.
        var modelOfName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var captured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (WorldPlacement authored in scene.Placements)
        {
            // A bent hull has no shareable geometry — its own vertices per task — so the
            // one-card-set-per-model capture does not apply.
            if (authored.BentGeometry is not null) continue;
            if (!captured.Add(authored.Instance.Name)) continue;
            MeshGeometry? geometry = GetGeometry(authored);
            // Geometry needs at least three indices, one triangle, before cards can be baked from
            // it.
            if (geometry is not { Indices.Length: >= 3 }) continue;
            MeshHandle mesh = GetMesh(authored.Instance.Name, geometry);
            if (!mesh.IsValid) continue;
            IReadOnlyList<MeshCard> cards = MeshCardBaker.Bake(geometry, cardResolution, 0.02f);
            if (cards.Count == 0) continue;
            WorldPlacement owner = authored;
            subjects.Add(new SurfaceCacheCapture.Subject(geometry, cards, subset =>
            {
                TextureHandle texture = TextureHandle.None;
                SurfaceMaterial material = _materials.Default;
                if (subset.HasMaterial && owner.Pack.TryGetTextureName(owner.Instance, subset.MaterialSlot, out string textureName))
                {
                    texture = _textures.GetTexture(textureName);
                    material = _materials.For(textureName);
                }
                // The lightmap slot is left empty, so the capture uses only the texture and
                // material.
                return (texture, TextureHandle.None, material);
            }));
            modelOfName[authored.Instance.Name] = subjects.Count - 1;
            handles.Add(mesh);
        }

        SurfaceCacheCapture.Result? baked = SurfaceCacheCapture.Capture(
            _device, subjects, handles, 8192, _logger);
        if (baked is not { } result) return null;
        return (result, SurfaceCacheInstances.Build(result, scene.Placements,
            placement => placement.BentGeometry is null && modelOfName.TryGetValue(placement.Instance.Name, out int model) ? model : -1, 8192, _logger));
    }
}
