/*
 * Implements the graphics device interfaces without a GPU: each call either appends its arguments
 * to a public list, bumps a counter, stores the latest value in a property, or does nothing, and
 * tests read these members back afterwards. Mesh creation keeps CPU copies of vertices and indices
 * in dictionaries keyed by handle id, with side tables for storage meshes and animated meshes that
 * the upload and update methods check before writing. The scene-capture, pass, shadow-cascade and
 * card-capture methods share IsCapturing, CurrentPass and IsCapturingCards as a small state
 * machine and throw GraphicsDeviceException when called out of order. DrawMesh copies the draw
 * state set beforehand into each recorded call, so what a test sees depends on the order of Set
 * calls before the draw. Every list append goes through Record, which drops the entry while
 * IsRecording is false.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Headless;

/// <summary>
/// A <see cref="IGraphicsDevice"/> that performs no graphics and records what it was asked to do. The
/// tests run on a machine with no display, and rendering cannot otherwise be verified in a unit test:
/// the draw calls pass to the recording.
/// </summary>
public sealed class RecordingGraphicsDevice : IGraphicsDevice
{
    /// <summary>
    /// One 2D draw as DrawTriangles2D received it, holding array copies of the spans. QuadCount
    /// uses integer division on the vertex count only, so 6 vertices count as 1 quad and 3 vertices
    /// as 0; the index array is not consulted.
    /// </summary>
    public sealed record DrawCall(
        Vertex2D[] Vertices,
        ushort[] Indices,
        TextureHandle Texture,
        BlendMode Blend)
    {
        /// <summary>
        /// How many quads this call draws on its own, for tests that measure a batch. A quad is
        /// four vertices; the result is zero when there is nothing to draw.
        /// </summary>
        public int QuadCount => Vertices.Length / 4;
    }

    /// <summary>
    /// One mesh draw together with the device state that was current when DrawMesh ran.
    /// TriangleCount is integer division of IndexCount, so 7 indices report 2 triangles;
    /// IndexOffset plays no part in it.
    /// </summary>
    public sealed record MeshDrawCall(
        MeshHandle Mesh,
        int IndexOffset,
        int IndexCount,
        Matrix4f ModelView,
        TextureHandle Diffuse,
        TextureHandle Lightmap,
        BlendMode Blend,
        DepthState DepthState,
        CullMode CullMode,
        SceneFog Fog = default,
        Vector3f ModelAmbient = default,
        float LightmapScale = 1f,
        Vector3f VertexSun = default,
        FogTarget FogTarget = FogTarget.Scene)
    {
        /// <summary>
        /// How many triangles this call draws on its own, for tests that measure a submission.
        /// </summary>
        public int TriangleCount => IndexCount / 3;
    }

    /// <summary>
    /// Fixed ids for the scene and card attachment handles returned by the properties further down;
    /// each of those properties builds a new handle from its id on every read, so repeated reads
    /// give the same id. The shown texture, volume and cube counters start at 1, 10000 and 20000.
    /// </summary>
    private const uint CardAlbedoId = 90001u;
    private const uint CardNormalId = 90002u;
    private const uint CardMaterialId = 90003u;
    private const uint CardDepthId = 90004u;
    private const uint SceneDepthId = 90005u;
    private const uint SceneNormalId = 90006u;
    private const uint SceneColourId = 90007u;

    /// <summary>
    /// Lists in this class fill in call order and only through Record, so they stay unchanged while
    /// IsRecording is false.
    /// </summary>
    public List<DrawCall> Draws { get; } = [];
    public List<Bgra32> Clears { get; } = [];
    /// <summary>
    /// Latest-value properties such as CurrentMode are overwritten on each call and are not gated
    /// by IsRecording.
    /// </summary>
    public DisplayMode CurrentMode { get; private set; } = DisplayMode.Default;
    /// <summary>
    /// DepthClearCount and SwapCount increment on every call, whether or not IsRecording is set.
    /// </summary>
    public int DepthClearCount { get; private set; }
    public int SwapCount { get; private set; }
    public bool VSyncEnabled { get; set; }
    public Matrix4f Projection { get; private set; } = Matrix4f.Identity;
    public List<SurfaceMaterial> Materials { get; } = [];
    public float LightmapScale { get; private set; } = 1f;

    /// <summary>
    /// One pair per SetSceneSun call, in call order.
    /// </summary>
    public List<(Vector3f Ambient, Vector3f Colour)> SceneSuns { get; } = [];

    /// <summary>
    /// Holds only the most recent value from SetAlphaReference and starts at 128 until that is
    /// called; AlphaReferences below keeps every value passed.
    /// </summary>
    public byte AlphaReference { get; private set; } = 128;

    public List<byte> AlphaReferences { get; } = [];
    /// <summary>
    /// Mesh handles drawn through DrawMesh while ObjectMotion was true, appended before the
    /// matching MeshDraws entry.
    /// </summary>
    public List<MeshHandle> MovingDraws { get; } = [];

    public List<Matrix4f?> PreviousPoses { get; } = [];
    /// <summary>
    /// One entry per SetPoseInterpolation or ClearPoseInterpolation call; a null entry marks a
    /// clear.
    /// </summary>
    public List<(float CurrentBlend, float PreviousBlend)?> PoseInterpolations { get; } = [];
    public SceneFog Fog { get; private set; } = SceneFog.None;
    public Vector3f ModelAmbient { get; private set; } = Vector3f.One;
    public List<TextureHandle> EnvironmentCubes { get; } = [];
    public List<ReflectionSettings> Reflections { get; } = [];
    public List<ColourLookupTable> ColourLookups { get; } = [];
    public List<DebugView> DebugViews { get; } = [];
    public List<VolumetricFogSettings> Fogs { get; } = [];
    public List<WetnessSettings> Wetness { get; } = [];
    public List<(TextureHandle Map, ShelterMapTransform Transform)> ShelterMaps { get; } = [];

    /// <summary>
    /// Takes the next id from _nextMesh and stores copies of both spans. It adds nothing to the
    /// storage or animated side tables, so UploadMeshRange and UpdateAnimatedMesh both reject a
    /// handle made here.
    /// </summary>
    public MeshHandle CreateMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
    {
        MeshHandle handle = new(_nextMesh++);
        Meshes[handle.Id] = (vertices.ToArray(), indices.ToArray());
        return handle;
    }

    /// <summary>
    /// Allocates zero-filled vertex and index arrays of the requested sizes and registers them as a
    /// storage mesh, the only kind UploadMeshRange accepts. Both capacities must be at least one.
    /// </summary>
    public MeshHandle CreateMeshStorage(int vertexCapacity, int indexCapacity)
    {
        if (vertexCapacity <= 0 || indexCapacity <= 0)
        {
            throw new ArgumentException($"A storage mesh needs positive capacities, got {vertexCapacity} vertices and {indexCapacity} indices.", nameof(vertexCapacity));
        }

        // A 16-bit index reaches vertices 0 to 65535, so a capacity of 65536 is accepted and 65537
        // throws. The index capacity has no upper bound here.
        if (vertexCapacity > ushort.MaxValue + 1)
        {
            throw new ArgumentException($"A 16-bit index buffer addresses at most {ushort.MaxValue + 1} vertices, got {vertexCapacity}.", nameof(vertexCapacity));
        }

        MeshHandle handle = new(_nextMesh++);
        // The arrays start zeroed and MeshRangeUploads starts at 0, so a test can tell a storage
        // mesh that was never filled from one that was.
        Meshes[handle.Id] = (new Vertex3D[vertexCapacity], new ushort[indexCapacity]);
        MeshStorageCapacities[handle.Id] = (vertexCapacity, indexCapacity);
        MeshRangeUploads[handle.Id] = 0;
        return handle;
    }

    /// <summary>
    /// Writes a vertex range and an index range into a storage mesh's arrays in place and counts
    /// the upload. The handle must be in Meshes and must have come from CreateMeshStorage;
    /// otherwise an ArgumentException names the cause.
    /// </summary>
    public void UploadMeshRange(MeshHandle mesh, int vertexOffset, ReadOnlySpan<Vertex3D> vertices, int indexOffset, ReadOnlySpan<ushort> indices)
    {
        if (!Meshes.TryGetValue(mesh.Id, out var stored))
        {
            throw new ArgumentException($"{mesh} does not belong to this device.", nameof(mesh));
        }

        if (!MeshStorageCapacities.TryGetValue(mesh.Id, out var capacity))
        {
            throw new ArgumentException($"{mesh} was not created with {nameof(CreateMeshStorage)}.", nameof(mesh));
        }

        // Each range must sit wholly inside its capacity: with a vertex capacity of 100, offset 97
        // with 3 vertices ends at 100 and passes, while offset 98 with 3 vertices ends at 101 and
        // throws. Both ranges are checked before either is copied, so a rejected call writes
        // nothing.
        if (vertexOffset < 0 || vertexOffset + vertices.Length > capacity.VertexCapacity)
        {
            throw new ArgumentException($"Vertices {vertexOffset}..{vertexOffset + vertices.Length} lie outside the mesh's capacity of {capacity.VertexCapacity}.", nameof(vertices));
        }

        if (indexOffset < 0 || indexOffset + indices.Length > capacity.IndexCapacity)
        {
            throw new ArgumentException($"Indices {indexOffset}..{indexOffset + indices.Length} lie outside the mesh's capacity of {capacity.IndexCapacity}.", nameof(indices));
        }

        // The copies land in the arrays already held in Meshes, so slots outside the two ranges
        // keep their earlier contents, and an empty span copies nothing but still counts as an
        // upload.
        vertices.CopyTo(stored.Vertices.AsSpan(vertexOffset));
        indices.CopyTo(stored.Indices.AsSpan(indexOffset));
        MeshRangeUploads[mesh.Id]++;
    }

    /// <summary>
    /// The managed thread id of each CreateAnimatedMesh and UpdateAnimatedMesh call, so a test can
    /// check which thread touched animated meshes.
    /// </summary>
    public List<int> AnimatedMeshThreadIds { get; } = [];

    /// <summary>
    /// Creates an ordinary mesh and then registers it as animated by giving it a previous-pose
    /// stream and an update count of 0.
    /// </summary>
    public MeshHandle CreateAnimatedMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
    {
        Record(AnimatedMeshThreadIds, Environment.CurrentManagedThreadId);
        MeshHandle handle = CreateMesh(vertices, indices);
        // The previous pose starts as a separate copy of the first pose, so before any update both
        // streams hold the same vertices.
        PreviousPoseStreams[handle.Id] = vertices.ToArray();
        AnimatedMeshUpdates[handle.Id] = 0;
        return handle;
    }

    /// <summary>
    /// Replaces an animated mesh's current pose and moves the old one into PreviousPoseStreams,
    /// counting the update. The handle must exist and must come from CreateAnimatedMesh.
    /// </summary>
    public void UpdateAnimatedMesh(MeshHandle mesh, ReadOnlySpan<Vertex3D> vertices)
    {
        Record(AnimatedMeshThreadIds, Environment.CurrentManagedThreadId);
        if (!Meshes.TryGetValue(mesh.Id, out var stored))
        {
            throw new ArgumentException($"{mesh} does not belong to this device.", nameof(mesh));
        }

        if (!PreviousPoseStreams.ContainsKey(mesh.Id))
        {
            throw new ArgumentException($"{mesh} was not created with {nameof(CreateAnimatedMesh)}.", nameof(mesh));
        }

        // Fewer vertices than the mesh holds are allowed; only more than it holds throws.
        if (vertices.Length > stored.Vertices.Length)
        {
            throw new ArgumentException($"An animated mesh holds {stored.Vertices.Length} vertices, got {vertices.Length}.", nameof(vertices));
        }

        // The new pose starts as a clone of the current one and the incoming vertices overwrite
        // its front: with a 10-vertex mesh and 4 new vertices, slots 0–3 take the new values and
        // 4–9 keep the previous pose's values.
        Vertex3D[] pose = (Vertex3D[])stored.Vertices.Clone();
        vertices.CopyTo(pose);
        // The old array is moved to the previous stream before Meshes points at the new one;
        // because the new pose is a fresh array, the previous stream is never written through
        // afterwards.
        PreviousPoseStreams[mesh.Id] = stored.Vertices;
        Meshes[mesh.Id] = (pose, stored.Indices);
        AnimatedMeshUpdates[mesh.Id]++;
    }

    /// <summary>
    /// Removes the id from all five mesh tables; ids that are absent from some or all of them are
    /// ignored by Dictionary.Remove, so any handle can be passed.
    /// </summary>
    public void DestroyMesh(MeshHandle mesh)
    {
        Meshes.Remove(mesh.Id);
        PreviousPoseStreams.Remove(mesh.Id);
        AnimatedMeshUpdates.Remove(mesh.Id);
        MeshStorageCapacities.Remove(mesh.Id);
        MeshRangeUploads.Remove(mesh.Id);
    }

    /// <summary>
    /// Mesh ids start at 1 and only increase, so an id is never issued twice even after
    /// DestroyMesh.
    /// </summary>
    private uint _nextMesh = 1;

    /// <summary>
    /// Per-mesh CPU copies keyed by handle id; the other dictionaries hold extra data only for
    /// meshes created as storage or animated meshes.
    /// </summary>
    public Dictionary<uint, (Vertex3D[] Vertices, ushort[] Indices)> Meshes { get; } = [];
    public Dictionary<uint, (int VertexCapacity, int IndexCapacity)> MeshStorageCapacities { get; } = [];
    public Dictionary<uint, int> MeshRangeUploads { get; } = [];
    public Dictionary<uint, Vertex3D[]> PreviousPoseStreams { get; } = [];
    public Dictionary<uint, int> AnimatedMeshUpdates { get; } = [];
    /// <summary>
    /// One entry per SubmitShadowCaster call with the handle, model-view matrix and index count it
    /// was given.
    /// </summary>
    public List<(MeshHandle Mesh, FentaTec.Core.Numerics.Matrix4f ModelView, int IndexCount)> ShadowCasters { get; } = [];
    private uint _nextOcclusionQuery = 1;

    /// <summary>
    /// Query handles count up from 1 and are not tracked further; issuing and destroying them do
    /// nothing.
    /// </summary>
    public OcclusionQueryHandle CreateOcclusionQuery() => new(_nextOcclusionQuery++);

    /// <summary>
    /// Every query reports visible, so code that culls on occlusion draws everything against this
    /// device.
    /// </summary>
    public bool OcclusionVisible(OcclusionQueryHandle query) => true;

    public void IssueOcclusionQuery(OcclusionQueryHandle query, in Matrix4f modelView, in OcclusionBounds bounds)
    {
    }

    public void DestroyOcclusionQuery(OcclusionQueryHandle query)
    {
    }

    /// <summary>
    /// Set by an accepted BeginSceneCapture and cleared by EndSceneCapture; BeginPass and
    /// ResolveScene both check it.
    /// </summary>
    public bool IsCapturing { get; private set; }

    /// <summary>
    /// The pass now open, or <see cref="ScenePass.None"/>.
    /// </summary>
    public ScenePass CurrentPass { get; private set; }

    /// <summary>
    /// Makes every capture refused while set, so a frame that asked can be tested on the plainer path.
    /// </summary>
    public bool RefuseSceneCapture { get; set; }

    /// <summary>
    /// SceneCaptures gets one entry per accepted capture, Passes one per BeginPass, and Resolves
    /// one per accepted ResolveScene, each in call order.
    /// </summary>
    public List<SceneTargetDescription> SceneCaptures { get; } = [];
    public List<ScenePass> Passes { get; } = [];
    public List<PostProcessSettings> Resolves { get; } = [];

    /// <summary>
    /// Settable value with no behaviour in this class.
    /// </summary>
    public float SceneExposure { get; set; } = 1f;

    public List<ShadowSettings> Shadows { get; } = [];

    /// <summary>
    /// The cascade index of each BeginShadowCascade call that returned true; refused cascades leave
    /// no entry.
    /// </summary>
    public List<int> ShadowCascadesRendered { get; } = [];

    /// <summary>
    /// Every temporal configuration the frame published, in order.
    /// </summary>
    public List<TemporalAaSettings> Temporal { get; } = [];

    /// <summary>
    /// Every invalidation of the accumulated history, with the reason given each time.
    /// </summary>
    public List<HistoryResetReason> HistoryResets { get; } = [];

    /// <summary>
    /// Every reconstruction query, in order.
    /// </summary>
    public List<ReconstructionRequest> ReconstructionRequests { get; } = [];

    /// <summary>
    /// The plan the device returns. Defaults to the engine's own; a test sets it to exercise
    /// another answer.
    /// </summary>
    public Func<ReconstructionRequest, ReconstructionPlan> ReconstructionAnswer { get; set; } =
        _ => ReconstructionPlan.Engine(string.Empty);

    /// <summary>
    /// Why each kind of reconstruction declines.
    /// </summary>
    public IReadOnlyDictionary<ReconstructionKind, string> ReconstructionSupport { get; set; } =
        new Dictionary<ReconstructionKind, string> { [ReconstructionKind.Engine] = string.Empty };

    public bool RawLighting { get; set; }

    /// <summary>
    /// Set to true only by an accepted BeginSceneCapture; ResolveScene throws while it is false.
    /// </summary>
    private bool _sceneCaptured;

    /// <summary>
    /// Ordinary 2D texture handles count up from 1.
    /// </summary>
    private uint _nextTexture = 1;

    public List<TextureDescription> Textures { get; } = [];

    /// <summary>
    /// Every detail-layer binding, in order, with the diffuse handle it was bound to.
    /// </summary>
    public List<(TextureHandle Diffuse, TextureHandle Detail)> TextureDetails { get; } = [];
    /// <summary>
    /// Edge length of each cube this device made, keyed by handle id, so UpdateCubeFace can reject
    /// foreign handles and check face sizes.
    /// </summary>
    private readonly Dictionary<uint, int> _cubeEdges = [];
    /// <summary>
    /// Volume and storage textures share this counter starting at 10000; cubes use their own
    /// counter starting at 20000.
    /// </summary>
    private uint _nextVolumeId = 10_000u;
    private uint _nextCubeId = 20_000u;

    /// <summary>
    /// Three-dimensional textures this device issued, which a voxel irradiance volume's lighting lives
    /// in. Kept separate from <see cref="Textures"/>, which is two-dimensional.
    /// </summary>
    public List<(string Name, int Width, int Height, int Depth, VolumeFormat Format)> VolumeTextures { get; } = [];

    /// <summary>
    /// Cube textures this device made, in order, each with the edge its six faces were sized to.
    /// Kept apart from <see cref="VolumeTextures"/>.
    /// </summary>
    public List<(string Name, int Edge)> CubeTextures { get; } = [];

    /// <summary>
    /// Each accepted cube face upload with a copy of its pixels, so later changes to the caller's
    /// buffer do not alter the recording.
    /// </summary>
    public List<(TextureHandle Cube, int Face, Bgra32[] Pixels)> CubeFaceUploads { get; } = [];

    /// <summary>
    /// One entry per SetTextureQuality and SetTextureLodBias call respectively.
    /// </summary>
    public List<int> TextureQuality { get; } = [];
    public List<float> TextureLodBiases { get; } = [];

    /// <summary>
    /// Returned as is by StageTimings; nothing here adds to it, so a test fills it to feed timing
    /// readers.
    /// </summary>
    public List<RenderStageTiming> Timings { get; } = [];

    /// <summary>
    /// What <see cref="GpuMeasuredTiming"/> reports, in milliseconds. Defaults to nothing measured; a
    /// test sets it to exercise the path that reads the figures out.
    /// </summary>
    public GpuFrameTiming MeasuredTiming { get; set; }

    /// <summary>
    /// Whether the work submitted before the most recent <see cref="MarkRecordedWork"/> had finished.
    /// Defaults to true; a test sets false to keep that work in flight while another is marked.
    /// </summary>
    public bool SubmittedWorkComplete { get; set; } = true;
    /// <summary>
    /// Counts MarkRecordedWork calls regardless of IsRecording.
    /// </summary>
    public int WorkMarkers { get; private set; }

    /// <summary>
    /// Counts ReleaseWorld calls; CardCaptures and CardPages record the sizes and rectangles passed
    /// to the card capture methods.
    /// </summary>
    public int WorldReleaseCount { get; private set; }
    public List<(int Width, int Height)> CardCaptures { get; } = [];
    public List<(int X, int Y, int Width, int Height)> CardPages { get; } = [];
    public List<string> ComputeShaders { get; } = [];
    public List<(ComputeShaderHandle Shader, int X, int Y, int Z)> Dispatches { get; } = [];
    public List<MemoryBarrierScope> Barriers { get; } = [];
    /// <summary>
    /// Compute shader and storage buffer handles each count up from 1 on separate counters.
    /// </summary>
    private uint _nextComputeId = 1;
    private uint _nextBufferId = 1;

    /// <summary>
    /// Whether queries record. A test clears it to exercise the state outside a frame.
    /// </summary>
    public bool IsRecording { get; set; } = true;

    /// <summary>
    /// Fixed capabilities reported to the renderer: two texture units, 4096 maximum texture size,
    /// non-power-of-two textures, scene capture, float render targets and up to 4 samples.
    /// </summary>
    public GraphicsCapabilities Capabilities { get; } = new(
        TextureUnits: 2,
        MaxTextureSize: 4096,
        SupportsNonPowerOfTwoTextures: true,
        Renderer: "recording")
    {
        SupportsSceneCapture = true,
        SupportsFloatRenderTargets = true,
        MaxSampleCount = 4,
    };

    /// <summary>
    /// Explicit interface members that forward to the public methods of the same name, so tests can
    /// call those methods directly on this class and get the same recording.
    /// </summary>
    void IGraphicsDevice.SetFog(in SceneFog fog) => SetFog(in fog);
    void IGraphicsDevice.ResolveScene(in PostProcessSettings post) => ResolveScene(in post);
    void IGraphicsDevice.DrawWater(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle cube, in WaterShading shading)
        => DrawWater(mesh, indexOffset, indexCount, in modelView, cube, in shading);

    void IDisplayDevice.SetMode(in DisplayMode mode) => SetMode(in mode);
    void IDisplayDevice.SetViewport(in Viewport viewport) => SetViewport(in viewport);
    void IDisplayDevice.DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings)
        => DrawLoadingBackdrop(texture, in settings);
    void IDisplayDevice.ComposeHudLayer(in HudFxSettings fx) => ComposeHudLayer(in fx);
    bool IDisplayDevice.DrawMapFeed(in MapFeedSettings feed) => DrawMapFeed(in feed);

    TextureHandle ITextureDevice.CreateTexture(in TextureDescription description, ReadOnlySpan<Bgra32> pixels) => CreateTexture(in description, pixels);

    void IDrawStateDevice.SetProjection(in Matrix4f projection) => SetProjection(in projection);

    void IDrawStateDevice.SetMaterialOverride(in SurfaceMaterial material) => SetMaterialOverride(in material);

    void ISceneEnvironmentDevice.SetVolumetricFog(in VolumetricFogSettings fog, Vector3f cameraPosition, ReadOnlySpan<LocalFogVolume> volumes) => SetVolumetricFog(in fog, cameraPosition, volumes);

    void ISceneEnvironmentDevice.SetWetness(in WetnessSettings wetness) => SetWetness(in wetness);

    void ISceneEnvironmentDevice.SetShelterMap(TextureHandle map, in ShelterMapTransform transform) => SetShelterMap(map, in transform);

    void ISceneEnvironmentDevice.SetReflections(in ReflectionSettings settings) => SetReflections(in settings);

    void ISceneLightingDevice.SetSurfaceCache(in SurfaceCacheBinding binding) => SetSurfaceCache(in binding);

    void ISceneLightingDevice.SetFlashlight(in FlashlightLight light) => SetFlashlight(in light);

    void ISceneLightingDevice.SetIrradianceVolumeSettings(in IrradianceVolumeSettings settings) => SetIrradianceVolumeSettings(in settings);

    void ISceneLightingDevice.SetAmbientOcclusion(in AmbientOcclusionSettings settings) => SetAmbientOcclusion(in settings);

    void ISceneLightingDevice.SetLighting(in SceneLighting lighting) => SetLighting(in lighting);

    void ITracedWorldDevice.SubmitShadowCaster(MeshHandle mesh, in Matrix4f modelView, int indexCount) => SubmitShadowCaster(mesh, in modelView, indexCount);

    bool IScenePassDevice.BeginSceneCapture(in SceneTargetDescription description) => BeginSceneCapture(in description);

    void IMeshDrawDevice.DrawMesh(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend) => DrawMesh(mesh, indexOffset, indexCount, in modelView, diffuse, lightmap, blend);

    void IMeshDrawDevice.DrawMeshRanges(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend) => DrawMeshRanges(mesh, ranges, in modelView, diffuse, lightmap, blend);

    void IMeshDrawDevice.DrawOutline(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, Bgra32 colour, float radius, bool throughWalls) => DrawOutline(mesh, ranges, in modelView, colour, radius, throughWalls);

    void IMeshDrawDevice.DrawSilhouette(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, SilhouetteGroup group) => DrawSilhouette(mesh, ranges, in modelView, group);

    void IComputeDevice.SetComputeUniform(ComputeShaderHandle shader, string name, in Vector3f value) => SetComputeUniform(shader, name, in value);

    void IOcclusionQueryDevice.IssueOcclusionQuery(OcclusionQueryHandle query, in Matrix4f modelView, in OcclusionBounds bounds) => IssueOcclusionQuery(query, in modelView, in bounds);

    void ITemporalDevice.SetTemporalAntiAliasing(in TemporalAaSettings settings, in Matrix4f projection, Vector3d cameraPosition, FentaTec.Core.Numerics.Matrix3f viewToWorld) => SetTemporalAntiAliasing(in settings, in projection, cameraPosition, viewToWorld);

    ReconstructionPlan ITemporalDevice.PlanReconstruction(in ReconstructionRequest request) => PlanReconstruction(in request);

    void IShadowDevice.SetShadows(in ShadowSettings settings, ReadOnlySpan<ShadowCascade> cascades, in DepthUnprojection unprojection, Matrix3f viewToWorld) => SetShadows(in settings, cascades, in unprojection, viewToWorld);

    void ITerrainArenaDevice.PlaceTerrainChunk(int slot, in Matrix4f modelView) => PlaceTerrainChunk(slot, in modelView);

    /// <summary>
    /// Stores only the latest mode; earlier modes are not kept.
    /// </summary>
    public void SetMode(in DisplayMode mode) => CurrentMode = mode;

    public void Clear(Bgra32 color) => Record(Clears, color);

    public void ClearDepth() => DepthClearCount++;

    public void SwapBuffers() => SwapCount++;

    /// <summary>
    /// Viewport changes are accepted and discarded.
    /// </summary>
    public void SetViewport(in Viewport viewport)
    {
    }

    public void BlitPixels(
        int x,
        int y,
        int width,
        int height,
        ReadOnlySpan<Bgra32> pixels)
    {
    }

    /// <summary>
    /// Fills the destination with default pixels, so any frame capture reads back as all zeros
    /// whatever was drawn.
    /// </summary>
    public void CaptureFrame(int width, int height, Span<Bgra32> destination)
        => destination.Clear();

    public void CopyFrameToTexture(TextureHandle texture, int width, int height)
    {
    }

    public void DrawLoadingBackdrop(
        TextureHandle texture,
        in LoadingBackdropSettings settings)
    {
    }

    /// <summary>
    /// Records a DrawCall holding array copies of both spans, since spans cannot be stored after
    /// the call returns.
    /// </summary>
    public void DrawTriangles2D(
        ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices,
        TextureHandle texture,
        BlendMode blend)
        => Record(Draws, new DrawCall(vertices.ToArray(), indices.ToArray(), texture, blend));

    public void Set2DProjection(int width, int height)
    {
    }

    /// <summary>
    /// DepthState and CullMode are latest-value properties that DrawMesh copies into each
    /// MeshDrawCall.
    /// </summary>
    public DepthState DepthState { get; private set; }
    public CullMode CullMode { get; private set; }

    /// <summary>
    /// Appends every override in call order; there is no matching clear.
    /// </summary>
    public void SetMaterialOverride(in SurfaceMaterial material) => Record(Materials, material);

    public Vector3f VertexSun { get; private set; }

    /// <summary>
    /// LightmapScale starts at 1 and DrawMesh copies its current value into each recorded call.
    /// </summary>
    public void SetLightmapScale(float scale) => LightmapScale = scale;

    public void SetSceneSun(Vector3f ambient, Vector3f colour) => Record(SceneSuns, (ambient, colour));

    public void SetVertexSun(Vector3f towardsSun) => VertexSun = towardsSun;

    public FogTarget FogTarget { get; private set; }

    public void SetFogTarget(FogTarget target) => FogTarget = target;

    public void SetAlphaHash(float seed)
    {
    }

    /// <summary>
    /// Keeps the latest value in AlphaReference and also appends it to AlphaReferences, so tests
    /// can check both the current value and the history.
    /// </summary>
    public void SetAlphaReference(byte reference)
    {
        AlphaReference = reference;
        Record(AlphaReferences, reference);
    }

    public bool FirstPersonGeometry { get; private set; }

    public void SetFirstPersonGeometry(bool firstPerson) => FirstPersonGeometry = firstPerson;

    public bool ObjectMotion { get; private set; }

    /// <summary>
    /// Only the flag is stored; the identity argument is ignored. DrawMesh reads the flag to decide
    /// whether to add to MovingDraws.
    /// </summary>
    public void SetObjectMotion(bool moving, long identity = 0L) => ObjectMotion = moving;

    public float MaterialDetail { get; private set; }

    public void SetMaterialDetail(float strength) => MaterialDetail = strength;

    public void SetFloorGloss(float gloss)
    {
    }

    /// <summary>
    /// The explicit nullable type argument lets the tuple and the null from ClearPoseInterpolation
    /// share one list.
    /// </summary>
    public void SetPoseInterpolation(float currentBlend, float previousBlend)
        => Record<(float CurrentBlend, float PreviousBlend)?>(PoseInterpolations, (currentBlend, previousBlend));

    public void ClearPoseInterpolation() => Record(PoseInterpolations, null);

    public void SetDepthState(DepthState state) => DepthState = state;

    public void SetCullMode(CullMode mode) => CullMode = mode;

    public void SetProjection(in Matrix4f projection) => Projection = projection;

    /// <summary>
    /// Stores all four values as one tuple; ClearDetailFade sets it back to null, so null means no
    /// fade is active.
    /// </summary>
    public void SetDetailFade(float scale, float offset, float slope, bool fadeAlpha)
        => DetailFade = (scale, offset, slope, fadeAlpha);

    public void ClearDetailFade() => DetailFade = null;

    public (float Scale, float Offset, float Slope, bool FadeAlpha)? DetailFade { get; private set; }

    public void SetFog(in SceneFog fog) => Fog = fog;

    public void SetModelAmbient(Vector3f ambient) => ModelAmbient = ambient;

    public TextureHandle EnvironmentCube { get; private set; }

    /// <summary>
    /// Keeps the current cube and also appends it to EnvironmentCubes.
    /// </summary>
    public void SetEnvironmentCube(TextureHandle cube)
    {
        EnvironmentCube = cube;
        Record(EnvironmentCubes, cube);
    }

    public void SetReflections(in ReflectionSettings settings) => Record(Reflections, settings);

    public void SetColourLookup(ColourLookupTable table) => Record(ColourLookups, table);

    public void SetDebugView(DebugView view) => Record(DebugViews, view);

    public void SetWetness(in WetnessSettings wetness) => Record(Wetness, wetness);

    public void SetShelterMap(TextureHandle map, in ShelterMapTransform transform) => Record(ShelterMaps, (map, transform));

    /// <summary>
    /// Only the fog settings are recorded; the camera position and local volumes are dropped.
    /// </summary>
    public void SetVolumetricFog(in VolumetricFogSettings fog, Vector3f cameraPosition, ReadOnlySpan<LocalFogVolume> volumes)
        => Record(Fogs, fog);

    public bool SupportsMapFeed { get; set; } = true;
    public List<(MapFeedSettings Feed, int DrawsBefore)> MapFeeds { get; } = [];

    /// <summary>
    /// Returns false without recording when map feeds are turned off or the feed is inactive.
    /// Otherwise it records the feed with the number of 2D draws already made and returns true.
    /// </summary>
    public bool DrawMapFeed(in MapFeedSettings feed)
    {
        if (!SupportsMapFeed || !feed.IsActive)
        {
            return false;
        }

        // Draws.Count at this moment lets a test check whether the feed came before or after
        // particular 2D draws.
        Record(MapFeeds, (feed, Draws.Count));
        return true;
    }

    public bool SupportsHudLayer { get; set; } = true;
    private bool _hudLayerOpen;
    public List<HudLayerEvent> HudLayerEvents { get; } = [];

    /// <summary>
    /// Opens the HUD layer and records an open event with the current 2D draw count. Returns false
    /// without recording when HUD layers are turned off or one is already open.
    /// </summary>
    public bool BeginHudLayer()
    {
        if (!SupportsHudLayer || _hudLayerOpen)
        {
            return false;
        }

        _hudLayerOpen = true;
        Record(HudLayerEvents, new HudLayerEvent(false, Draws.Count, HudFxSettings.None));
        return true;
    }

    /// <summary>
    /// Closes an open HUD layer and records a compose event with the effects and the draw count at
    /// that point; the difference from the open event's count is the number of draws inside the
    /// layer. Does nothing when no layer is open.
    /// </summary>
    public void ComposeHudLayer(in HudFxSettings fx)
    {
        if (!_hudLayerOpen)
        {
            return;
        }

        _hudLayerOpen = false;
        Record(HudLayerEvents, new HudLayerEvent(true, Draws.Count, fx));
    }

    public bool BeginsLatencyFrames { get; set; }
    public List<LatencyMarker> LatencyMarkers { get; } = [];
    public List<(LowLatencyMode Mode, int FrameLimit)> LowLatencySettings { get; } = [];
    public string LowLatencyUnavailable { get; set; } = "not a real device";

    /// <summary>
    /// Records a simulation-start marker and returns true only when BeginsLatencyFrames is set;
    /// otherwise it records nothing and returns false.
    /// </summary>
    public bool BeginLatencyFrame()
    {
        if (BeginsLatencyFrames)
        {
            Record(LatencyMarkers, LatencyMarker.SimulationStart);
        }

        return BeginsLatencyFrames;
    }

    public void MarkLatency(LatencyMarker marker)
        => Record(LatencyMarkers, marker);

    public void SetLowLatency(LowLatencyMode mode, int frameLimitFramesPerSecond)
        => Record(LowLatencySettings, (mode, frameLimitFramesPerSecond));

    public bool PresentsOnRecord { get; set; }

    public List<(FrameGenerationMode Mode, bool Gameplay)> FrameGenerationRequests { get; } = [];
    public string FrameGenerationUnavailable { get; set; } = "not a real device";

    /// <summary>
    /// Records the request and returns a status that echoes the mode, reports it as not active with
    /// a factor of 1, and gives FrameGenerationUnavailable as the reason.
    /// </summary>
    public FrameGenerationStatus SetFrameGeneration(FrameGenerationMode mode, bool gameplay)
    {
        Record(FrameGenerationRequests, (mode, gameplay));
        return new FrameGenerationStatus(mode, false, 1, FrameGenerationUnavailable);
    }
    /// <summary>
    /// Always reports no sky irradiance and leaves the span untouched.
    /// </summary>
    public bool TryGetSkyIrradiance(Span<float> coefficients) => false;

    public void SetScreenIndirect(TextureHandle indirect, float strength, bool fullResolution = false)
    {
    }

    /// <summary>
    /// Replaces the recorded lights with this call's set: the list is cleared first, then each
    /// light is appended. With IsRecording false the list ends up empty.
    /// </summary>
    public void SetLocalLights(ReadOnlySpan<DeferredLocalLight> lights)
    {
        LocalLights.Clear();
        foreach (var light in lights)
        {
            Record(LocalLights, light);
        }
    }

    public List<SceneLighting> Lightings { get; } = [];
    public List<DeferredLocalLight> LocalLights { get; } = [];
    public List<FlashlightLight> Flashlights { get; } = [];
    public List<SurfaceCacheBinding> SurfaceCaches { get; } = [];
    public List<IrradianceVolume> Volumes { get; } = [];
    public List<IrradianceVolumeSettings> VolumeSettings { get; } = [];
    public List<AmbientOcclusionSettings> Occlusion { get; } = [];

    public void SetFlashlight(in FlashlightLight light) => Record(Flashlights, light);

    public void SetLighting(in SceneLighting lighting) => Record(Lightings, lighting);

    public void SetSurfaceCache(in SurfaceCacheBinding binding) => Record(SurfaceCaches, binding);

    public void SetIrradianceVolume(IrradianceVolume volume) => Record(Volumes, volume);

    public void SetRealtimeProbeVolume(
        TextureHandle red,
        TextureHandle green,
        TextureHandle blue,
        TextureHandle distance,
        Vector3f origin,
        float spacing,
        int countX,
        int countY,
        int countZ)
    {
    }

    public void ClearRealtimeProbeVolume()
    {
    }

    public void SetIrradianceVolumeSettings(in IrradianceVolumeSettings settings) => Record(VolumeSettings, settings);

    public void SetAmbientOcclusion(in AmbientOcclusionSettings settings) => Record(Occlusion, settings);

    public List<MeshDrawCall> MeshDraws { get; } = [];
    public List<(MeshHandle Mesh, int IndexCount, Matrix4f ModelView, TextureHandle Cube, WaterShading Shading)> WaterDraws { get; } = [];

    /// <summary>
    /// Records one MeshDrawCall per call, taking the current depth, cull, fog, ambient,
    /// lightmap-scale, sun and fog-target state from the device. A test that checks a draw's state
    /// must therefore make the matching Set calls before the draw.
    /// </summary>
    public void DrawMesh(
        MeshHandle mesh,
        int indexOffset,
        int indexCount,
        in Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend)
    {
        // Moving draws are appended before the mesh draw itself, so the two lists grow together
        // for each moving draw.
        if (ObjectMotion)
        {
            Record(MovingDraws, mesh);
        }

        // The state is copied by value at this point, so Set calls made after the draw do not
        // change what was recorded.
        Record(MeshDraws, new MeshDrawCall(
            mesh,
            indexOffset,
            indexCount,
            modelView,
            diffuse,
            lightmap,
            blend,
            DepthState,
            CullMode,
            Fog,
            ModelAmbient,
            LightmapScale,
            VertexSun,
            FogTarget));
    }

    /// <summary>
    /// Records the mesh, index count, matrix, cube and shading; the index offset is not kept.
    /// </summary>
    public void DrawWater(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle cube, in WaterShading shading)
    {
        Record(WaterDraws, (mesh, indexCount, modelView, cube, shading));
    }

    public int MeshBatchDrawCount { get; private set; }

    /// <summary>
    /// Counts one batch and then records one DrawMesh per range in order, so each range becomes its
    /// own MeshDrawCall with the shared matrix and textures. An empty span still counts a batch but
    /// records no draws.
    /// </summary>
    public void DrawMeshRanges(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend)
    {
        MeshBatchDrawCount++;
        foreach (var range in ranges)
        {
            DrawMesh(mesh, range.IndexOffset, range.IndexCount, in modelView, diffuse, lightmap, blend);
        }
    }

    public int OutlineDrawCount { get; private set; }
    public Bgra32 LastOutlineColour { get; private set; }
    public bool LastOutlineThroughWalls { get; private set; }
    /// <summary>
    /// Counts the call and keeps the colour and through-walls flag of the latest one; the mesh,
    /// ranges and radius are not recorded, and no MeshDrawCall is added.
    /// </summary>
    public void DrawOutline(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, Bgra32 colour, float radius, bool throughWalls)
    {
        OutlineDrawCount++;
        LastOutlineColour = colour;
        LastOutlineThroughWalls = throughWalls;
    }

    public int SilhouetteDrawCount { get; private set; }

    public SilhouetteGroup LastSilhouetteGroup { get; private set; }

    /// <summary>
    /// Counts the call and keeps the group of the latest one; nothing else is recorded.
    /// </summary>
    public void DrawSilhouette(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, SilhouetteGroup group)
    {
        SilhouetteDrawCount++;
        LastSilhouetteGroup = group;
    }

    /// <summary>
    /// Opens a scene capture and records its description, returning true. Returns false with no
    /// recording when RefuseSceneCapture is set.
    /// </summary>
    public bool BeginSceneCapture(in SceneTargetDescription description)
    {
        // The nesting check comes before the refusal check, so a second Begin while capturing
        // throws even when refusals are turned on.
        if (IsCapturing)
        {
            throw new GraphicsDeviceException("A scene capture is already in progress.");
        }

        if (RefuseSceneCapture)
        {
            return false;
        }

        Record(SceneCaptures, description);
        _sceneCaptured = true;
        IsCapturing = true;
        return true;
    }

    /// <summary>
    /// No velocity target exists here, so this is always TextureHandle.None.
    /// </summary>
    public TextureHandle SceneVelocity => TextureHandle.None;

    public TextureHandle SceneDepth => new(SceneDepthId);
    public TextureHandle SceneNormal => new(SceneNormalId);
    public TextureHandle SceneColour => new(SceneColourId);

    public TextureHandle CardAlbedo => new(CardAlbedoId);
    public TextureHandle CardNormal => new(CardNormalId);
    public TextureHandle CardMaterial => new(CardMaterialId);
    public TextureHandle CardDepth => new(CardDepthId);

    /// <summary>
    /// Opens a pass inside a scene capture and records it. Only one pass may be open, except that
    /// GlassLayer may open while Geometry is still open.
    /// </summary>
    public void BeginPass(ScenePass pass)
    {
        if (!IsCapturing)
        {
            throw new GraphicsDeviceException($"Cannot begin the {pass} pass outside a scene capture.");
        }

        // For example, with Geometry open, BeginPass(GlassLayer) succeeds and replaces
        // CurrentPass, while BeginPass(Lighting) or a second Geometry would throw.
        var glassAfterGeometry =
            pass == ScenePass.GlassLayer && CurrentPass == ScenePass.Geometry;

        if (CurrentPass != ScenePass.None && !glassAfterGeometry)
        {
            throw new GraphicsDeviceException($"The {CurrentPass} pass is still open.");
        }

        CurrentPass = pass;
        Record(Passes, pass);
    }

    /// <summary>
    /// Closes whatever pass is open by setting None; after GlassLayer opened over Geometry, one
    /// EndPass closes both.
    /// </summary>
    public void EndPass()
    {
        if (CurrentPass == ScenePass.None)
        {
            throw new GraphicsDeviceException("No pass is open.");
        }

        CurrentPass = ScenePass.None;
    }

    /// <summary>
    /// Ends the capture; it must be open and every pass must already be closed.
    /// </summary>
    public void EndSceneCapture()
    {
        if (!IsCapturing)
        {
            throw new GraphicsDeviceException("No scene capture is in progress.");
        }

        if (CurrentPass != ScenePass.None)
        {
            throw new GraphicsDeviceException($"The {CurrentPass} pass is still open.");
        }

        IsCapturing = false;
    }

    /// <summary>
    /// Records the post-processing settings; the capture must already be ended and at least one
    /// capture must have been accepted.
    /// </summary>
    public void ResolveScene(in PostProcessSettings post)
    {
        if (IsCapturing)
        {
            throw new GraphicsDeviceException("The scene capture has not been ended.");
        }

        if (!_sceneCaptured)
        {
            throw new GraphicsDeviceException("Nothing has been captured this frame.");
        }

        Record(Resolves, post);
    }

    /// <summary>
    /// RefuseShadows makes BeginShadowCascade return false; SunShadowTraced is a settable value
    /// with no behaviour here.
    /// </summary>
    public bool RefuseShadows { get; set; }
    public bool SunShadowTraced { get; set; }

    /// <summary>
    /// Only the settings are recorded; cascades, unprojection and the view-to-world matrix are
    /// dropped.
    /// </summary>
    public void SetShadows(
        in ShadowSettings settings,
        ReadOnlySpan<ShadowCascade> cascades,
        in DepthUnprojection unprojection,
        Matrix3f viewToWorld)
    {
        Record(Shadows, settings);
    }

    /// <summary>
    /// Opens a shadow cascade by setting CurrentPass to Shadow and recording the index. The refusal
    /// is checked before the open-pass check, so a refused cascade never throws. Unlike BeginPass,
    /// no scene capture is required.
    /// </summary>
    public bool BeginShadowCascade(int cascade)
    {
        if (RefuseShadows)
        {
            return false;
        }

        if (CurrentPass != ScenePass.None)
        {
            throw new GraphicsDeviceException($"The {CurrentPass} pass is still open.");
        }

        CurrentPass = ScenePass.Shadow;
        Record(ShadowCascadesRendered, cascade);
        return true;
    }

    /// <summary>
    /// Clears the current pass without checking that a cascade was open.
    /// </summary>
    public void EndShadowCascade() => CurrentPass = ScenePass.None;

    public void SetTemporalAntiAliasing(
        in TemporalAaSettings settings,
        in Matrix4f projection,
        Vector3d cameraPosition,
        Matrix3f viewToWorld) => Record(Temporal, settings);

    public void ResetHistory(HistoryResetReason reason) => Record(HistoryResets, reason);

    /// <summary>
    /// Records the request, then returns whatever ReconstructionAnswer gives for it.
    /// </summary>
    public ReconstructionPlan PlanReconstruction(in ReconstructionRequest request)
    {
        Record(ReconstructionRequests, request);
        return ReconstructionAnswer(request);
    }

    /// <summary>
    /// The terrain arena is never ready here: adding a chunk returns slot -1, BeginTerrainArena
    /// returns false, and the remaining arena calls do nothing.
    /// </summary>
    public bool TerrainArenaReady => false;
    public int AddTerrainChunk(
        ReadOnlySpan<Vertex3D> vertices,
        ReadOnlySpan<ushort> indices,
        ReadOnlySpan<TerrainArenaPart> parts)
        => -1;

    public void RemoveTerrainChunk(int slot)
    {
    }

    public bool BeginTerrainArena() => false;

    public void PlaceTerrainChunk(int slot, in Matrix4f modelView)
    {
    }

    public void DrawTerrainBucket(int bucket, TextureHandle diffuse, BlendMode blend)
    {
    }

    /// <summary>
    /// Records the description and returns the next handle from 1 upward; the pixels are not kept.
    /// </summary>
    public TextureHandle CreateTexture(
        in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels)
    {
        Record(Textures, description);
        return new TextureHandle(_nextTexture++);
    }

    public void UpdateTexture(
        TextureHandle texture,
        int mipLevel,
        ReadOnlySpan<Bgra32> pixels)
    {
    }

    public void DestroyTexture(TextureHandle texture)
    {
    }

    public void SetTexture(int unit, TextureHandle texture)
    {
    }

    public void SetTextureDetail(TextureHandle diffuse, TextureHandle detail) => Record(TextureDetails, (diffuse, detail));

    /// <summary>
    /// Records nothing. The headless device has no storage image anywhere, the same as its compute
    /// surface, so a reprojection test that needed real readback would be testing a path that does
    /// not exist here.
    /// </summary>
    public void ReadStorageTexture(TextureHandle texture, Span<Bgra32> destination)
    {
    }

    /// <summary>
    /// Storage textures are recorded in VolumeTextures with a depth of 1 and take their handle from
    /// the volume counter.
    /// </summary>
    public TextureHandle CreateStorageTexture(int width, int height, VolumeFormat format, string name)
    {
        Record(VolumeTextures, (name, width, height, 1, format));
        return new TextureHandle(_nextVolumeId++);
    }

    public TextureHandle CreateVolumeTexture(
        int width,
        int height,
        int depth,
        VolumeFormat format,
        string name,
        bool shaderWritten = true)
    {
        Record(VolumeTextures, (name, width, height, depth, format));
        return new TextureHandle(_nextVolumeId++);
    }

    public void UpdateVolumeTexture<T>(TextureHandle texture, ReadOnlySpan<T> data)
        where T : unmanaged
    {
    }

    public void ReadVolumeTexture<T>(TextureHandle texture, Span<T> destination)
        where T : unmanaged
    {
    }

    public void SetVolumeTexture(int unit, TextureHandle texture)
    {
    }

    /// <summary>
    /// Records the name and edge and remembers the edge under the handle id before the counter
    /// advances, so the returned handle and the stored edge share the id. An edge of zero or less
    /// throws.
    /// </summary>
    public TextureHandle CreateCubeTexture(int edge, string name)
    {
        if (edge <= 0)
        {
            throw new GraphicsDeviceException($"A cube's edge is {edge}, which is not a length.");
        }

        Record(CubeTextures, (name, edge));

        _cubeEdges[_nextCubeId] = edge;
        return new TextureHandle(_nextCubeId++);
    }

    /// <summary>
    /// Checks that the face index is 0 to 5, that the handle came from CreateCubeTexture, and that
    /// the face is exactly edge × edge texels, then records a copy of the pixels.
    /// </summary>
    public void UpdateCubeFace(TextureHandle cube, int face, ReadOnlySpan<Bgra32> pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(face);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(face, 6);

        if (!_cubeEdges.TryGetValue(cube.Id, out var edge))
        {
            throw new GraphicsDeviceException($"{cube} is not a cube of this device.");
        }

        // For a cube with edge 16, a face must hold exactly 256 texels; 255 or 257 throws.
        if (pixels.Length != edge * edge)
        {
            throw new GraphicsDeviceException($"A face of a {edge}-texel cube holds {edge * edge} texels, not {pixels.Length}.");
        }

        Record(CubeFaceUploads, (cube, face, pixels.ToArray()));
    }

    public void SetTextureQuality(int maxAnisotropy) => Record(TextureQuality, maxAnisotropy);

    public void SetTextureLodBias(float bias) => Record(TextureLodBiases, bias);

    /// <summary>
    /// Stores the flag only; stage timing begin and end calls record nothing either way.
    /// </summary>
    public bool StageTimingEnabled { get; private set; }

    public void SetStageTiming(bool enabled) => StageTimingEnabled = enabled;

    public void BeginStageTiming(RenderStage stage)
    {
        // There is no GPU here to time, so nothing is recorded.
    }

    public void EndStageTiming()
    {
    }

    /// <summary>
    /// Returns the Timings list itself, so a test's entries are what timing readers see.
    /// </summary>
    public IReadOnlyList<RenderStageTiming> StageTimings() => Timings;

    /// <summary>
    /// The estimated timing is always the default value, while GpuMeasuredTiming returns whatever
    /// the test put in MeasuredTiming.
    /// </summary>
    public GpuFrameTiming GpuTiming() => default;

    public GpuFrameTiming GpuMeasuredTiming() => MeasuredTiming;

    /// <summary>
    /// Counts the marker and returns one tied to this device.
    /// </summary>
    public IGpuWorkMarker MarkRecordedWork()
    {
        WorkMarkers++;
        return new RecordingWorkMarker(this);
    }

    private sealed class RecordingWorkMarker(RecordingGraphicsDevice device) : IGpuWorkMarker
    {
        /// <summary>
        /// Reads SubmittedWorkComplete on each access, so changing that property changes every
        /// outstanding marker at once.
        /// </summary>
        public bool IsComplete => device.SubmittedWorkComplete;
    }

    public void SubmitShadowCaster(
        MeshHandle mesh,
        in Matrix4f modelView,
        int indexCount)
        => Record(ShadowCasters, (mesh, modelView, indexCount));

    public void ReleaseWorld() => WorldReleaseCount++;

    public void ReadCardAtlas(int attachment, Span<Bgra32> destination)
    {
    }

    /// <summary>
    /// Opens a card capture, records its size and sets CurrentPass to Card, then returns true. A
    /// second Begin while one is open throws.
    /// </summary>
    public bool BeginCardCapture(int width, int height)
    {
        if (IsCapturingCards)
        {
            throw new GraphicsDeviceException("A card capture is already in progress.");
        }

        Record(CardCaptures, (width, height));
        IsCapturingCards = true;
        CurrentPass = ScenePass.Card;
        return true;
    }

    /// <summary>
    /// Records a page rectangle; a card capture must be open.
    /// </summary>
    public void SetCardPage(int x, int y, int width, int height)
    {
        if (!IsCapturingCards)
        {
            throw new GraphicsDeviceException("No card capture is in progress.");
        }

        Record(CardPages, (x, y, width, height));
    }

    /// <summary>
    /// Closes the card capture and sets CurrentPass back to None; a capture must be open.
    /// </summary>
    public void EndCardCapture()
    {
        if (!IsCapturingCards)
        {
            throw new GraphicsDeviceException("No card capture is in progress.");
        }

        IsCapturingCards = false;
        CurrentPass = ScenePass.None;
    }

    public bool IsCapturingCards { get; private set; }

    /// <summary>
    /// Records the shader's name and returns the next compute handle; the module and variant are
    /// not kept.
    /// </summary>
    public ComputeShaderHandle CreateComputeShader(
        ShaderModuleId shaderModule,
        ShaderVariant variant,
        string name)
    {
        Record(ComputeShaders, name);
        return new ComputeShaderHandle(_nextComputeId++);
    }

    public void DestroyComputeShader(ComputeShaderHandle shader)
    {
    }

    /// <summary>
    /// Returns the next buffer handle; the size and name are not recorded and the buffer calls that
    /// follow do nothing.
    /// </summary>
    public StorageBufferHandle CreateStorageBuffer(int sizeInBytes, string name)
        => new(_nextBufferId++);

    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, ReadOnlySpan<T> data)
        where T : unmanaged
    {
    }

    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, int elementOffset, ReadOnlySpan<T> data)
        where T : unmanaged
    {
    }

    public void ReadStorageBuffer<T>(StorageBufferHandle buffer, Span<T> destination) where T : unmanaged
    {
    }

    public void DestroyStorageBuffer(StorageBufferHandle buffer)
    {
    }

    public void BindStorageBuffer(int slot, StorageBufferHandle buffer)
    {
    }

    public void BindImage(int slot, TextureHandle texture, ImageAccess access, int level = 0)
    {
    }

    public void Dispatch(ComputeShaderHandle shader, int groupsX, int groupsY = 1, int groupsZ = 1)
        => Record(Dispatches, (shader, groupsX, groupsY, groupsZ));

    /// <summary>
    /// Indirect dispatches record -1 for each group count, since the counts would come from the
    /// argument buffer; this lets a test tell them apart from direct ones.
    /// </summary>
    public void DispatchIndirect(ComputeShaderHandle shader, StorageBufferHandle arguments, int offsetInBytes = 0)
        => Record(Dispatches, (shader, -1, -1, -1));

    public void MemoryBarrier(MemoryBarrierScope scope) => Record(Barriers, scope);

    public void SetComputeUniform(ComputeShaderHandle shader, string name, float value)
    {
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, int value)
    {
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, in Vector3f value)
    {
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, float x, float y, float z, float w)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The single point through which every list in this class is appended to; when IsRecording is
    /// false the item is dropped and the list is left unchanged.
    /// </summary>
    private void Record<T>(List<T> list, T item)
    {
        if (IsRecording)
        {
            list.Add(item);
        }
    }
}
