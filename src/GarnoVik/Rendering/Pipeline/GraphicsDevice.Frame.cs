/*
 * The frame lifecycle of the graphics device: the constructor builds the shared layouts, caches
 * and a fallback environment cube, and the rest drives one frame at a time. A frame begins lazily,
 * when Encoder() is first asked for a command encoder. SwapBuffers then closes passes, composes
 * layers, resolves queries, seals the encoder, submits every sealed command buffer and requests
 * readbacks before ending the frame. Two in-flight slots alternate through FrameSlot, which is
 * derived from _frameCounter. _inFrame, _encoder, _sealed and _surfaceStale are shared between
 * these steps, so surface changes made mid-frame wait until the frame has been submitted.
 */
namespace GarnoVik.Rendering.Pipeline;

using System.Linq;
using System.Runtime.InteropServices;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Hud;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Rendering.Mesh3D;

/// <summary>
/// The one graphics abstraction.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice,
    ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, System.IDisposable, ISdfTextDevice
{
    private TextureHandle[] _backdropHandles = System.Array.Empty<TextureHandle>();
    private BackdropBlur _backdropResult = BackdropBlur.None;
    private readonly GarnoVik.Rendering.Rhi.IRhiBuffer[] _captureBuffers = new GarnoVik.Rendering.Rhi.IRhiBuffer[2];
    private long _captured = -1;
    private long _retained = -1;
    private SurfaceMaterial _material = SurfaceMaterial.Default;
    private readonly System.Collections.Generic.Dictionary<uint, ComputeKernel> _kernels = new();
    private readonly System.Collections.Generic.Dictionary<uint, GarnoVik.Rendering.Rhi.IRhiBuffer> _storageBuffers = new();
    private readonly System.Collections.Generic.Dictionary<uint, GarnoVik.Rendering.Rhi.IRhiTexture> _storageTextures = new();
    private readonly System.Collections.Generic.Dictionary<uint, GarnoVik.Rendering.Rhi.RhiTextureFormat> _requestedFormats = new();
    private readonly System.Collections.Generic.Dictionary<int, GarnoVik.Rendering.Rhi.IRhiBuffer> _boundBuffers = new();
    private readonly System.Collections.Generic.Dictionary<int, GarnoVik.Rendering.Rhi.IRhiTexture> _boundImages = new();
    private readonly System.Collections.Generic.Dictionary<int, TextureHandle> _boundVolumes = new();
    private readonly System.Collections.Generic.Dictionary<int, TextureHandle> _boundTextures = new();
    private uint _nextKernel = 1;
    private uint _nextStorageBuffer = 1;
    private readonly System.Collections.Generic.List<RecordedWorkMarker> _unarmedMarkers = new();
    /// <summary>
    /// Resources handed here are not destroyed at once; BeginFrame stamps the current frame number
    /// on it and calls ReleaseBefore, so destruction happens at a later frame start.
    /// </summary>
    private readonly RetiredResources _retired = new(2);
    /// <summary>
    /// Command buffers finished by SealEncoder during the frame, submitted together in order by
    /// SwapBuffers, then disposed and cleared once the device has ended the frame.
    /// </summary>
    private readonly System.Collections.Generic.List<GarnoVik.Rendering.Rhi.IRhiCommandBuffer> _sealed = new();
    /// <summary>
    /// Starts on, so a new device presents with vsync unless frame generation forces it off through
    /// EffectiveVSync.
    /// </summary>
    private bool _vsyncEnabled = true;
    private readonly System.Collections.Generic.Dictionary<uint, EnvironmentCube> _cubes = new();
    private float _floorGloss = 1f;
    private float _writtenFloorGloss = float.NaN;
    private float _writtenMaterialDetail = float.NaN;
    private float _sceneExposure = 1f;
    private Matrix3f _viewToWorld = Matrix3f.Identity;
    private DepthUnprojection _unprojection = new(1f, 1f, 0.1f, 1000f);
    private readonly System.Collections.Generic.Dictionary<uint, RhiMesh> _meshTable = new();
    private readonly System.Collections.Generic.Dictionary<uint, uint> _textureDetail = new();
    private readonly System.Collections.Generic.Dictionary<uint, System.Collections.Generic.HashSet<uint>> _detailUsers = new();
    private uint _nextMesh = 1;
    private Matrix4f _projection = Matrix4f.Identity;
    private SceneFog _fog = SceneFog.None;
    private SceneLighting _lighting = SceneLighting.Baked;
    private Vector3f _modelAmbient = Vector3f.One;
    private GarnoVik.Rendering.Mesh3D.DetailFade _detailFade = GarnoVik.Rendering.Mesh3D.DetailFade.None;
    private float _lightmapScale = 1f;
    private byte _alphaReference = 128;
    private Matrix4f _unjitteredProjection = Matrix4f.Identity;
    private FlashlightLight _flashlight = FlashlightLight.Off;
    private VolumetricFogSettings _fogSettings = VolumetricFogSettings.Off;
    private readonly LocalFogVolume[] _fogVolumes = new LocalFogVolume[8];
    private int _frameGenerationMax = 1;
    private ulong _constantsSentFrame = ulong.MaxValue;
    private readonly System.Collections.Generic.Dictionary<uint, System.Func<GarnoVik.Rendering.Rhi.IRhiTextureView>> _aliases = new();
    private TextureHandle _sceneDepthAlias = TextureHandle.None;
    private TextureHandle _sceneNormalAlias = TextureHandle.None;
    private TextureHandle _sceneVelocityAlias = TextureHandle.None;
    private TextureHandle _sceneColourAlias = TextureHandle.None;
    private TextureHandle _cardAlbedoAlias = TextureHandle.None;
    private TextureHandle _cardNormalAlias = TextureHandle.None;
    private TextureHandle _cardMaterialAlias = TextureHandle.None;
    private TextureHandle _cardDepthAlias = TextureHandle.None;
    private TextureHandle _screenIndirect = TextureHandle.None;
    private IrradianceVolumeSettings _volumeSettings = IrradianceVolumeSettings.Off;
    private GarnoVik.Rendering.Rhi.IRhiTextureView[] _lampBounceMapLayers = System.Array.Empty<GarnoVik.Rendering.Rhi.IRhiTextureView>();
    private readonly GarnoVik.Core.Numerics.Vector3d[] _lampBouncePositions = new GarnoVik.Core.Numerics.Vector3d[1020];
    private readonly GarnoVik.Core.Numerics.Matrix3f[] _lampBounceRotations = new GarnoVik.Core.Numerics.Matrix3f[1020];
    private readonly GarnoVik.Core.Numerics.Matrix4f[] _lampBounceProjections = new GarnoVik.Core.Numerics.Matrix4f[1020];
    private readonly bool[] _lampBounceDrawn = new bool[1020];
    private readonly int[] _lampCoarseOf = CreateNone(160);
    private readonly float[] _lampCoarseBlock = new float[15360];
    private GarnoVik.Rendering.Rhi.IRhiTextureView[] _lampMapLayers = System.Array.Empty<GarnoVik.Rendering.Rhi.IRhiTextureView>();
    private readonly GarnoVik.Core.Numerics.Vector3d[] _lampMapPositions = new GarnoVik.Core.Numerics.Vector3d[240];
    private readonly GarnoVik.Core.Numerics.Matrix3f[] _lampMapRotations = new GarnoVik.Core.Numerics.Matrix3f[240];
    private readonly GarnoVik.Core.Numerics.Matrix4f[] _lampMapProjections = new GarnoVik.Core.Numerics.Matrix4f[240];
    private readonly bool[] _lampMapDrawn = new bool[240];
    private readonly int[] _lampMapSlotOf = new int[160];
    private readonly DeferredLocalLight[] _localLights = new DeferredLocalLight[160];
    private readonly float[] _lampBlock = new float[2568];
    private readonly float[] _lampFieldBlock = new float[4504];
    private readonly System.Collections.Generic.Dictionary<GarnoVik.Rendering.Rhi.RhiTextureFormat, FullscreenPipeline> _modDisplayCopies = new();
    private readonly System.Collections.Generic.List<ObjectVelocityDraw> _objectVelocityDraws = new();
    private readonly System.Collections.Generic.Dictionary<MotionKey, ObjectMotion> _objectMotionPrevious = new();
    private readonly System.Collections.Generic.Dictionary<MotionKey, ObjectMotion> _objectMotionCurrent = new();
    private readonly System.Collections.Generic.Dictionary<(long, uint), int> _objectOccurrence = new();
    private GarnoVik.Core.Numerics.Matrix4f _temporalProjection = GarnoVik.Core.Numerics.Matrix4f.Identity;
    private GarnoVik.Rendering.Rhi.RhiClearColor _clearColour = GarnoVik.Rendering.Rhi.RhiClearColor.Transparent;
    private ulong _rainBackdropFrame = ulong.MaxValue;
    private ulong _rayReconstructionFrame = ulong.MaxValue;
    private string _rayReconstructionFault = string.Empty;
    private readonly System.Collections.Generic.List<RigGuideDraw> _rigGuideDraws = new();
    private readonly System.Collections.Generic.Dictionary<(CullMode Cull, byte Mask), GarnoVik.Rendering.Rhi.IRhiRenderPipeline> _rigGuidePipelines = new();
    private ulong _rigGuideFrame = ulong.MaxValue;
    private ulong _colourBeforeTransparencyFrame = ulong.MaxValue;
    private ReconstructionPlan _reconstructionPlan = ReconstructionPlan.Engine("");
    private readonly System.Collections.Generic.Dictionary<(GarnoVik.Rendering.Rhi.RhiStreamlineFeature Feature, GarnoVik.Rendering.Rhi.RhiDlssMode Mode, int Width, int Height), GarnoVik.Rendering.Rhi.RhiDlssRenderSize> _renderSizes = new();
    private readonly float[] _exposureTexel = new float[1];
    private SurfaceCacheBinding _surfaceCacheBinding = SurfaceCacheBinding.None;
    private DistanceFieldBinding _distanceFieldBinding = DistanceFieldBinding.None;
    private TextureHandle _shelterMap = TextureHandle.None;
    private ShelterMapTransform _shelterTransform = ShelterMapTransform.None;
    /// <summary>
    /// Textures queued for destruction, which ReleaseStaged destroys and drops from the sprite pass
    /// only after the frame that used them has been submitted.
    /// </summary>
    private readonly System.Collections.Generic.List<TextureHandle> _staged = new();
    private ReflectionSettings _reflectionSettings = ReflectionSettings.Off;
    /// <summary>
    /// -1 means no sky slot was recorded this frame; SwapBuffers moves the recorded slot to
    /// _skySubmittedSlot and resets this to -1.
    /// </summary>
    private int _skyRecordedSlot = -1;
    private int _skySubmittedSlot = -1;
    private readonly float[] _skyIrradiance = new float[28];
    private readonly float[] _cascadeSplits = new float[4];
    private readonly GarnoVik.Core.Numerics.Matrix4f[] _cascadeMatrices = new GarnoVik.Core.Numerics.Matrix4f[4];
    private readonly GarnoVik.Core.Numerics.Matrix3f[] _cascadeLightRotations = new GarnoVik.Core.Numerics.Matrix3f[4];
    private ShadowSettings _shadowSettings = ShadowSettings.Off;
    /// <summary>The atlas views this frame's sun depth was drawn at, in cascade order, or empty
    /// until a frame has supplied them.</summary>
    private GarnoVik.Rendering.Rhi.IRhiTextureView[] _shadowLayers = System.Array.Empty<GarnoVik.Rendering.Rhi.IRhiTextureView>();
    /// <summary>What a drawn caster is recorded under while the cascades are being filled.</summary>
    private string _shadowLayerLabel = string.Empty;
    private Matrix3f _shadowRotation = Matrix3f.Identity;
    private readonly System.Collections.Generic.List<SilhouetteDraw> _silhouetteDraws = new();
    /// <summary>
    /// Keys are compared ordinally, so two keys that differ only by culture or case stay separate
    /// entries.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _reported = new(System.StringComparer.Ordinal);
    private string _glazingReflection = "not reflecting";
    private TemporalAaSettings _taa = TemporalAaSettings.Off;
    private GarnoVik.Core.Numerics.Matrix3f _previousViewToWorld = GarnoVik.Core.Numerics.Matrix3f.Identity;
    private DepthUnprojection _previousUnprojection = new(1, 1, 0.1f, 1000f);
    private AmbientOcclusionSettings _occlusionSettings = AmbientOcclusionSettings.Off;
    private WetnessSettings _wetness = WetnessSettings.Dry;

    /// <summary>
    /// The order matters: the layouts are created before the caches and pipelines that take them,
    /// _retired is shared so every cache defers destruction the same way, and CreateCube runs last
    /// because it needs _cubeLayout.
    /// </summary>
    internal GraphicsDevice(GarnoVik.Rendering.Rhi.IRhiDevice device, in DisplayMode mode, bool captureFrames,
        IGarnoVikLogger? logger, ITracedWorld? tracedWorld)
    {
        // The logger is the rendering code's voice into the game's log and may be null —
        // the factory decides.
        _logger = logger;
        // The device is checked after the logger is stored but before anything dereferences it,
        // including the acceleration-structure lookup below.
        System.ArgumentNullException.ThrowIfNull(device);
        _device = device;
        // The game's world when one is given, a world the device builds only when the device can
        // trace — either way the trace pass has a world to dispatch, and on a backend that cannot
        // there is no trace pass.
        if (tracedWorld is not null) { _tracedWorld = tracedWorld; }
        else if (device.AccelerationStructures is { } acceleration)
        { _ownedTracedWorld = new TracedWorld(device, acceleration, ReflectionCVars.ReflectionTexture.Value, logger ?? NullLogger.Instance); _tracedWorld = _ownedTracedWorld; }
        // The surface format comes from the backend, and the sprite pass and mesh pipelines are
        // built against it.
        CurrentMode = mode;
        PresentFormat = device.SurfaceFormat;
        _captureAlways = captureFrames;

        // Ray query is reported only when compute GI runs on this device and a traced world
        // exists; that world is null when none was given and the backend exposes no acceleration
        // structures.
        Capabilities = new GraphicsCapabilities(8, device.Limits.MaxTextureDimension2D, true,
            "RHI over " + device.ApiName + " — " + device.AdapterName)
        {
            SupportsSceneCapture = true,
            SupportsFloatRenderTargets = true,
            SupportsCompute = GiRunsOn(device),
            SupportsRayQuery = GiRunsOn(device) && _tracedWorld is not null,
            SupportsBlockCompression = device.Features.TextureCompressionBc,
            MaxSampleCount = device.Limits.MaxSampleCount,
            MaxComputeGroupsX = device.Limits.MaxComputeWorkgroupsPerDimension,
            UnimplementedSettings = UnimplementedOn(
                TemporalResolve.RunsOn(device), GiRunsOn(device), _tracedWorld is not null,
                AutoExposure.RunsOn(device)),
        };

        _materialLayout = Mesh3DPipelineCache.CreateMaterialLayout(device);
        _cubeLayout = Mesh3DPipelineCache.CreateCubeLayout(device);
        _materials = new MaterialBindGroupCache(device, _materialLayout, _retired);
        _pipelines = new Mesh3DPipelineCache(device, _materialLayout, _cubeLayout, PresentFormat, DepthFormat, _retired);
        _textures = new TextureTable(device, _retired);
        _sprites = new Sprite2DPass(device, _textures, PresentFormat, 2, DepthFormat, _retired);
        _meshes = new Mesh3DPass(_textures, _materials);
        _profiler = new StageProfiler(device, 2);
        // The occlusion queries are built against the same colour formats as the G-buffer targets
        // plus the scene depth format, so their passes match the scene's attachments.
        _occlusion = new OcclusionQueries(device, 2,
            [.. GBufferTargets.Select(SceneTargetSet.FormatOf)],
            SceneTargetSet.FormatOf(SceneTargetId.Depth));

        (_cube, _cubeGroup) = CreateCube(device);
    }

    public GarnoVik.Rendering.Rhi.RhiTextureFormat PresentFormat { get; }

    public static GarnoVik.Rendering.Rhi.RhiTextureFormat DefaultPresentFormat => RhiTextureFormat.Bgra8UnormSrgb;

    public static GarnoVik.Rendering.Rhi.RhiTextureFormat DepthFormat => RhiTextureFormat.Depth32Float;

    public GraphicsCapabilities Capabilities { get; }

    public DisplayMode CurrentMode { get; private set; }

    /// <summary>
    /// Setting the value it already holds returns early, so repeated assignments never reconfigure
    /// the surface.
    /// </summary>
    public bool VSyncEnabled
    {
        get => _vsyncEnabled;
        set
        {
            if (_vsyncEnabled == value)
            {
                return;
            }

            _vsyncEnabled = value;
            ApplyEffectiveVSync();
        }
    }

    /// <summary>Vsync as the surface is configured: off whenever frame generation forces it off.</summary>
    private bool EffectiveVSync => VSyncEnabled && !_frameGenerationForcesVsyncOff;

    /// <summary>
    /// Reconfigures the surface for <see cref="EffectiveVSync"/>, or marks it stale so the
    /// reconfiguration happens after the frame being recorded is submitted.
    /// </summary>
    private void ApplyEffectiveVSync()
    {
        // While a frame is being recorded the surface is not reconfigured; the flag is consumed in
        // SwapBuffers after EndFrame.
        if (_inFrame)
        {
            _surfaceStale = true;
            return;
        }

        _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
    }

    public ScenePass CurrentPass { get; private set; }

    public GarnoVik.Rendering.Rhi.IRhiDevice Backend => _device;

    /// <summary>
    /// The surface is reconfigured at once, and the old depth target is retired instead of
    /// destroyed. Nulling _depth means the old size's depth is not reused.
    /// </summary>
    public void SetMode(in DisplayMode mode)
    {
        ThrowIfDisposed();
        CurrentMode = mode;
        _device.ConfigureSurface(mode.Width, mode.Height, EffectiveVSync);
        if (_depth is { } depth)
        {
            // Retiring defers destruction to a later BeginFrame, so commands already recorded
            // against this depth can still use it.
            _retired.Retire(depth);
            _depth = null;
        }
    }

    public void SetViewport(in GarnoVik.Core.Graphics.Viewport viewport)
    {
        ThrowIfDisposed();
        // When the scene claims the viewport, it is neither stored nor applied to the current
        // pass.
        if (TakeSceneViewport(in viewport))
        {
            return;
        }

        _viewport = viewport;
        // An open pass gets the new viewport at once; otherwise only the stored value changes.
        if (_pass is { } pass)
        {
            ApplyViewport(pass);
        }
    }

    public void Clear(Bgra32 color)
    {
        ThrowIfDisposed();
        // Each 0–255 channel is scaled to 0–1; for example a red of 128 becomes 128/255 ≈ 0.502
        // and 255 becomes 1.0.
        _clearColour = new GarnoVik.Rendering.Rhi.RhiClearColor(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        _clearPending = true;
        // The open pass is closed after the clear is marked pending, so work recorded after this
        // call is not merged into the pass that was open.
        ClosePass();
    }

    public void ClearDepth()
    {
        ThrowIfDisposed();
        // During a capture a depth clear becomes a switch to the foreground layer, and no depth
        // clear is queued.
        if (Capturing)
        {
            SetForegroundLayer(true);
            return;
        }

        _clearDepthPending = true;
        ClosePass();
    }

    public void SwapBuffers()
    {
        ThrowIfDisposed();
        // Any open pass is closed even when no frame has begun, so a pass never spans two frames.
        ClosePass();
        // With no frame begun nothing was recorded, so there is nothing to submit.
        if (!_inFrame)
        {
            return;
        }

        // On a device that presents on record, a frame with nothing drawn is neither submitted nor
        // ended and stays open.
        if (PresentsOnRecord && !_frameDrawn)
        {
            return;
        }

        // The flag is reset before composition so the next frame starts counting draws afresh.
        _frameDrawn = false;
        if (_hudActive)
        {
            ComposeHudLayer(HudFxSettings.None);
        }

        // The sprite pass is ended, frame generation is tagged, layers are composed and the
        // capture is recorded in that order, all before the queries are resolved onto the same
        // encoder.
        _sprites.EndFrame();
        TagFrameGeneration();
        ComposeLayers();
        RecordCapture();
        // Timing and occlusion results are resolved on the frame's encoder before it is sealed, so
        // the resolve is part of this submission.
        _profiler.ResolveFrame(Encoder());
        _occlusion.ResolveFrame(Encoder());
        // SealEncoder does nothing while any pass is still open.
        SealEncoder("frame");
        _device.Submit(CollectionsMarshal.AsSpan(_sealed));

        // The slot recorded this frame becomes the submitted slot, and its readback is requested
        // only when one was recorded.
        _skySubmittedSlot = _skyRecordedSlot;
        _skyRecordedSlot = -1;
        if (_skySubmittedSlot >= 0)
        {
            _sky?.RequestReadback(_skySubmittedSlot);
        }

        // Readbacks are requested after Submit so they cover the work just sent, keyed by the slot
        // of the frame that was recorded.
        _autoExposure?.RequestReadback(FrameSlot);
        _profiler.RequestReadback(FrameSlot);
        _occlusion.RequestReadback();
        _device.EndFrame(ref _frame);
        _inFrame = false;

        // Sealed buffers are disposed only after EndFrame, then the list is cleared for the next
        // frame.
        foreach (var commands in _sealed)
        {
            commands.Dispose();
        }

        _sealed.Clear();
        ReadFrameGenerationState();
        // A vsync change made mid-frame is applied here, now that the frame's surface texture has
        // been presented.
        if (_surfaceStale)
        {
            _surfaceStale = false;
            _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
        }

        // Incrementing flips FrameSlot. A frame recorded at counter 6 used slot 0; after the
        // increment the slot is 1, the slot of frame 5, so ReadCompletedFrame reads the frame
        // whose readback was requested one SwapBuffers earlier.
        _frameCounter++;
        ArmRecordedWorkMarkers();
        _profiler.ReadCompletedFrame(FrameSlot);
        // Staged textures are released last, after the frame that used them has been submitted and
        // ended.
        ReleaseStaged();
    }

    /// <summary>
    /// The first call sets _disposed and releases everything; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The passes are closed from shadow to scene to plain before the encoder is disposed, and
        // recorded buffers that were never submitted are disposed too.
        CloseShadowPass();
        CloseScenePass();
        ClosePass();
        _encoder?.Dispose();
        _encoder = null;
        foreach (var commands in _sealed)
        {
            commands.Dispose();
        }

        _sealed.Clear();
        // The device is waited on before any GPU resource is freed, so nothing still in use by
        // submitted work is destroyed; the retired list is released first.
        _device.WaitIdle();
        _retired.Dispose();
        DisposeCapture();
        DisposeCardAtlas();
        DisposeBackdrop();
        DisposeDeferred();
        DisposeTracers();
        DisposeCompute();
        _ownedTracedWorld?.Dispose();
        _profiler.Dispose();
        _occlusion.Dispose();
        _outlines?.Dispose();
        DisposeCubes();
        _cubeGroup.Dispose();
        _cube.Dispose();
        _cubeSampler.Dispose();
        // The sprite pass, pipelines and material caches are disposed before the layouts they were
        // built with, and the texture table after the sprite pass that holds its textures.
        _sprites.Dispose();
        DisposeWater();
        _pipelines.Dispose();
        _materials.Dispose();
        _cubeLayout.Dispose();
        _materialLayout.Dispose();
        _depth?.Dispose();
        _textures.Dispose();
        DisposeMeshes();
    }

    /// <summary>
    /// The method also assigns _cubeSampler as a side effect, and it reads _cubeLayout, so it may
    /// run only after that layout exists.
    /// </summary>
    private (GarnoVik.Rendering.Rhi.IRhiTexture Texture, GarnoVik.Rendering.Rhi.IRhiBindGroup Group) CreateCube(
        GarnoVik.Rendering.Rhi.IRhiDevice device)
    {
        // The fallback environment: deliberately white, as opposed to either legacy
        // software path's black. A pixel with no reflection reads as 1.0 — unshaded —
        // not as a dark hole punched in the picture, which is the right failure mode for
        // a world with nothing to reflect: the surface looks as though it were lit as
        // authored rather than suddenly drawn at night.
        var texture = device.CreateTexture(new RhiTextureDescriptor(
            1, 1, RhiTextureFormat.Bgra8UnormSrgb,
            RhiTextureUsage.TextureBinding | RhiTextureUsage.CopyDestination,
            6, 1, 1, RhiTextureViewDimension.TextureCube, "environment"));
        // Each of the six layers gets one white texel of four bytes, so every face samples as 1.0.
        for (int face = 0; face < 6; face++)
        {
            device.WriteTexture(new RhiTextureRegion(texture, 0, new RhiOrigin3D(0, 0, face)),
                (byte[])[255, 255, 255, 255], 4, new RhiExtent3D(1, 1, 1));
        }

        // The cube samples through the shared layout, so the shader has one
        // environment path — not a white branch beside a texture path.
        _cubeSampler = device.CreateSampler(new RhiSamplerDescriptor(RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            1, null, 0f, 1000f, "environment", 0f));
        // The view covers all six layers, starting at layer 0, as a cube, which is the dimension
        // the environment binding expects.
        var view = texture.CreateView(new RhiTextureViewDescriptor(RhiTextureFormat.Undefined, 0, 0, 0, 6,
            RhiTextureViewDimension.TextureCube, "environment"));
        var group = device.CreateBindGroup(new RhiBindGroupDescriptor(_cubeLayout,
            [RhiBindGroupEntry.Of(0, view), RhiBindGroupEntry.Of(1, _cubeSampler)], "environment"));
        return (texture, group);
    }

    /// <summary>
    /// The in-flight slot of the frame being recorded.
    /// </summary>
    private int FrameSlot => (int)(_frameCounter % 2UL);

    /// <summary>
    /// The frame's encoder, created on first use; beginning the frame first if it has not begun.
    /// </summary>
    private GarnoVik.Rendering.Rhi.IRhiCommandEncoder Encoder()
    {
        // Once created, the encoder is reused until SealEncoder finishes it and nulls the field.
        if (_encoder is { } encoder)
        {
            return encoder;
        }

        // After a mid-frame seal, _inFrame is still true, so the next call creates a new encoder
        // without beginning a second frame.
        if (!_inFrame)
        {
            BeginFrame();
        }
        return _encoder = _device.CreateCommandEncoder("frame");
    }

    /// <summary>
    /// Finishes the encoder once no pass is open on it.
    /// </summary>
    private void SealEncoder(string label)
    {
        var encoder = _encoder;
        // With any pass open, the encoder is left in place and nothing is added to _sealed.
        if (encoder is null || _pass is not null || _scenePass is not null || _shadowPass is not null)
        {
            return;
        }

        _sealed.Add(encoder.Finish(label));
        encoder.Dispose();
        _encoder = null;
    }

    private void BeginFrame()
    {
        if (!_device.BeginFrame(ref _frame))
        {
            // Reconfigure and retry once — a surface that could not acquire
            // because its configuration drifted is a normal resize race, not a lost device.
            _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
            if (!_device.BeginFrame(ref _frame))
            {
                throw new GraphicsDeviceException($"The surface could not be reconfigured for this frame.");
            }
        }

        // The frame is marked begun before the per-frame state is reset, so calls made from here
        // see an open frame.
        _inFrame = true;
        EndHudLayer();

        _silhouetteDraws.Clear();
        _backdropFresh = false;

        ReleaseWorldIfAsked();
        // Every frame starts with a depth clear pending.
        _clearDepthPending = true;

        // The retire list learns the current frame number, then releases what was retired in
        // earlier frames.
        _retired.Frame = _frameCounter;
        _retired.ReleaseBefore(_frameCounter);
        // The sprite pass, profiler and occlusion queries are each pointed at this frame's slot,
        // so they use the buffers set aside for it.
        _sprites.BeginFrame(FrameSlot, CurrentMode.Width, CurrentMode.Height);
        _profiler.BeginFrame(FrameSlot);
        _occlusion.BeginFrame(FrameSlot);
        ResetComputeFrame();
    }

    /// <summary>
    /// Each staged texture is destroyed in the texture table and dropped from the sprite pass by
    /// its id, so the sprite pass keeps no reference to a destroyed texture.
    /// </summary>
    private void ReleaseStaged()
    {
        foreach (var staged in _staged)
        {
            _textures.Destroy(staged);
            _sprites.ForgetTexture(staged.Id);
        }

        _staged.Clear();
    }

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has run; every public entry point except Dispose
    /// checks this first.
    /// </summary>
    private void ThrowIfDisposed() => System.ObjectDisposedException.ThrowIf(_disposed, this);
}
