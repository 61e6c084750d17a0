/*
 * Snapshots the frame drawn so far and blurs it into a chain of textures that surfaces can
 * reflect, and copies finished frames out so a later screenshot request can read them.
 * BlurFrameForBackdrop ends the open render pass and copies the frame colour into a snapshot
 * texture. It then records a compute blur and hands back cached table handles for each level of
 * the chain. The capture path works in two parts. RecordCapture runs while a frame is open and
 * either copies into a per-slot readback buffer or keeps a copy in a retained texture.
 * CaptureFrame later picks the current frame, the buffered copy or the retained copy by comparing
 * the stamps in _captured and _retained against _frameCounter.
 */
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.Sky;
using GarnoVik.Rendering.Pipeline.SurfaceCache;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The device every pass draws through.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice,
    IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice,
    ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Created on the first BlurFrameForBackdrop call. Its Resized event is hooked to
    /// ReleaseBackdropHandles, so cached level handles are dropped whenever the chain textures
    /// change.
    /// </summary>
    private BackdropBlurPass? _backdropBlur;
    /// <summary>
    /// Holds the snapshot the blur reads. It is created with CopyDestination and Sampled usage only
    /// and is rebuilt when the frame size or copy format changes.
    /// </summary>
    private IRhiTexture? _backdropSource;
    /// <summary>
    /// Set each time a blur has been recorded.
    /// </summary>
    private bool _backdropFresh;

    /// <summary>
    /// The scene drawn so far this frame, blurred into a chain of levels for a
    /// surface to reflect instead of one flat tint.
    /// </summary>
    public BackdropBlur BlurFrameForBackdrop()
    {
        ThrowIfDisposed();
        // The size comes from the display mode, not from the colour source. This is why the copy
        // extent below is clamped to the source's own size.
        int frameWidth = CurrentMode.Width;
        int frameHeight = CurrentMode.Height;

        // A frame only one pixel wide or high also yields None. A target without CopySource usage
        // cannot be copied from at all.
        if (!_inFrame || frameWidth <= 1 || frameHeight <= 1 || !FrameReadable)
        {
            // Nothing has been drawn this frame, so there is nothing to
            // reflect.
            return BackdropBlur.None;
        }

        // Everything queued so far has to land before the copy.
        Pass();
        // Ending the open render pass means the texture copy below is recorded outside any pass.
        ClosePass();

        IRhiTexture source = FrameColourSource;
        // The snapshot's format is derived from the source format, and a change in it forces the
        // snapshot to be recreated below.
        RhiTextureFormat format = FrameCopyFormat(source.Format);

        // The snapshot is rebuilt on the first call or after a change of size or format. For
        // example, a switch from 1920x1080 to 1280x720 retires the old snapshot and creates a
        // 1280x720 one.
        if (_backdropSource is null || _backdropSource.Width != frameWidth ||
            _backdropSource.Height != frameHeight || _backdropSource.Format != format)
        {
            if (_backdropSource is not null)
            {
                // The replaced texture goes to _retired instead of being disposed on the spot.
                _retired.Retire(_backdropSource);
            }
            var descriptor = new RhiTextureDescriptor(
                frameWidth, frameHeight, format, RhiTextureUsage.CopyDestination | RhiTextureUsage.Sampled,
                label: "backdrop.source");
            _backdropSource = _device.CreateTexture(ref descriptor);
        }

        // Snapshot first, so the blur chain reads a settled input.
        IRhiCommandEncoder encoder = Encoder();
        var from = new RhiTextureRegion(source, 0, default);
        var to = new RhiTextureRegion(_backdropSource, 0, default);
        // The copy covers the smaller of the mode size and the source size. If the source were
        // 1280 wide under a 1920-wide mode, only 1280 columns would be copied.
        var extent = new RhiExtent3D(Math.Min(frameWidth, source.Width), Math.Min(frameHeight, source.Height), 1);
        encoder.CopyTextureToTexture(ref from, ref to, ref extent);

        // The blur pass is built once. The Resized subscription is made only here, so it is
        // attached a single time.
        if (_backdropBlur is null)
        {
            _backdropBlur = new BackdropBlurPass(_device, FramesInFlight, _retired);
            _backdropBlur.Resized += ReleaseBackdropHandles;
        }

        IRhiCommandEncoder blurEncoder = Encoder();
        var passDescriptor = new RhiComputePassDescriptor(label: "backdrop.blur");
        // The using block ends the compute pass as soon as the blur has been recorded into it.
        using (IRhiComputePassEncoder pass = blurEncoder.BeginComputePass(ref passDescriptor))
        {
            _backdropBlur.Record(pass, _backdropSource.View, frameWidth, frameHeight, FrameSlot);
        }

        _backdropFresh = true;
        // Handles are built only when the array is empty: on the first call, or after Resized has
        // run ReleaseBackdropHandles. Otherwise the cached _backdropResult from an earlier frame
        // is returned unchanged.
        if (_backdropHandles.Length == 0)
        {
            IReadOnlyList<IRhiTexture> chain = _backdropBlur.Chain;
            _backdropHandles = new TextureHandle[chain.Count];
            var levels = new BackdropLevel[chain.Count];
            for (int i = 0; i < chain.Count; i++)
            {
                // Each chain texture is adopted into the texture table at its own size. Its level
                // records the blur sigma that SigmaOf gives for that level index.
                _backdropHandles[i] = _textures.Adopt(chain[i], new TextureDescription(chain[i].Width, chain[i].Height));
                levels[i] = new BackdropLevel(_backdropHandles[i], BackdropBlurPass.SigmaOf(i));
            }
            // The result keeps the frame size at the time it was built and is reused until the
            // handles are released.
            _backdropResult = new BackdropBlur(levels, frameWidth, frameHeight);
        }

        return _backdropResult;
    }

    /// <summary>
    /// Destroys every adopted level handle and resets the cache. The next BlurFrameForBackdrop
    /// therefore adopts the new chain and builds a fresh result.
    /// </summary>
    private void ReleaseBackdropHandles()
    {
        foreach (TextureHandle handle in _backdropHandles)
        {
            DestroyTexture(handle);
        }
        _backdropHandles = [];
        _backdropResult = BackdropBlur.None;
    }

    /// <summary>
    /// Disposes the blur pass and snapshot directly rather than through _retired, then empties the
    /// handle array without calling DestroyTexture on its entries.
    /// </summary>
    private void DisposeBackdrop()
    {
        _backdropBlur?.Dispose();
        _backdropBlur = null;
        _backdropSource?.Dispose();
        _backdropSource = null;
        _backdropHandles = [];
    }

    // A screenshot is asked for after the frame that produced it has been
    // submitted, so reading back "this frame" would yield a cleared target.
    // The readback is therefore part of the frame: the target is copied out
    // before it is submitted and the next frame may draw over it.
    //
    // For a few frames after the last request the copy happens every frame,
    // into one of two alternating buffers so the read of the last one never
    // stalls on the GPU finishing the current one. Outside that window the
    // frame is kept in a texture and only read back when somebody asks.
    private const int CaptureFrames = 3;
    /// <summary>
    /// When set, CapturingFrames is always true and every frame is copied into a readback buffer.
    /// </summary>
    private readonly bool _captureAlways;
    /// <summary>
    /// Reset to CaptureFrames by each CaptureFrame and decremented once per buffered copy. After a
    /// request, the next three recorded frames are buffered, and later frames are retained instead.
    /// </summary>
    private int _captureCountdown;
    private IRhiBuffer? _retainedReadback;
    /// <summary>
    /// The size of the last buffered copy. ReadCapturedFrame reads with these values, since the
    /// display mode may have changed since the copy was made.
    /// </summary>
    private int _captureWidth, _captureHeight;
    private IRhiTexture? _retainedFrame;

    /// <summary>Whether frames are copied out as they go rather than on request.</summary>
    private bool CapturingFrames => _captureAlways || _captureCountdown > 0;
    /// <summary>
    /// Every copy path checks this first, because a target without CopySource usage cannot be read
    /// back.
    /// </summary>
    private bool FrameReadable => (_frame.Target.Texture.Usage & RhiTextureUsage.CopySource) != 0;

    /// <inheritdoc />
    public void CaptureFrame(int width, int height, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        // The destination must hold at least width*height pixels. Only that prefix is filled, and
        // anything beyond it is left untouched.
        if (destination.Length < width * height)
        {
            throw new ArgumentException("The destination is shorter than the capture rectangle.", nameof(destination));
        }

        Span<Bgra32> target = destination.Slice(0, width * height);
        // Filling with black first means every path that finds nothing to read still leaves a
        // defined image.
        target.Fill(Bgra32.Black);
        // Restarting the countdown makes the following frames go to readback buffers, so further
        // requests read without waiting on a texture copy.
        _captureCountdown = CaptureFrames;

        // While a frame is open, its own target is read directly and the stored copies are
        // ignored.
        if (_inFrame)
        {
            ReadCurrentFrame(target, width, height);
            return;
        }
        // A stamp one below the counter marks the frame just finished. For example, with
        // _frameCounter at 10, a _captured of 9 reads the buffer. A buffered copy is preferred
        // over a retained one when both match.
        if (_captured == (long)_frameCounter - 1)
        {
            ReadCapturedFrame(target, width, height);
        }
        else if (_retained == (long)_frameCounter - 1)
        {
            ReadRetainedFrame(target, width, height);
        }
        // Nothing was kept of the last frame - the target is left as it was cleared.
    }

    private void RecordCapture()
    {
        // Nothing is recorded outside a frame or when the target cannot be copied from. In that
        // case neither stamp is advanced, and CaptureFrame later finds no match.
        if (!_inFrame || !FrameReadable)
        {
            return;
        }
        int width = CurrentMode.Width, height = CurrentMode.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // The open render pass must end before a copy can be recorded.
        ClosePass();

        // During the capture window the frame goes straight to a readback buffer. Otherwise only a
        // texture copy is kept.
        if (CapturingFrames)
        {
            CopyFrameToCaptureBuffer(width, height);
            return;
        }

        // Otherwise keep the frame in a texture of its own; the readback is
        // made when somebody asks.
        RetainFrame(width, height);
    }

    /// <summary>
    /// Keeps a copy of the frame in a texture of its own, so the target can be
    /// drawn on again before anybody has read this copy back.
    /// </summary>
    private void RetainFrame(int width, int height)
    {
        IRhiTexture? retained = _retainedFrame;
        // The retained texture follows the target's size and format and is replaced when either
        // one changes.
        if (retained is null || retained.Width != width || retained.Height != height ||
            retained.Format != _frame.Target.Texture.Format)
        {
            if (retained is not null)
            {
                _retired.Retire(retained);
            }
            var descriptor = new RhiTextureDescriptor(
                width, height, _frame.Target.Texture.Format,
                RhiTextureUsage.CopyDestination | RhiTextureUsage.CopySource,
                label: "capture.retained");
            retained = _device.CreateTexture(ref descriptor);
            _retainedFrame = retained;
        }
        IRhiCommandEncoder encoder = Encoder();
        var from = new RhiTextureRegion(_frame.Target.Texture, 0, default);
        var to = new RhiTextureRegion(retained, 0, default);
        var extent = new RhiExtent3D(width, height, 1);
        encoder.CopyTextureToTexture(ref from, ref to, ref extent);
        // This stamp is what CaptureFrame compares against the frame counter minus one.
        _retained = (long)_frameCounter;
    }

    private void CopyFrameToCaptureBuffer(int width, int height)
    {
        // ReadCapturedFrame finds this buffer again as _captured % FramesInFlight. The slot used
        // here and that expression must therefore agree.
        int slot = FrameSlot;
        // Each pixel takes four bytes, so a 1000-pixel row is 4000 bytes before AlignRow adjusts
        // it to the row pitch used by the copy.
        int row = RhiBufferTextureCopy.AlignRow(width * 4);
        // The slot is passed by reference so that ReadableFrameBuffer can replace the stored
        // buffer when it needs one of a different size.
        IRhiBuffer buffer = ReadableFrameBuffer(ref _captureBuffers[slot], row, height, $"capture{slot}");

        IRhiCommandEncoder encoder = Encoder();
        var region = new RhiTextureRegion(_frame.Target.Texture, 0, default);
        var copy = new RhiBufferTextureCopy(buffer, 0, row, height);
        var extent = new RhiExtent3D(width, height, 1);
        encoder.CopyTextureToBuffer(ref region, ref copy, ref extent);

        _captureWidth = width;
        _captureHeight = height;
        _captured = (long)_frameCounter;
        // The countdown only falls while it is positive. Under _captureAlways it stays at zero,
        // and CapturingFrames remains true through the flag.
        if (_captureCountdown > 0)
        {
            _captureCountdown--;
        }
    }

    private void ReadCurrentFrame(Span<Bgra32> target, int width, int height)
    {
        // Anything still queued has to actually land before it is copied, and
        // in case this frame never finished drawing there is something to copy.
        ComposeLayers();
        // The size is read after ComposeLayers, from the mode the copy will use.
        int frameWidth = CurrentMode.Width, frameHeight = CurrentMode.Height;
        if (frameWidth <= 0 || frameHeight <= 0 || !FrameReadable)
        {
            return;
        }
        // A pending clear is run through Pass only when neither a scene pass nor a shadow pass is
        // open.
        if (_clearPending && _scenePass is null && _shadowPass is null)
        {
            Pass();
        }

        // The buffer holds row*frameHeight bytes with MapRead usage so it can be mapped once the
        // copy has been flushed.
        int row = RhiBufferTextureCopy.AlignRow(frameWidth * 4);
        var descriptor = new RhiBufferDescriptor(
            (ulong)(row * frameHeight), RhiBufferUsage.MapRead | RhiBufferUsage.CopyDestination, label: "capture.now");
        using IRhiBuffer buffer = _device.CreateBuffer(ref descriptor);
        // The copy is recorded through the encoder that FlushFrame hands to the callback. After
        // that, Read takes the pixels from the buffer.
        FlushFrame(e =>
        {
            var region = new RhiTextureRegion(_frame.Target.Texture, 0, default);
            var copy = new RhiBufferTextureCopy(buffer, 0, row, frameHeight);
            var extent = new RhiExtent3D(frameWidth, frameHeight, 1);
            e.CopyTextureToBuffer(ref region, ref copy, ref extent);
        });
        // Both sizes are passed: the size of the frame in the buffer and the size the caller asked
        // for.
        Read(buffer, frameWidth, frameHeight, target, width, height);
    }

    private void ReadCapturedFrame(Span<Bgra32> target, int width, int height)
    {
        // The slot is recomputed from the stamp. For example, _captured 9 with two frames in
        // flight gives slot 1.
        int slot = (int)((ulong)_captured % FramesInFlight);
        IRhiBuffer? buffer = _captureBuffers[slot];
        // A slot that has never been filled holds null, and the target then stays black.
        if (buffer is not null)
        {
            Read(buffer, _captureWidth, _captureHeight, target, width, height);
        }
    }

    private CardAtlas _cardAtlas;
    private CardPipeline _cardPipeline;
    private IRhiCommandEncoder? _cardEncoder;
    private IRhiRenderPassEncoder? _cardPass;
    private IRhiTexture? _standInVolume;
    private IRhiSampler? _computeSampler;
    private ImageHistories _histories;
    private StandInTextures _standIns;
    private string? _computeTimingLabel;
    private const string CutoutRecordsUniform = "uCutoutRecords";
    private const string CutoutMasksTexture = "uCutoutMasks";
    /// <summary>
    /// Sets the number of capture buffer slots, is passed to the backdrop blur pass, and is the
    /// divisor when ReadCapturedFrame finds a slot.
    /// </summary>
    public const int FramesInFlight = 2;
    private readonly IRhiDevice _device;
    private readonly Sprite2DPass _sprites;
    private readonly Mesh3DPass _meshes;
    private readonly Mesh3DPipelineCache _pipelines;
    private readonly MaterialBindGroupCache _materials;
    private readonly IRhiBindGroupLayout _materialLayout;
    private readonly IRhiBindGroupLayout _cubeLayout;
    private readonly StageProfiler _profiler;
    private readonly OcclusionQueries _occlusion;
    private readonly IRhiTexture _cube;
    private readonly IRhiBindGroup _cubeGroup;
    private IRhiSampler? _cubeSampler;
    private IRhiCommandEncoder? _encoder;
    private IRhiRenderPassEncoder? _pass;
    private RhiFrame _frame;
    /// <summary>
    /// Decides whether BlurFrameForBackdrop and RecordCapture do anything, and whether CaptureFrame
    /// reads the live target.
    /// </summary>
    private bool _inFrame;
    private bool _surfaceStale;
    /// <summary>
    /// Its value is stamped into _captured and _retained when a copy is recorded.
    /// </summary>
    private ulong _frameCounter;
    private bool _disposed;
    private bool _frameDrawn;
    private const int CubeFaces = 6;
    private TextureHandle _environmentCube;
    private RenderStage? _stageBracket;
    private SceneTargetSet _scene;
    private GBufferPipelineCache _geometryPipelines;
    private Mesh3DPipelineCache _forwardPipelines;
    private DeferredLighting _shading;
    private DeferredResolve _sceneResolve;
    private SkyAtmosphere _sky;
    private BloomPass _bloom;
    private SunShaftPass _sunShafts;
    private IRhiBindGroupLayout? _surfaceLayout;
    private IRhiBuffer? _surfaceUniform;
    private IRhiBindGroup? _surfaceGroup;
    private IRhiRenderPassEncoder? _scenePass;
    private bool _capturing;
    private bool _shaded;
    private bool _foreground;
    private Viewport _sceneViewport;
    private DebugView _debugView;
    private bool _groundDetail;
    private bool _paintedSky;
    private bool _frameHasPaintedSky;
    private float _materialDetail;
    private int _grainFrame;
    private Vector3f _cameraPosition;
    private const int SurfaceBlockFloats = 4;
    /// <summary>
    /// Agrees with SurfaceBlockFloats: four floats of four bytes each make 16 bytes.
    /// </summary>
    private const ulong SurfaceBlockBytes = 16UL;
    private readonly TextureTable _textures;
    private DepthState _depthState;
    private CullMode _cullMode;
    private FogTarget _fogTarget;
    private Vector3f _vertexSun;
    private float _alphaHashSeed;
    private float _poseBlend;
    private float _objectFogNear;
    private float _objectFogFar;
    private Vector3f _sceneSunAmbient;
    private Vector3f _sceneSunColour;
    private bool _firstPerson;
    private (int, int) _projection2D;
    private uint _lastMeshId;
    private RhiMesh _lastMesh;
    private ViewClip? _drawClip;
    private AutoExposure _autoExposure;
    private TracedFlashlightShadow _flashlightShadow;
    private bool _flashlightShadowed;
    private int _fogVolumeCount;
    private VolumetricFog _volumetricFog;
    private bool _fogRan;
    private FrameGenerationMode _frameGenerationRequested;
    private bool _frameGenerationGameplay;
    private bool _frameGenerationEnabled;
    private bool _frameGenerationVsyncSupported;
    private bool _frameGenerationForcesVsyncOff;
    private RhiStreamlineConstants? _frameConstants;
    private IRhiBindGroupLayout? _glassLayout;
    private GlassPipelineCache _glassPipelines;
    private GlassPipelineCache _glassLayerPipelines;
    private ShaderBindings _glassBindings;
    private StandInTextures _glassStandIns;
    private ComputeParameters _glassParameters;
    private IRhiBindGroup? _glassGroup;
    private float _screenIndirectStrength;
    private bool _screenIndirectFullResolution;
    private ProbeField? _realtimeProbe;
    private ProbeField? _bakedProbe;
    private IRhiTexture? _colourLut;
    private int _colourLutSize;
    private HistoryResetReason _historyResetPending;
    private bool _historyResetThisFrame;
    private const double DiscontinuityMetres = 25d;
    /// <summary>
    /// A cosine of 0.2588 corresponds to a turn of about 75 degrees.
    /// </summary>
    private const float DiscontinuityTurnCosine = 0.2588f;
    private const float DiscontinuityZoom = 1.25f;
    private IRhiTexture? _hudLayer;
    private BackdropBlurPass _hudGlow;
    private FullscreenPipeline _hudFx;
    private IRhiBindGroupLayout? _hudFxLayout;
    private ShaderBindings _hudFxBindings;
    private IRhiSampler? _hudFxSampler;
    private bool _hudActive;
    private bool _hudClearPending;
    public const int LampBounceMapSlotCount = 1020;
    private const int LampBounceMapSize = 64;
    private IRhiTexture? _lampBounceMaps;
    private IRhiTextureView? _lampBounceMapArray;
    private TextureHandle _lampBounceMapHandle;
    private int _lampBounceMapVersion;
    private int _lampLevelChangeFrames;
    private const int LampLevelChangeHoldFrames = 6;
    public const int LampMapSlotCount = 240;
    private const int LampMapSize = 256;
    private IRhiTexture? _lampMaps;
    private IRhiTextureView? _lampMapArray;
    private IRhiSampler? _lampMapSampler;
    private const int LampMapCubeBit = 256;
    private const int LampMapMatricesAt = 24;
    private const int LampMapDepthAt = 3864;
    private const int LampMapSlotsAt = 4344;
    private int _localLightCount;
    private TracedLampShadow _tracedLamps;
    private const float MinimumVisibleLampFraction = 0.00024509805f;
    private bool _lampsTraced;
    private LampOcclusionField? _lampField;
    /// <summary>
    /// The format that CaptureFrame's four-byte rows would match if the display target uses it.
    /// </summary>
    private const RhiTextureFormat DisplayFormat = RhiTextureFormat.Rgba8Unorm;
    private IRhiTexture? _display;
    private IRhiTexture? _interfaceLayer;
    private DeferredResolve _displayResolve;
    private FullscreenPipeline _compose;
    private IRhiBindGroupLayout? _composeLayout;
    private ShaderBindings _composeBindings;
    private bool _layered;
    private bool _layerClearPending;
    private ModPostChain _modPasses;
    private ModPostChain _modDisplayPasses;
    private IRhiTexture? _modDisplaySource;
    private IRhiBindGroupLayout? _modDisplayLayout;
    private ShaderBindings _modDisplayBindings;
    private MotionBlur _motionBlur;
    private const float MaxPairedJumpSquared = 4f;
    private ObjectVelocityPass _objectVelocity;
    private float _previousPoseBlend;
    private bool _objectMotion;
    private long _objectIdentity;
    private IRhiTexture? _depth;
    private Viewport _viewport;
    private bool _clearPending;
    private bool _clearDepthPending;
    private const float RainSheetCells = 10f;
    private const float RainBend = 1.4f;
    private const float RainSkyGather = 0.8f;
    private const float RainRimGather = 0.5f;
    private IRhiBindGroupLayout? _rainLayout;
    private RainPipelineCache _rainPipelines;
    private ShaderBindings _rainBindings;
    private ComputeParameters _rainParameters;
    private IRhiSampler? _rainSampler;
    private IRhiBindGroup? _rainGroup;
    private const int GuideFloats = 24;
    private ComputePass _guides;
    private ComputeParameters _guideParameters;
    private IRhiTexture? _diffuseAlbedo;
    private IRhiTexture? _specularAlbedo;
    private IRhiTexture? _normalRoughness;
    private bool _specularHitDistanceWritten;
    private Vector3d _rayReconstructionOrigin;
    private bool _rayReconstructionOriginSet;
    private IRhiShaderModule? _rigGuideModule;
    private IRhiTexture? _rigBaseColour;
    private IRhiTexture? _rigNormal;
    private IRhiTexture? _colourBeforeTransparency;
    private const int ReconstructionViewport = 0;
    private ComputePass _reactiveMask;
    private RhiDlssMode _reconstructionMode;
    private int _reconstructionOutputWidth;
    private int _reconstructionOutputHeight;
    private Dictionary<ReconstructionKind, string> _reconstructionSupport;
    private const int ReflectFloats = 112;
    private const int ShelterOffset = 100;
    private const float ReflectionReachMetres = 1000f;
    private ComputePass _glassReflect;
    private ComputePass _glassReflectTraced;
    private IRhiSampler? _tracedAlbedoSampler;
    private ComputeParameters _glassReflectBlock;
    private IRhiBindGroupLayout? _compositeLayout;
    private FullscreenPipeline _compositeAdd;
    private FullscreenPipeline _compositeReplace;
    private ShaderBindings _compositeBindings;
    private StandInTextures _reflectStandIns;
    private IRhiBuffer? _standInRecords;
    private IRhiSampler? _reflectSampler;
    private int _glassPanes;
    private float _viewModelLensX;
    private float _viewModelLensY;
    private const float SunShaftScale = 0.4f;
    private const float SunShaftOcclusion = 0.6f;
    private const int GlowShells = 8;
    private const float GlowFalloff = 2.5f;
    private const float OutlineMaskDepth = 0.99999f;
    private const float OutlineGlowDepth = 0.9999f;
    private OutlinePipelineCache _outlines;
    private const float TracedReflectionReachMetres = 1000f;
    private ComputePass _sceneReflectMarched;
    private ComputePass _sceneReflectTraced;
    private ComputeParameters _sceneReflectBlock;
    public const int GlintsPerDraw = 7;
    private FullscreenPipeline _glint;
    private IRhiBindGroupLayout? _glintLayout;
    private ShaderBindings _glintBindings;
    private bool _skyIrradianceKnown;
    private int _skyIrradianceBuild;
    /// <summary>
    /// A single 32-bit float depth format shared by the shadow map and its views.
    /// </summary>
    private const RhiTextureFormat ShadowFormat = RhiTextureFormat.Depth32Float;
    private int _cascadeCount;
    private ShadowPipelineCache _shadowPipelines;
    private IRhiTexture? _shadowMap;
    private IRhiTextureView? _shadowArray;
    private IRhiRenderPassEncoder? _shadowPass;
    private int _shadowCascade;
    private bool _shadowsDrawn;
    private IRhiTextureView? _shadowLayer;
    private int _shadowLayerSize;
    private SilhouettePass _silhouette;
    private readonly IGarnoVikLogger _logger;
    private TracedSunShadow _tracedSun;
    private bool _sunTraced;
    private bool _worldReleasePending;
    private readonly ITracedWorld _tracedWorld;
    private readonly TracedWorld _ownedTracedWorld;
    private bool _tracePaused;
    private bool _worldSettled;
    private Func<string, RhiTimestampWrites?> _timeUpscaleStep;
    private const float VerticalJitterSign = -1f;
    private ScreenSpacePasses _screenPasses;
    private TemporalResolve _temporal;
    private ComputePass _copyDepth;
    private Vector3d _cameraPositionPrecise;
    private Vector3d _previousCameraPosition;
    private float _previousJitterX;
    private float _previousJitterY;
    private bool _hasPreviousFrame;
    private bool _temporalResolved;
    private bool _occlusionRan;
    private bool _velocityRecorded;
    private TracerPipelineCache _tracerDirect;
    private TracerPipelineCache _tracerForward;
    private WaterPipelineCache _waterPipelines;
    private WaterPipelineCache _litWaterPipelines;
}
