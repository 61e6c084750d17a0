using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;
using static FentaTec.Rendering.FrustumCulling;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws a placed world: each <see cref="WorldPlacement"/> is drawn under its
/// resolved transform, subset by subset. Geometry and textures are loaded through
/// the <see cref="ResourceRegistry"/> and cached.
/// </summary>
public sealed class WorldRenderer : IWorldPresenter, IDisposable, IShatterableWorld
{
    internal const string LogCategory = "World";

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly WorldTextureCache _textures;
    private readonly WorldLightmapPages _lightmapPages;
    private readonly WorldSubsetResolver _subsets;
    private readonly WorldFrameState _frameState;
    private readonly WorldPlacementTransforms _transforms = new();
    private readonly BlendMode _additiveFaceGroups;
    private readonly List<int> _glassOrder = [];
    private readonly List<MeshDrawRange> _outlineRanges = [];
    private readonly List<int> _queryQueue = [];
    private readonly List<ResolvedWorldModel> _queryModels = [];
    private readonly OcclusionSettle _occlusionSettle = new(false);
    private ModelLodPolicy? _lod;
    private PlacementPose? _drawPoses;
    private bool _disposed;
    private const int VisibleRetestInterval = 16;

    /// <summary>How world object faces are shaded.</summary>
    public ObjectShading Shading { get; set; } = ObjectShading.Default;

    /// <summary>LOD auto-selection and per-object overrides, or none.</summary>
    public ModelLodPolicy? Lod
    {
        get => _lod;
        set => _lod = value;
    }

    public WorldRenderer(IGraphicsDevice device, ResourceRegistry resources,
        AssetFormatProfile formats, IFentaTecLogger? logger = null,
        BlendMode additiveFaceGroups = BlendMode.Additive)
    {
        _additiveFaceGroups = additiveFaceGroups;
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(formats);

        _device = device;
        _logger = logger ?? NullLogger.Instance;
        _textures = new WorldTextureCache(device, resources, _logger);
        _lightmapPages = new WorldLightmapPages(device, resources, formats, _logger);
        _subsets = new WorldSubsetResolver(device, _logger, _transforms, _textures,
            _lightmapPages);
        _frameState = new WorldFrameState(_transforms, _subsets, _occlusionSettle);
    }

    /// <summary>
    /// Whether the mesh-to-mesh fades play where their geometry carries the
    /// blend metadata (<see cref="SubsetBlend.FaceGroupFade"/>,
    /// <see cref="SubsetBlend.FaceGroupAdditive"/>). Off by default.
    /// </summary>
    public bool FaceGroupBlending { get; set; }

    /// <summary>Meshes drawn in the last frame (after culling).</summary>
    public int LastDrawCount { get; private set; }

    /// <summary>Triangles submitted in the last frame.</summary>
    public int LastTriangleCount { get; private set; }

    /// <summary>Draws in the last frame that were lightmapped.</summary>
    public int LastLightmappedCount { get; private set; }

    /// <summary>Placements skipped by occlusion culling in the last frame.</summary>
    public int LastOccludedCount { get; private set; }

    /// <summary>Optional dynamic-AABB index.</summary>
    public IPlacementObjects? Objects
    {
        get => _transforms.Objects;
        set => _transforms.Objects = value;
    }

    /// <summary>Optional spinning movers.</summary>
    public IPlacementSpin? Spins
    {
        get => _transforms.Spins;
        set => _transforms.Spins = value;
    }

    /// <summary>Optional typed movers stepped one fixed tick at a time.</summary>
    public IPlacementMotion? Motions
    {
        get => _transforms.Motions;
        set => _transforms.Motions = value;
    }

    /// <summary>Optional shatter sequences (breakable objects).</summary>
    public IPlacementDestruction? Destruction
    {
        get => _transforms.Destruction;
        set => _transforms.Destruction = value;
    }

    /// <summary>Optional stage spawn/despawn presence (cargos, pickups).</summary>
    public IPlacementPresence? Presence
    {
        get => _transforms.Presence;
        set => _transforms.Presence = value;
    }

    /// <summary>Optional breach states (authored geometry variants).</summary>
    public IPlacementVariant? Variants
    {
        get => _transforms.Variants;
        set => _transforms.Variants = value;
    }

