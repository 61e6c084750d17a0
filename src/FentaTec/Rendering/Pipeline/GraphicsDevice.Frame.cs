/*
 * Holds the per-frame state of the graphics device and drives the frame lifecycle. The first
 * request for a command encoder starts a frame. Finished encoders are sealed into a list of
 * command buffers, and SwapBuffers submits that list, requests readbacks, ends the frame and
 * advances the frame counter. Replaced GPU objects go to a retirement queue that BeginFrame stamps
 * with the frame counter and asks to release older entries. Surface and depth changes requested
 * mid-frame are only flagged, then applied after the frame ends. The constructor builds shared
 * caches in dependency order, and Dispose closes passes and waits for the GPU before tearing
 * anything down.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Mesh3D;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Diagnostics;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Pipeline.Textures;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice,
    ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice,
    ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    private TextureHandle[] _backdropHandles = Array.Empty<TextureHandle>();
    private BackdropBlur _backdropResult = BackdropBlur.None;
    private ulong _blastSlotFrame = ulong.MaxValue;
    private readonly IRhiBuffer[] _captureBuffers = new IRhiBuffer[2];
    private long _captured = -1;

    private long _retained = -1;
    private SurfaceMaterial _material = SurfaceMaterial.Default;
    private readonly Dictionary<uint, ComputeKernel> _kernels = new();
    private readonly Dictionary<uint, IRhiBuffer> _storageBuffers = new();
    private readonly Dictionary<uint, IRhiTexture> _storageTextures = new();
    private readonly Dictionary<uint, RhiTextureFormat> _requestedFormats = new();
    private readonly Dictionary<int, IRhiBuffer> _boundBuffers = new();
    private readonly Dictionary<int, IRhiTexture> _boundImages = new();
    private readonly Dictionary<int, TextureHandle> _boundVolumes = new();
    private readonly Dictionary<int, TextureHandle> _boundTextures = new();

    /// <summary>
    /// Both counters start at 1, so the first id they hand out is 1 rather than 0.
    /// </summary>
    private uint _nextKernel = 1;
    private uint _nextStorageBuffer = 1;


    private readonly List<RecordedWorkMarker> _unarmedMarkers = new();
    private readonly RetiredResources _retired = new(framesInFlight: FramesInFlight);
    private readonly List<IRhiCommandBuffer> _sealed = new();

    private bool _vsyncEnabled = true;
    private readonly Dictionary<uint, EnvironmentCube> _cubes = new();
    private float _paintedSkyWeight = 1.0f;
    private bool _paintedSkyFogged = true;
    private float _floorGloss = 1.0f;
    /// <summary>
    /// NaN compares unequal to every float, itself included, so an equality test against any real
    /// value reports a difference.
    /// </summary>
    private float _writtenFloorGloss = float.NaN;
    private float _writtenMaterialDetail = float.NaN;
    private float _sceneExposure = 1.0f;
    private Matrix3f _viewToWorld = Matrix3f.Identity;
    private DepthUnprojection _unprojection = new(1.0f, 1.0f, 0.1f, 1000.0f);
    private readonly Dictionary<uint, RhiMesh> _meshTable = new();
    private readonly Dictionary<uint, uint> _textureDetail = new();
    private readonly Dictionary<uint, HashSet<uint>> _detailUsers = new();
    private uint _nextMesh = 1;
    private Matrix4f _projection = Matrix4f.Identity;
    private SceneFog _fog = SceneFog.None;
    private SceneLighting _lighting = SceneLighting.Baked;
    private Vector3f _modelAmbient = Vector3f.One;
    private DetailFade _detailFade = DetailFade.None;
    private float _lightmapScale = 1.0f;
    private byte _alphaReference = 128;
    /// <summary>
    /// Starts true, so the forward state counts as stale before anything has been written.
    /// </summary>
    private bool _forwardStateStale = true;
    private Matrix4f _unjitteredProjection = Matrix4f.Identity;
    private FlashlightLight _flashlight = FlashlightLight.Off;

    private VolumetricFogSettings _fogSettings = VolumetricFogSettings.Off;
    private readonly LocalFogVolume[] _fogVolumes = new LocalFogVolume[8];

    private int _frameGenerationMax = 1;
    private ulong _constantsSentFrame = ulong.MaxValue;
    private readonly Dictionary<uint, Func<IRhiTextureView>> _aliases = new();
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

    private IRhiTextureView[] _lampBounceMapLayers = Array.Empty<IRhiTextureView>();
    private readonly Vector3d[] _lampBouncePositions = new Vector3d[LampBounceMapSlotCount];
    private readonly Matrix3f[] _lampBounceRotations = new Matrix3f[LampBounceMapSlotCount];
    private readonly Matrix4f[] _lampBounceProjections = new Matrix4f[LampBounceMapSlotCount];
    private readonly bool[] _lampBounceDrawn = new bool[LampBounceMapSlotCount];

    private readonly int[] _lampCoarseOf = CreateNone(160);
    private readonly float[] _lampCoarseBlock = new float[15360];

    private IRhiTextureView[] _lampStaticLayers = Array.Empty<IRhiTextureView>();
    private IRhiTextureView[] _lampMapLayers = Array.Empty<IRhiTextureView>();
    private readonly Vector3d[] _lampMapPositions = new Vector3d[LampMapSlotCount];
    private readonly Matrix3f[] _lampMapRotations = new Matrix3f[LampMapSlotCount];
    private readonly Matrix4f[] _lampMapProjections = new Matrix4f[LampMapSlotCount];
    private readonly bool[] _lampMapDrawn = new bool[LampMapSlotCount];
    /// <summary>
    /// These per-lamp arrays have the same length of 160, so any index valid in one is valid in the
    /// others.
    /// </summary>
    private readonly int[] _lampMapSlotOf = new int[160];
    private readonly DeferredLocalLight[] _localLights = new DeferredLocalLight[160];
    private readonly float[] _lampBlock = new float[2568];
    private readonly float[] _lampFieldBlock = new float[4504];

    private readonly Dictionary<RhiTextureFormat, FullscreenPipeline> _modDisplayCopies = new();

    private readonly List<ObjectVelocityDraw> _objectVelocityDraws = new();

    /// <summary>
    /// Two maps with the same key type: one holds object motion recorded as current, the other
    /// motion recorded as previous.
    /// </summary>
    private readonly Dictionary<MotionKey, ObjectMotion> _objectMotionPrevious = new();
    private readonly Dictionary<MotionKey, ObjectMotion> _objectMotionCurrent = new();

    private readonly Dictionary<(long Id, uint Kind), int> _objectOccurrence = new();

    private Matrix4f _temporalProjection = Matrix4f.Identity;
    private RhiClearColor _clearColour = RhiClearColor.Transparent;
    private ulong _rainBackdropFrame = ulong.MaxValue;

    private ulong _rayReconstructionFrame = ulong.MaxValue;
    private string _rayReconstructionFault = string.Empty;

    private readonly List<RigGuideDraw> _rigGuideDraws = new();
    private readonly Dictionary<(CullMode Cull, byte Masked), IRhiRenderPipeline> _rigGuidePipelines = new();
    private ulong _rigGuideFrame = ulong.MaxValue;
    private ulong _colourBeforeTransparencyFrame = ulong.MaxValue;

    private ReconstructionPlan _reconstructionPlan = ReconstructionPlan.Engine(string.Empty);
    private readonly Dictionary<(RhiStreamlineFeature Feature, RhiDlssMode Mode, int Width, int Height), RhiDlssRenderSize> _renderSizes = new();
    private readonly float[] _exposureTexel = new float[1];
    private SurfaceCacheBinding _surfaceCacheBinding = SurfaceCacheBinding.None;
    private DistanceFieldBinding _distanceFieldBinding = DistanceFieldBinding.None;
    private TextureHandle _shelterMap = TextureHandle.None;
    private ShelterMapTransform _shelterTransform = ShelterMapTransform.None;
    private readonly List<TextureHandle> _staged = new();
    private ReflectionSettings _reflectionSettings = ReflectionSettings.Off;
    /// <summary>
    /// -1 means no slot. SwapBuffers moves the recorded slot into the submitted one and resets the
    /// recorded slot to -1.
    /// </summary>
    private int _skyRecordedSlot = -1;
    private int _skySubmittedSlot = -1;
    private readonly float[] _skyIrradiance = new float[28];

    private readonly float[] _cascadeSplits = new float[4];
    private readonly Matrix4f[] _cascadeMatrices = new Matrix4f[4];
    private readonly Matrix3f[] _cascadeLightRotations = new Matrix3f[4];
    private ShadowSettings _shadowSettings = ShadowSettings.Off;
    private IRhiTextureView[] _shadowLayers = Array.Empty<IRhiTextureView>();
    private string _shadowLayerLabel = string.Empty;
    private Matrix3f _shadowRotation = Matrix3f.Identity;
    private readonly List<SilhouetteDraw> _silhouetteDraws = new();
    private readonly Dictionary<string, string> _reported = new(StringComparer.Ordinal);
    private string _glazingReflection = "not reflecting";

    /// <summary>
    /// Hands the depth target to the retirement queue instead of disposing it, because command
    /// buffers already submitted may still use it. Clearing the field leaves the device with no
    /// depth target.
    /// </summary>
    private void RetireDepth()
    {
        var old = _depth;
        if (old is not null)
        {
            _retired.Retire(old);
            _depth = null;
        }
    }

    /// <summary>
    /// Ring index for per-frame resources. For example, with two frames in flight, counter 5 maps
    /// to slot 1 and counter 6 maps to slot 0.
    /// </summary>
    private int FrameSlot => (int)(_frameCounter % FramesInFlight);

    /// <summary>
    /// Returns the same encoder until SealEncoder clears the field. If no frame is open, the first
    /// call starts one, so recording code never has to call BeginFrame itself.
    /// </summary>
    private IRhiCommandEncoder Encoder()
    {
        if (_encoder is not null)
        {
            return _encoder;
        }

        if (!_inFrame)
        {
            BeginFrame();
        }

        _encoder = _device.CreateCommandEncoder("frame");
        return _encoder;
    }

    /// <summary>
    /// Does nothing while any render, scene or shadow pass is still open, and leaves the encoder in
    /// place for later recording. Sealed buffers are appended in order, and SwapBuffers submits
    /// them in that same order.
    /// </summary>
    private void SealEncoder(string label)
    {
        var encoder = _encoder;
        if (encoder is null || _pass is not null || _scenePass is not null || _shadowPass is not null)
        {
            return;
        }

        _sealed.Add(encoder.Finish(label));
        encoder.Dispose();
        _encoder = null;
    }



    private TemporalAaSettings _taa = TemporalAaSettings.Off;
    private Matrix3f _previousViewToWorld = Matrix3f.Identity;
    private DepthUnprojection _previousUnprojection = new(1.0f, 1.0f, 0.1f, 1000.0f);

    private AmbientOcclusionSettings _occlusionSettings = AmbientOcclusionSettings.Off;
    private WetnessSettings _wetness = WetnessSettings.Dry;

    /// <summary>
    /// If the surface image cannot be acquired, the surface is reconfigured with the current mode
    /// and the acquire is tried once more. A second failure throws. Once the frame is open,
    /// per-frame lists and flags are reset.
    /// </summary>
    private void BeginFrame()
    {
        if (!_device.BeginFrame(out _frame))
        {
            _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
            if (!_device.BeginFrame(out _frame))
            {
                throw new GraphicsDeviceException("The surface could not be reconfigured for this frame.");
            }
        }

        _inFrame = true;
        EndHudLayer();
        _silhouetteDraws.Clear();
        _backdropFresh = false;
        ReleaseWorldIfAsked();
        _clearDepthPending = true;
        // The frame stamp must be set before ReleaseBefore runs, so that retired objects are
        // tagged and released against the same counter value.
        _retired.Frame = _frameCounter;
        _retired.ReleaseBefore(_frameCounter);
        // Each subsystem gets the same FrameSlot, so their per-frame buffers stay in step with one
        // ring index.
        _sprites.BeginFrame(FrameSlot, CurrentMode.Width, CurrentMode.Height);
        _profiler.BeginFrame(FrameSlot);
        _occlusion.BeginFrame(FrameSlot);
        ResetComputeFrame();
    }

    /// <summary>
    /// A traced world passed in is used without being owned. Otherwise a world is created only when
    /// the device exposes acceleration structures, and it is kept in _ownedTracedWorld so that
    /// Dispose frees only a world this device built.
    /// </summary>
    internal GraphicsDevice(IRhiDevice device, in DisplayMode mode, bool captureFrames, IFentaTecLogger? logger, ITracedWorld? tracedWorld)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _logger = logger;
        if (tracedWorld is not null)
        {
            _tracedWorld = tracedWorld;
        }
        else if (device.AccelerationStructures is { } rt)
        {
            _ownedTracedWorld = new TracedWorld(device, rt, ReflectionCVars.ReflectionTexture.Value, logger ?? NullLogger.Instance);
            _tracedWorld = _ownedTracedWorld;
        }

        CurrentMode = mode;
        PresentFormat = device.SurfaceFormat;
        _captureAlways = captureFrames;
        // Ray query support requires both that GI can run on the device and that a traced world
        // exists, so it is false whenever neither source provided one.
        Capabilities = new GraphicsCapabilities(
            TextureUnits: 8,
            MaxTextureSize: device.Limits.MaxTextureDimension2D,
            SupportsNonPowerOfTwoTextures: true,
            Renderer: $"RHI over {device.ApiName} — {device.AdapterName}")
        {
            SupportsSceneCapture = true,
            SupportsFloatRenderTargets = true,
            SupportsCompute = GiRunsOn(device),
            SupportsRayQuery = GiRunsOn(device) && _tracedWorld is not null,
            SupportsBlockCompression = device.Features.TextureCompressionBc,
            MaxSampleCount = device.Limits.MaxSampleCount,
            MaxComputeGroupsX = device.Limits.MaxComputeWorkgroupsPerDimension,
            UnimplementedSettings = UnimplementedOn(TemporalResolve.RunsOn(device), GiRunsOn(device),
                _tracedWorld is not null, AutoExposure.RunsOn(device)),
        };

        // The two layouts are created first because the material cache and the pipeline cache are
        // both built from them. The texture table must exist before the sprite and mesh passes
        // that take it.
        _materialLayout = Mesh3DPipelineCache.CreateMaterialLayout(device);
        _cubeLayout = Mesh3DPipelineCache.CreateCubeLayout(device);
        _materials = new MaterialBindGroupCache(device, _materialLayout, _retired);
        _pipelines = new Mesh3DPipelineCache(device, _materialLayout, _cubeLayout, PresentFormat, DepthFormat, _retired);
        _textures = new TextureTable(device, _retired);
        _sprites = new Sprite2DPass(device, _textures, PresentFormat, 2, DepthFormat, _retired);
        _meshes = new Mesh3DPass(_textures, _materials);
        // The indirect draw ring exists only when the backend supports multi-draw indirect.
        // Otherwise the mesh pass is never switched to it and _multiDraw stays null.
        if (device.Features.MultiDrawIndirect)
        {
            _multiDraw = new IndirectDrawRing(device, FramesInFlight);
            _meshes.UseMultiDraw(_multiDraw);
        }
        _profiler = new StageProfiler(device, FramesInFlight);
        // The occlusion queries receive the G-buffer target formats plus the depth format, so they
        // can match the scene target set.
        _occlusion = new OcclusionQueries(device, FramesInFlight,
            [.. GBufferTargets.Select(SceneTargetSet.FormatOf)], SceneTargetSet.FormatOf(SceneTargetId.Depth));
        (_cube, _cubeGroup) = CreateCube(device);
    }

    public RhiTextureFormat PresentFormat { get; }

    public static RhiTextureFormat DefaultPresentFormat => RhiTextureFormat.Rgba8UnormSrgb;

    public static RhiTextureFormat DepthFormat => RhiTextureFormat.Depth32Float;

    public GraphicsCapabilities Capabilities { get; }

    public DisplayMode CurrentMode { get; private set; }

    /// <summary>
    /// Setting the value it already holds is a no-op. During a frame, the surface change is only
    /// flagged, and SwapBuffers applies it after EndFrame. Outside a frame, the surface is
    /// reconfigured at once.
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
            if (_inFrame)
            {
                _surfaceStale = true;
                return;
            }

            _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
        }
    }

    /// <summary>
    /// Frame generation can force vsync off even while the user setting is on. The surface is
    /// always configured with this combined value.
    /// </summary>
    private bool EffectiveVSync => VSyncEnabled && !_frameGenerationForcesVsyncOff;

    /// <summary>
    /// Applies the combined vsync value, deferring the change to the end of the frame when called
    /// mid-frame, just as the VSyncEnabled setter does.
    /// </summary>
    private void ApplyEffectiveVSync()
    {
        if (_inFrame)
        {
            _surfaceStale = true;
            return;
        }

        _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
    }

    public ScenePass CurrentPass { get; private set; }

    public IRhiDevice Backend => _device;

    /// <summary>
    /// The mode is stored at once. During a frame, both the surface and the depth target are marked
    /// stale and handled after EndFrame. Outside a frame, the surface is reconfigured and the old
    /// depth target is retired immediately.
    /// </summary>
    public void SetMode(in DisplayMode mode)
    {
        ThrowIfDisposed();
        CurrentMode = mode;
        if (_inFrame)
        {
            _surfaceStale = true;
            _depthStale = true;
            return;
        }

        _device.ConfigureSurface(mode.Width, mode.Height, EffectiveVSync);
        RetireDepth();
    }

    /// <summary>
    /// A viewport claimed by the scene path is not stored here. Otherwise the viewport is stored
    /// and, if a pass is open, applied to it straight away.
    /// </summary>
    public void SetViewport(in Viewport viewport)
    {
        ThrowIfDisposed();
        if (TakeSceneViewport(in viewport))
        {
            return;
        }

        _viewport = viewport;
        var pass = _pass;
        if (pass is not null)
        {
            ApplyViewport(pass);
        }
    }

    /// <summary>
    /// Converts 0–255 channels to the 0–1 range, so 128 becomes about 0.502. The open pass is
    /// closed so that the pending clear applies to the next pass that opens.
    /// </summary>
    public void Clear(Bgra32 color)
    {
        ThrowIfDisposed();
        _clearColour = new RhiClearColor(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);
        _clearPending = true;
        ClosePass();
    }

    /// <summary>
    /// While capturing, the request switches to the foreground layer instead of scheduling a depth
    /// clear.
    /// </summary>
    public void ClearDepth()
    {
        ThrowIfDisposed();
        if (Capturing)
        {
            SetForegroundLayer(true);
            return;
        }

        _clearDepthPending = true;
        ClosePass();
    }

    /// <summary>
    /// Returns early without work if no frame was begun. When PresentsOnRecord is set and nothing
    /// was drawn, the frame is left open and unsubmitted.
    /// </summary>
    public void SwapBuffers()
    {
        ThrowIfDisposed();
        ClosePass();
        if (!_inFrame)
        {
            return;
        }

        if (PresentsOnRecord && !_frameDrawn)
        {
            return;
        }

        _frameDrawn = false;
        if (_hudActive)
        {
            var hudFx = HudFxSettings.None;
            ComposeHudLayer(in hudFx);
        }

        // The composition and resolve steps record into the frame encoder before it is sealed, so
        // they are included in this submission.
        _sprites.EndFrame();
        TagFrameGeneration();
        ComposeLayers();
        RecordCapture();
        _profiler.ResolveFrame(Encoder());
        _occlusion.ResolveFrame(Encoder());
        SealEncoder("frame");
        _device.Submit(CollectionsMarshal.AsSpan(_sealed));
        _sealed.Clear();

        // Sky, exposure, profiler and occlusion readbacks are requested after Submit, so the
        // copies they read belong to work already queued.
        _skySubmittedSlot = _skyRecordedSlot;
        _skyRecordedSlot = -1;
        if (_skySubmittedSlot >= 0)
        {
            _sky?.RequestReadback(_skySubmittedSlot);
        }

        _autoExposure?.RequestReadback(FrameSlot);
        _profiler.RequestReadback(FrameSlot);
        _occlusion.RequestReadback();
        _device.EndFrame(ref _frame);
        _inFrame = false;
        ReadFrameGenerationState();

        // Deferred surface and depth changes are applied only after EndFrame, when no frame is
        // using the old surface or depth target.
        if (_surfaceStale)
        {
            _surfaceStale = false;
            _device.ConfigureSurface(CurrentMode.Width, CurrentMode.Height, EffectiveVSync);
        }

        if (_depthStale)
        {
            _depthStale = false;
            RetireDepth();
        }

        // After the increment, FrameSlot names the slot that is about to be reused, which is the
        // oldest in-flight frame. Its profiler results are read at this point.
        _frameCounter++;
        _multiDraw?.BeginFrame(_frameCounter);
        ArmRecordedWorkMarkers();
        _profiler.ReadCompletedFrame(FrameSlot);
        ReleaseStaged();
    }

    /// <summary>
    /// Builds a 1×1 sRGB cube in which every face is written with four bytes of 255, an opaque
    /// white texel. The view and bind group are built with _cubeLayout, so the layout must exist
    /// before this runs.
    /// </summary>
    private (IRhiTexture Texture, IRhiBindGroup Group) CreateCube(IRhiDevice device)
    {
        var texture = device.CreateTexture(new RhiTextureDescriptor(1, 1,
            RhiTextureFormat.Rgba8UnormSrgb, RhiTextureUsage.CopyDestination | RhiTextureUsage.Sampled,
            CubeFaces, MipLevelCount: 1, SampleCount: 1, RhiTextureViewDimension.Cube, Label: "environment"));
        for (var face = 0; face < CubeFaces; face++)
        {
            device.WriteTexture<byte>(new RhiTextureRegion(texture, 0, new RhiOrigin3D(0, 0, face)), [255, 255, 255, 255], 4, new RhiExtent3D(1, 1, 1));
        }
        _cubeSampler = device.CreateSampler(new RhiSamplerDescriptor(Label: "environment"));
        var view = texture.CreateView(new RhiTextureViewDescriptor(
            Format: RhiTextureFormat.Undefined, BaseMipLevel: 0, MipLevelCount: 0, BaseArrayLayer: 0, ArrayLayerCount: CubeFaces,
            RhiTextureViewDimension.Cube, Label: "environment"));
        var group = device.CreateBindGroup(new RhiBindGroupDescriptor(_cubeLayout,
            [RhiBindGroupEntry.Of(0, view), RhiBindGroupEntry.Of(1, _cubeSampler)], "environment"));
        return (texture, group);
    }

    /// <summary>
    /// A second call returns at once. Passes are closed from shadow to scene to the plain pass. Any
    /// encoder and sealed buffers that were never submitted are disposed without being sent.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        CloseShadowPass();
        CloseScenePass();
        ClosePass();


        _encoder?.Dispose();
        _encoder = null;
        foreach (var recorded in _sealed)
        {
            recorded.Dispose();
        }

        _sealed.Clear();


        // Waits for the GPU to go idle before any GPU object is released, so no submitted work
        // still refers to them.
        _device.WaitIdle();
        _retired.Dispose();
        DisposeCapture();
        DisposeCardAtlas();
        DisposeBackdrop();
        DisposeDeferred();
        DisposeTracers();
        DisposeModePoints();
        DisposeBlastVolume();
        DisposeCompute();
        _ownedTracedWorld?.Dispose();
        _profiler.Dispose();
        _occlusion.Dispose();
        _multiDraw?.Dispose();
        _outlines?.Dispose();
        DisposeCubes();
        _cubeGroup.Dispose();
        _cube.Dispose();
        _cubeSampler.Dispose();
        _sprites.Dispose();
        DisposeWater();
        DisposeTerrainArena();
        // The caches are disposed after the passes that use them. The layouts go after the
        // pipeline and material caches that were built from them, and the texture table goes after
        // the sprite pass.
        _pipelines.Dispose();
        _materials.Dispose();
        _cubeLayout.Dispose();
        _materialLayout.Dispose();
        _depth?.Dispose();
        _textures.Dispose();
        DisposeMeshes();
    }
}