    void IWorldPresenter.Draw(WorldScene scene, in Camera3D camera, in Matrix4f projection,
        in WorldDrawOptions options) =>
        Draw(scene, in camera, in projection, options.MinimumRadius,
            options.OcclusionCulling, options.RotorsOnly,
            options.GlassOnly, options.FromEye, options.BlendedOnly, options.Mobility);

    bool IWorldPresenter.TakeStaticCasterChanges(
        WorldScene scene,
        List<WorldCasterBounds> changes)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(changes);
        _frameState.EnsurePrepared(scene);
        return _frameState.TakeStaticCasterChanges(changes);
    }

    void IWorldPresenter.CollectMovableCasters(
        WorldScene scene,
        List<WorldCasterBounds> casters)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(casters);
        _frameState.EnsurePrepared(scene);
        _frameState.CollectMovableCasters(casters);
    }

    /// <inheritdoc />
    public void Describe(ICollection<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Add(string.Create(CultureInfo.InvariantCulture,
            $"sub-meshes {LastDrawCount}   lightmapped {LastLightmappedCount}   triangles {LastTriangleCount}"));
        into.Add(string.Create(CultureInfo.InvariantCulture,
            $"placements occlusion-culled {LastOccludedCount}"));
    }

    /// <summary>
    /// Sets the frame's interpolation alpha and invalidates the cached per-frame
    /// placement state.
    /// </summary>
    public void BeginFrame(float tickFraction, bool smooth)
    {
        // The alpha is clamped into 0 to 1 before poses are interpolated.
        _transforms.FrameAlpha = Math.Clamp(tickFraction, 0f, 1f);
        _transforms.FrameSmooth = smooth;
        _frameState.Invalidate();
    }

    public bool MakeResident(WorldScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An out-of-range index returns false instead of throwing.
        if (index < 0 || index >= scene.Placements.Count) return false;
        _subsets.MakeResident(scene, scene.Placements[index]);
        return true;
    }

    /// <summary>
    /// Draws every placement of <paramref name="scene"/> from <paramref name="camera"/>
    /// with the supplied camera-space <paramref name="projection"/>.
    /// </summary>
    /// <param name="projection">
    /// The camera-space projection, supplied by the caller; the device composes nothing.
    /// </param>
    public void Draw(WorldScene scene, in Camera3D camera, in Matrix4f projection,
        float minimumRadius = 0f, bool occlusionCulling = false,
        bool rotorsOnly = false, bool glassOnly = false,
        bool fromEye = false, bool blendedOnly = false,
        WorldCasterMobility mobility = WorldCasterMobility.All)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ObjectDisposedException.ThrowIf(_disposed, this);

        _frameState.EnsurePrepared(scene);
        var frame = _frameState.Entries;
        var order = _frameState.DrawOrder;
        _device.SetProjection(in projection);
        _device.SetDepthState(rotorsOnly || glassOnly || blendedOnly
            ? DepthState.TestOnly
            : DepthState.TestAndWrite);
        // Faded subsets draw in a late pass with the depth write off and a
        // per-blend alpha reference.
        var fading = FaceGroupBlending && !rotorsOnly && !glassOnly;
        byte alphaRef = 128;
        var cullBackfaces = GeometryCVars.WorldCull.Value != 0;
        var applied = CullMode.None;
        _device.SetCullMode(applied);
        _device.SetLightmapScale(_lightmapPages.Scale);
        var shading = Shading;
        var gainApplied = _lightmapPages.Scale;
        var sunAnchor = Vector3f.Zero;
        var moving = false;
        ViewClip? clipApplied = null;
        var drawn = 0;
        var triangles = 0;
        var lightmapped = 0;
        var occluded = 0;
        // Without usable settled verdicts every object counts as visible this frame.
        var verdictsStale = !occlusionCulling || !_occlusionSettle.VerdictsUsable(in camera);
        _queryQueue.Clear();
        _queryModels.Clear();

        var frustum = Frustum.FromProjection(in projection);
        // Only the full opaque pass hands culled casters to the tracer.
        var needTraced = !glassOnly && !rotorsOnly && !blendedOnly
            && RayTracingCVars.TracedWorldRadius.Value > 0f;

        var indices = mobility == WorldCasterMobility.MovableOnly
            ? _frameState.MovingOrder
            : (ReadOnlySpan<int>)order;
        if (glassOnly)
        {
            _glassOrder.Clear();
            foreach (var i in order)
            {
                ref var entry = ref frame[i];
                if (entry.Skip) continue;
                if (fromEye && entry.EyeCulled) continue;
                var glazed = entry.Model;
                if (glazed is not null && glazed.HasGlass) _glassOrder.Add(i);
            }
            // Back to front from the camera, so the far pane draws first.
            var eye = camera.Position;
            // The comparison swaps left and right to sort by descending squared distance, so the
            // farthest pane comes first.
            _glassOrder.Sort((left, right) =>
                (frame[right].Position - eye).LengthSquared.CompareTo(
                    (frame[left].Position - eye).LengthSquared));
            // From here the loop walks the sorted glass list instead of the draw order.
            indices = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_glassOrder);
        }
        var fov = WidescreenLens.AuthoredTangent(in projection);
        // Glows are collected only on the opaque pass drawn from the eye.
        var collectGlows = CollectGlows && fromEye && !rotorsOnly && !glassOnly && !blendedOnly;
        if (collectGlows) _drawnGlows.Clear();
        foreach (var i in indices)
        {
            ref var entry = ref frame[i];
            if (entry.Skip)
            {
                continue;
            }
            var model = entry.Model;
            if (model is null)
            {
                continue;
            }
            if (mobility != WorldCasterMobility.All && entry.Moving ==
                (mobility == WorldCasterMobility.StaticOnly))
                continue;
            var displayed = entry.Displayed;
            // LOD select: a derived level replaces the model only when it resolves;
            // otherwise the full-detail model is drawn.
            if (Lod is { } selector && !entry.HasRotor && displayed.BentGeometry is null
                && entry.Variant < 0
                && !entry.WasDestroyed)
            {
                var level = selector.Select(
                    scene.Placements[i], entry.Position, in camera, fov);
                // A negative level means the selector culls the placement outright.
                if (level < 0) continue;
                if (level > 0)
                {
                    var derived = selector.Level(displayed, level);
                    if (derived is not null && _subsets.ResolveLevel(derived) is { } shell)
                    {
                        displayed = derived;
                        model = shell;
                    }
                }
            }
            // The rotor test comes after the LOD swap, so a rotor pass draws only rotors and every
            // other pass skips them.
            if (entry.IsRotor != rotorsOnly) continue;
            if (glassOnly && !model.HasGlass) continue;

            if (model.Geometry.Bounds.Radius < minimumRadius) continue;
            var modelView = camera.CreateModelView(entry.Position, entry.Orientation);
            var local = model.Geometry.Bounds;
            if (FaceGroupBlending)
            {
                var age = modelView.TransformPoint(local.Centre).Z;
                _device.SetObjectFogRange(age - local.Radius, age + local.Radius);
            }
            // A rotor spins about its pivot, so it is culled with a sphere about
            // the pivot that covers the blades' farthest reach.
            var hasRotor = entry.HasRotor;
            // The rotor's bounds are taken about its pivot without its orientation, so the cull is
            // the same whatever the blade angle.
            var cullView = hasRotor ? camera.CreateModelView(entry.Position) : modelView;
            var cull = hasRotor ? RotorCullBounds(in local) : local;
            var viewCx = cull.Centre;
            // The centre is transformed by hand into view space; the frustum test and the
            // occlusion-distance test both use these coordinates.
            var cx = cullView.M11 * viewCx.X + cullView.M12 * viewCx.Y
                + cullView.M13 * viewCx.Z + cullView.M14;
            var cy = cullView.M21 * viewCx.X + cullView.M22 * viewCx.Y
                + cullView.M23 * viewCx.Z + cullView.M24;
            var cz = cullView.M31 * viewCx.X + cullView.M32 * viewCx.Y
                + cullView.M33 * viewCx.Z + cullView.M34;
            if ((fromEye && entry.EyeCulled)
                || !frustum.SphereVisible(cx, cy, cz, cull.Radius))
            {
                // Objects culled by the frustum or the eye cull can still reach the tracer when it
                // wants them.
                SubmitTracedOnly(scene, model, displayed, in modelView, needTraced);
                continue;
            }
            // Occlusion test against the unexpanded sphere.
            if (occlusionCulling && !hasRotor)
            {
                // Objects within the bounds' corner reach of the eye are never tested.
                var near = local.Radius * 1.7320509f + 0.5f;
                if (cx * cx + cy * cy + cz * cz > near * near)
                {
                    if (!model.Query.IsValid)
                    {
                        model.Query = _device.CreateOcclusionQuery();
                    }
                    // When the verdicts are stale the object is treated as visible but may still
                    // be queued, so a fresh verdict exists for the next frame.
                    var visible = verdictsStale || _device.OcclusionVisible(model.Query);
                    // The sample counter settles a frame late: hidden objects are
                    // re-tested every frame, visible ones every few frames.
                    if (!visible || (_frameState.FrameNumber + (long)model.Query.Id)
                        % VisibleRetestInterval == 0)
                    {
                        _queryQueue.Add(i);
                        _queryModels.Add(model);
                    }
                    if (!visible)
                    {
                        occluded++;
                        SubmitTracedOnly(scene, model, displayed, in modelView, needTraced);
                        continue;
                    }
                }
            }
            if (!ApplyClip(entry, fromEye, ref clipApplied)) continue;
            if (collectGlows) GatherGlows(displayed, in entry);
            var subsets = model.Subsets ?? _subsets.ResolveSubsets(scene, model, displayed);
            var cullMode = cullBackfaces && model.CanCull ? CullMode.Clockwise : CullMode.None;
            if (cullMode != applied)
            {
                _device.SetCullMode(cullMode);
                applied = cullMode;
            }
            if (entry.Moving)
            {
                // The world index keys each mover's motion slot.
                _device.SetObjectMotion(true, i + 1L);
                moving = true;
            }
            else if (moving)
            {
                _device.SetObjectMotion(false, 0);
                moving = false;
            }
            var lampLevel = model.LampFixture >= 0
                && Switchboard is { } board
                    ? board.LevelOf(model.LampFixture)
                    : 1f;
            foreach (var subset in subsets)
            {
                if (glassOnly && !subset.Material.Glass) continue;
                var subsetBlend = subset.Blend is SubsetBlend.Translucent
                    or SubsetBlend.Additive;
                // With fading on, a pass draws only the subsets whose blend kind matches it, so
                // faded subsets appear only in the blended pass. With fading off, the blended pass
                // draws nothing.
                if (fading ? subsetBlend != blendedOnly : blendedOnly) continue;
                if (fading)
                {
                    // The alpha reference is set only when it changes, and it is reset to 128
                    // after the loop.
                    var wanted = subset.Blend switch
                    {
                        SubsetBlend.Opaque => (byte)0,
                        SubsetBlend.AlphaTested => (byte)65,
                        _ => (byte)2,
                    };
                    if (wanted != alphaRef)
                    {
                        _device.SetAlphaReference(wanted);
                        alphaRef = wanted;
                    }
                }
                var material = subset.IsLamp && lampLevel < 1f
                    ? WorldSubsetResolver.Dimmed(subset.Material, lampLevel)
                    : subset.Material;
                if (rotorsOnly && material.Glass)
                    material = material with { Glass = false };
                _device.SetMaterialOverride(in material);
                // Lightmapped draws take the shading's lightmap gain on top of
                // the page scale.
                var lit = subset.Lightmap.IsValid;
                // Unlit draws keep the plain page scale.
                var objectScale = lit ? _lightmapPages.Scale * shading.LightmapGain
                    : _lightmapPages.Scale;
                if (objectScale != gainApplied)
                {
                    _device.SetLightmapScale(objectScale);
                    gainApplied = objectScale;
                }
                // Unlit draws take the fixed-function sun, turned into the pose's frame.
                // Rotors draw once per sample; everything else once.
                var samples = hasRotor ? entry.Rotor.SampleCount : 1;
                for (var s = 0; s < samples; s++)
                {
                    var orientation = hasRotor ? entry.Rotor.GetOrientation(s) : entry.Orientation;
                    var poseView = hasRotor
                        ? camera.CreateModelView(
                            entry.Position, orientation)
                        : modelView;
                    // The sun goes to the device only when it changes; the zero vector stands for
                    // no vertex sun and is restored after the loop.
                    var vertexSun = !lit && shading.Sun is { } sun
                        ? orientation.Transform(sun.Direction)
                        : Vector3f.Zero;
                    if (vertexSun != sunAnchor)
                    {
                        _device.SetVertexSun(vertexSun);
                        sunAnchor = vertexSun;
                    }
                    var blend = blendedOnly
                        ? subset.Blend == SubsetBlend.Additive
                            ? _additiveFaceGroups : BlendMode.Opaque
                        : rotorsOnly || glassOnly ? BlendMode.Opaque : BlendMode.Opaque;
                    DrawSubset(model.Mesh, in subset, poseView, blend, applied);
                    drawn++;
                    triangles += subset.TriangleCount;
                    if (subset.Lightmap.IsValid) lightmapped++;
                }
            }
        }

        if (occlusionCulling) _occlusionSettle.Observed(in camera);
        var first = rotorsOnly || glassOnly || blendedOnly;
        // The rotor, glass and blended passes add to the counts of the opaque pass drawn before
        // them; only the full opaque pass resets them to zero.
        LastDrawCount = (first ? LastDrawCount : 0) + drawn;
        LastTriangleCount = (first ? LastTriangleCount : 0) + triangles;
        LastLightmappedCount = (first ? LastLightmappedCount : 0) + lightmapped;
        LastOccludedCount = (first ? LastOccludedCount : 0) + occluded;
        // Every device state changed during the loop is put back to its default here, so the next
        // pass starts from a known state.
        if (alphaRef != 128) _device.SetAlphaReference(128);
        if (FaceGroupBlending) _device.SetObjectFogRange(0f, 0f);
        if (gainApplied is not 1f) _device.SetLightmapScale(1f);
        if (sunAnchor != Vector3f.Zero) _device.SetVertexSun(Vector3f.Zero);
        if (moving) _device.SetObjectMotion(false, 0);
        if (clipApplied is not null) _device.SetDrawClip(null);
    }

    /// <summary>Issues the occlusion queries queued by the last cull pass.</summary>
    public void IssueOcclusionQueries(in Camera3D camera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_queryQueue.Count == 0) return;
        _device.SetDepthState(DepthState.TestAndWrite);
        for (var q = 0; q < _queryQueue.Count; q++)
        {
            ref var entry = ref _frameState.Entries[_queryQueue[q]];
            var model = _queryModels[q];
            var modelView = camera.CreateModelView(entry.Position, entry.Orientation);
            var bounds = model.QueryBounds;
            _device.IssueOcclusionQuery(model.Query, in modelView, in bounds);
        }
        _queryQueue.Clear();
        _queryModels.Clear();
    }

    internal IEnumerable<string> DescribeFrameForTesting(GameTask owner)
        => _frameState.DescribeForTesting(owner);

    internal static int[] BuildDrawOrder(WorldScene scene)
    {
        var order = new int[scene.Placements.Count];
        for (var i = 0; i < order.Length; i++) order[i] = i;
        // Sorted by render group, then by instance name, then by index, so equal names still get a
        // fixed order.
        Array.Sort<int>(order,
            (left, right) =>
            {
                int layer = scene.Placements[left].RenderGroup
                    .CompareTo(scene.Placements[right].RenderGroup);
                if (layer != 0)
                {
                    return layer;
                }
                int byName = string.CompareOrdinal(
                    scene.Placements[left].Instance.Name,
                    scene.Placements[right].Instance.Name);
                // Falling back to the index keeps the sort deterministic.
                return byName == 0 ? left.CompareTo(right) : byName;
            });
        return order;
    }

    /// <summary>Submit one caster's subsets to retained-world tracing.</summary>
    private void SubmitTracedOnly(
        WorldScene scene, ResolvedWorldModel model,
        WorldPlacement displayed, in Matrix4f modelView, bool wanted)
    {
        if (!wanted) return;
        var subsets = model.Subsets;
        // Subsets resolve lazily when the model has not cached them.
        subsets ??= _subsets.ResolveSubsets(scene, model, displayed);
        // One fixture, one value — every lamp subset of a fixture dims together.
        var lampLevel = model.LampFixture >= 0
            && Switchboard is { } board
                ? board.LevelOf(model.LampFixture)
                : 1f;
        foreach (var subset in subsets)
            _device.SubmitTracedMesh(model.Mesh, subset.IndexOffset, subset.IndexCount,
                in modelView, subset.Diffuse, false,
                subset.IsLamp && lampLevel < 1f
                    ? WorldSubsetResolver.Dimmed(subset.Material, lampLevel) : subset.Material);
    }

    public void Dispose()
    {
        // A second call returns at once; queries are destroyed before the meshes they belong to.
        if (_disposed) return;
        _disposed = true;
        _subsets.DestroyResolvedQueries();
        _subsets.DestroyMeshes();
        _lightmapPages.Release();
        _textures.Release();
        _subsets.Clear();
    }
    /// <summary>Swap the scene's object lightmaps for a path-traced bake (or restore the shipped pages with null).</summary>
    public void SetBakedLightmaps(BakedLightmaps? baked, bool discardRetail = false)
    {
        _lightmapPages.ApplyBake(baked, discardRetail);
        // Resolved subsets carry their lightmap pages, so they are dropped to pick up the new
        // bake.
        _subsets.ForgetResolved();
        if (baked is null)
            _logger.Information(LogCategory, "Restored the shipped object lightmaps.");
        else
            _logger.Information(LogCategory,
                $"Applied a path-traced lightmap bake over {_lightmapPages.BakedEntryCount} object(s).");
    }
    private static BoundingSphere RotorCullBounds(in BoundingSphere bounds) =>
        new(Vector3f.Zero, bounds.Centre.Length + bounds.Radius);
    public PlacementPose DrawPoses =>
        _drawPoses ??= new PlacementPose(_transforms.TryGetDrawTransform);
    public IReadOnlyCollection<WorldPlacement> Movers => _frameState.Movers;

    public bool DrawOutline(WorldScene scene, Camera3D camera, int placementIndex,
        Bgra32 colour, float radius, bool throughWalls)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // An out-of-range index returns false instead of throwing.
        if (placementIndex < 0 || placementIndex >= scene.Placements.Count) return false;
        var placement = _transforms.DisplayedPlacement(scene.Placements[placementIndex]);
        var geometry = placement.BentGeometry ?? _subsets.GetGeometry(placement);
        if (geometry is null) return false;
        var mesh = placement.BentGeometry is not null
            ? _subsets.GetMesh(placement.TaskName, geometry)
            : _subsets.GetMesh(placement.Instance.Name, geometry);
        if (!mesh.IsValid) return false;
        _outlineRanges.Clear();
        foreach (var subset in geometry.Subsets)
            if (subset.IndexCount > 0)
                _outlineRanges.Add(new MeshDrawRange(subset.IndexOffset, subset.IndexCount));
        // Geometry with no indices draws no outline and returns false.
        if (_outlineRanges.Count == 0) return false;
        _transforms.ResolveDrawTransform(placement, out var position, out var orientation,
            out _, out _);
        var modelView = camera.CreateModelView(position, orientation);
        // The pose interpolation is zeroed so the outline uses the resolved pose as it stands, and
        // it is cleared afterwards.
        _device.SetPoseInterpolation(0, 0);
        _device.DrawOutline(mesh, CollectionsMarshal.AsSpan(_outlineRanges),
            in modelView, colour, radius, throughWalls);
        _device.ClearPoseInterpolation();
        return true;
    }
    public FentaTec.Game.World.LampDetector.Lamps Lamps
    {
        get => _subsets.Lamps;
        set => _subsets.Lamps = value;
    }

    public FentaTec.Game.World.LampSwitchboard Switchboard
    {
        get => _subsets.Switchboard;
        set => _subsets.Switchboard = value;
    }

    /// <summary>Material data for traced geometry.</summary>
    public MaterialLibrary Materials
    {
        get => _subsets.Materials;
        set => _subsets.Materials = value;
    }
    /// <summary>
    /// Reloads every cached texture and drops the resolved subsets
    /// (<see cref="WorldSubsetResolver.MeltResolvedSubsets"/>).
    /// </summary>
    public void ReloadTextures()
    {
        _textures.Reload();
        _subsets.MeltResolvedSubsets();
    }
    /// <summary>The detail pack the object textures sample, or null.</summary>
    public MaterialDetailPack? DetailMaps
    {
        get => _textures.DetailMaps;
        set => _textures.DetailMaps = value;
    }
    public TextureDecodeCache? Decoded
    {
        get => _textures.Decoded;
        set => _textures.Decoded = value;
    }
    /// <summary>
    /// Captures the scene's surface cache cards at <paramref name="cardResolution"/>,
    /// or null when nothing was captured.
    /// </summary>
    public (SurfaceCacheCapture.Result, SurfaceCacheInstances)? CaptureSurfaceCache(
        WorldScene scene, float cardResolution = 8f)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return _subsets.CaptureSurfaceCache(scene, cardResolution);
    }

    #region Glows

    /// <summary>
    /// Whether to collect the lit glow sources of the last <see cref="Draw"/> pass
    /// in its cull order.
    /// </summary>
    public bool CollectGlows { get; set; }

    /// <summary>The glows of the last <see cref="Draw"/>'s collected pass.</summary>
    public IReadOnlyList<WorldGlow> DrawnGlows => _drawnGlows;

    private readonly Dictionary<MefModel, MefGlow[]> _glowsOf = [];
    private readonly List<WorldGlow> _drawnGlows = [];

    // Every glow of one displayed placement, placed in world space from the
    // entry's pose; bent geometry and rotors are skipped.
    private void GatherGlows(WorldPlacement displayed, in WorldFrameEntry entry)
    {
        if (displayed.BentGeometry is not null || entry.HasRotor) return;
        // The glow array is cached once per model.
        if (!_glowsOf.TryGetValue(displayed.Model, out var all))
            _glowsOf[displayed.Model] = all = [.. displayed.Model.Glows];
        if (all.Length == 0) return;
        var inverse = entry.Orientation.Transposed();
        // The pose position is scaled by 4096 into the units the glow offsets use.
        var origin = entry.Position * 4096.0;
        foreach (var glow in all)
        {
            var worldPos = inverse.Transform(new Vector3d(
                glow.Position.X, glow.Position.Y, glow.Position.Z));
            _drawnGlows.Add(new WorldGlow(origin + worldPos, glow.Radius,
                new Bgra32(Channel(glow.Colour.Z), Channel(glow.Colour.Y),
                    Channel(glow.Colour.X), 255)));
        }
    }

    /// <summary>
    /// Values are clamped into 0 to 255, so negatives become 0 and values above 1 become 255.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)(value * 255f), 0, 255);

    #endregion Glows

    #region Placement index

    /// <summary>
    /// Every placed object whose world bounding sphere comes within
    /// <paramref name="reachMetres"/> of a point. Skips attached parts, task-typed
    /// objects and anything gone from the frame. Unsorted, each with its distance
    /// to the nearest point of the sphere.
    /// </summary>
    public List<(WorldPlacement Placement, double DistanceMetres)> PlacementsNear(
        WorldScene scene, Vector3d centreMetres, double reachMetres)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var near = new List<(WorldPlacement, double)>();
        foreach (var placement in scene.Placements)
        {
            if (placement.IsAttached || placement.MagicTaskTypeName.Length > 0 || IsGone(placement))
                continue;
            var geometry = placement.BentGeometry ?? _subsets.GetGeometry(placement);
            if (geometry is null)
                continue;
            var bounds = geometry.Bounds;
            var centre = CentreOf(placement, bounds);
            // The gap is negative inside the sphere and is reported as zero.
            var gap = (centre - centreMetres).Length - bounds.Radius;
            if (gap > reachMetres)
                continue;
            near.Add((placement, Math.Max(0, gap)));
        }
        return near;
    }

    /// <summary>
    /// Everything that rides <paramref name="holder"/>: its attached parts sharing
    /// its owner, plus free objects whose centre lies within
    /// <paramref name="reachMetres"/> of the holder's centre. Returned with each
    /// rider's world centre and whether it is attached.
    /// </summary>
    public List<(WorldPlacement Rider, Vector3d Centre, bool Attached)> RidersOf(
        WorldScene scene, WorldPlacement holder, double reachMetres)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(holder);
        var riders = new List<(WorldPlacement, Vector3d, bool)>();
        var held = holder.BentGeometry ?? _subsets.GetGeometry(holder);
        if (held is null)
            return riders;
        var heldCentre = CentreOf(holder, held.Bounds);
        foreach (var placement in scene.Placements)
        {
            if (ReferenceEquals(placement, holder) || IsGone(placement))
                continue;
            var geometry = placement.BentGeometry ?? _subsets.GetGeometry(placement);
            if (geometry is null)
                continue;
            // Attached parts with the holder's owner ride at any distance; every other attached or
            // task-typed object is skipped.
            var adrift = placement.IsAttached
                && ReferenceEquals(placement.Owner, holder.Owner);
            var centre = CentreOf(placement, geometry.Bounds);
            if (!adrift)
            {
                if (placement.IsAttached || placement.MagicTaskTypeName.Length != 0)
                    continue;
                if ((centre - heldCentre).Length > reachMetres)
                    continue;
            }
            riders.Add((placement, centre, adrift));
        }
        return riders;
    }

    /// <summary>Whether a placement is gone from the frame.</summary>
    private bool IsGone(WorldPlacement placement) =>
        placement.IsSuppressed || placement.IsRotor
        || _transforms.Shattered.Contains(placement) || _subsets.IsBreached(placement)
        || _transforms.IsBroken(placement);

    private static Vector3d CentreOf(WorldPlacement placement, BoundingSphere bounds)
    {
        // The bounds centre is in model space and is turned into world space with the transposed
        // orientation.
        var offset = placement.Orientation.Transposed().Transform(bounds.Centre);
        return placement.Position + new Vector3d(offset.X, offset.Y, offset.Z);
    }

    #endregion Placement index

    #region Shatter

    /// <summary>
    /// A shatter source for <paramref name="placement"/>, or null when it has no
    /// geometry. Each subset resolves to the texture its material names.
    /// </summary>
    public ShatterSource? ShatterSourceOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        var geometry = placement.BentGeometry ?? _subsets.GetGeometry(placement);
        if (geometry is null)
            return null;
        var textures = new TextureHandle[geometry.Subsets.Length];
        for (var i = 0; i < textures.Length; i++)
        {
            var subset = geometry.Subsets[i];
            textures[i] = subset.HasMaterial && placement.Pack.TryGetTextureName(
                    placement.Instance, subset.MaterialSlot, out var name)
                ? _textures.GetTexture(name)
                : TextureHandle.None;
        }
        return new ShatterSource(placement, geometry, textures);
    }

    /// <summary>
    /// Stops drawing <paramref name="placement"/> — its shatter sequence began. Idempotent.
    /// </summary>
    public void Shatter(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Adding an already shattered placement again changes nothing.
        _transforms.Shattered.Add(placement);
        _frameState.Invalidate();
    }

    /// <summary>
    /// Replaces <paramref name="placement"/>'s drawn geometry with a damaged variant
    /// (<see cref="ShatterSourceOf"/> reads the intact pack).
    /// </summary>
    public bool Breach(WorldPlacement placement, MeshGeometry holed)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(holed);
        var breached = _subsets.Breach(placement, holed);
        _frameState.Invalidate();
        return breached;
    }

    /// <summary>
    /// Clears the shattered set and every breach, restoring those placements.
    /// </summary>
    public void MendShattered()
    {
        _transforms.Shattered.Clear();
        _subsets.MendBreaches();
        _frameState.Invalidate();
    }
    #endregion

    #region Subset rasteriser
    private void DrawSubset(MeshHandle mesh, in WorldSubsetDraw subset, in Matrix4f modelView,
        BlendMode blend, CullMode applied)
    {
        // With culling off, the subset's trailing skin indices draw separately
        // under clockwise culling.
        var reverseCount = applied is CullMode.None
            ? Math.Clamp(subset.SkinIndexCount, 0, subset.IndexCount) : 0;
        var plainCount = subset.IndexCount - reverseCount;
        if (plainCount > 0)
            _device.DrawMesh(mesh, subset.IndexOffset, plainCount, in modelView,
                subset.Diffuse, subset.Lightmap, blend);
        if (reverseCount > 0)
        {
            _device.SetCullMode(CullMode.Clockwise);
            _device.DrawMesh(mesh, subset.IndexOffset + plainCount, reverseCount,
                in modelView, subset.Diffuse, subset.Lightmap, blend);
            // The caller's cull mode is restored so later subsets keep the state the loop tracks
            // in its applied variable.
            _device.SetCullMode(applied);
        }
    }
    #endregion
    /// <summary>Visibility gate (null = none).</summary>
    public IPlacementVisibility? Visibility
    {
        get => _frameState.Visibility;
        set => _frameState.Visibility = value;
    }

    private bool ApplyClip(in WorldFrameEntry entry, bool fromEye, ref ViewClip? applied)
    {
        ViewClip? wanted = fromEye ? entry.Clip : null;
        // An empty clip hides the entry entirely.
        if (wanted is { IsEmpty: true }) return false;
        // The clip is sent to the device only when it differs from the one already applied.
        if (wanted != applied)
        {
            _device.SetDrawClip(wanted);
            applied = wanted;
        }
        return true;
    }

    void IWorldPresenter.IssueOcclusionQueries(in Camera3D camera) => IssueOcclusionQueries(in camera);
}
