/*
 * Holds this partial's share of the renderer state and two features: blurring the frame so far
 * into a backdrop chain, and packing and creating the resources for blast volume drawing.
 * BlurFrameForBackdrop ends the open render pass, copies the frame colour into a cached texture,
 * records the blur as a compute pass on the same encoder and caches texture handles for the blur
 * levels. Those handles are dropped when the blur pass raises Resized and rebuilt on the next
 * call. Blast volume resources are built once by EnsureBlastVolume, filled per draw by
 * WriteBlastParameters and released by DisposeBlastVolume.
 */
using System;
using System.Collections.Generic;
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
using FentaTec.Rendering.Pipeline.Sky;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Pipeline.Textures;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

/// <summary>
/// The complete default graphics subsystem: adapts any RHI device to
/// the shared renderer interface and owns the sprite pass.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice,
    IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice,
    IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Created on the first BlurFrameForBackdrop call and kept; its Resized event is wired to
    /// ReleaseBackdropHandles.
    /// </summary>
    private BackdropBlurPass? _backdropBlur;
    /// <summary>
    /// Copy target for the frame colour, recreated whenever the display mode size or the copy
    /// format changes.
    /// </summary>
    private IRhiTexture? _backdropSource;
    /// <summary>
    /// Set once a blur has been recorded by BlurFrameForBackdrop.
    /// </summary>
    private bool _backdropFresh;
    private IRhiBindGroupLayout? _blastLayout;
    private BlastVolumePipelineCache? _blastPipelines;
    private ShaderBindings? _blastBindings;
    private ComputeParameters? _blastParameters;
    private IRhiSampler? _blastSampler;
    private int _blastSlot;
    /// <summary>
    /// Scratch array of BlastVolumePipelineCache.ParameterFloats floats, kept between calls. A
    /// write to one slot leaves the other slots' data from earlier calls in place.
    /// </summary>
    private float[]? _blastBlock;
    private const int CaptureFrames = 3;
    /// <summary>
    /// With _captureCountdown, decides CapturingFrames: capture holds while this is set or while
    /// the countdown stays above zero.
    /// </summary>
    private readonly bool _captureAlways;
    private int _captureCountdown;
    private int _captureWidth;
    private int _captureHeight;
    private IRhiTexture? _retainedFrame;
    private IRhiBuffer? _retainedReadback;
    private CardAtlas? _cardAtlas;
    private CardPipeline? _cardPipeline;
    private IRhiCommandEncoder? _cardEncoder;
    private IRhiRenderPassEncoder? _cardPass;
    private IRhiTexture? _standInVolume;
    private IRhiSampler? _computeSampler;
    private ImageHistories? _histories;
    private StandInTextures? _standIns;
    private string? _computeTimingLabel;
    private const string CutoutRecordsUniform = "uCutoutRecords";
    private const string CutoutMasksTexture = "uCutoutMasks";
    /// <summary>
    /// Count of per-frame copies kept by ring resources, such as the backdrop blur pass and the
    /// blast parameter buffer.
    /// </summary>
    public const int FramesInFlight = 2;
    private readonly IRhiDevice _device;
    private readonly Sprite2DPass _sprites;
    private readonly Mesh3DPass _meshes;
    private readonly IndirectDrawRing _multiDraw;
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
    private bool _inFrame;
    private bool _surfaceStale;
    private bool _depthStale;
    private ulong _frameCounter;
    private bool _disposed;
    private bool _frameDrawn;
    private const int CubeFaces = 6;
    private TextureHandle _environmentCube;
    private RenderStage? _stageBracket;
    private SceneTargetSet? _scene;
    private GBufferPipelineCache? _geometryPipelines;
    private Mesh3DPipelineCache? _forwardPipelines;
    private DeferredLighting? _shading;
    private DeferredResolve? _sceneResolve;
    private SkyAtmosphere? _sky;
    private BloomPass? _bloom;
    private SunShaftPass? _sunShafts;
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
    /// Matches SurfaceBlockFloats: 4 floats at 4 bytes each give 16 bytes.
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
    private ForwardDrawState _forwardState;
    private Vector3f _sceneSunAmbient;
    private Vector3f _sceneSunColour;
    private bool _firstPerson;
    private (int, int) _projection2D;
    private uint _lastMeshId;
    private RhiMesh? _lastMesh;
    private ViewClip? _drawClip;
    private AutoExposure? _autoExposure;
    private TracedFlashlightShadow? _flashlightShadow;
    private bool _flashlightShadowed;
    private int _fogVolumeCount;
    private VolumetricFog? _volumetricFog;
    private bool _fogRan;
    private FrameGenerationMode _frameGenerationRequested;
    private bool _frameGenerationGameplay;
    private bool _frameGenerationEnabled;
    private bool _frameGenerationVsyncSupported;
    private bool _frameGenerationForcesVsyncOff;
    private RhiStreamlineConstants? _frameConstants;
    private IRhiBindGroupLayout? _glassLayout;
    private GlassPipelineCache? _glassPipelines;
    private GlassPipelineCache? _glassLayerPipelines;
    private ShaderBindings? _glassBindings;
    private StandInTextures? _glassStandIns;
    private ComputeParameters? _glassParameters;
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
    private const float DiscontinuityTurnCosine = 0.2588f;
    private const float DiscontinuityZoom = 1.25f;
    private IRhiTexture? _hudLayer;
    private BackdropBlurPass? _hudGlow;
    private FullscreenPipeline? _hudFx;
    private IRhiBindGroupLayout? _hudFxLayout;
    private ShaderBindings? _hudFxBindings;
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
    private IRhiTexture? _lampStatic;
    private IRhiTextureView? _lampMapArray;
    private IRhiSampler? _lampMapSampler;
    private const int LampMapCubeBit = 256;
    private const int LampMapMatricesAt = 24;
    private const int LampMapDepthAt = 3864;
    private const int LampMapSlotsAt = 4344;
    private LampGrid? _lampGrid;
    private bool _lampGridBuilt;
    private int _localLightCount;
    private TracedLampShadow? _tracedLamps;
    private const float MinimumVisibleLampFraction = 0.00024509805f;
    private bool _lampsTraced;
    private LampOcclusionField? _lampField;
    /// <summary>
    /// Colour format of the display texture; fixed at 8 bits per channel, unsigned normalised.
    /// </summary>
    private const RhiTextureFormat DisplayFormat = RhiTextureFormat.Rgba8Unorm;
    private IRhiTexture? _display;
    private IRhiTexture? _interfaceLayer;
    private DeferredResolve? _displayResolve;
    private FullscreenPipeline? _compose;
    private IRhiBindGroupLayout? _composeLayout;
    private ShaderBindings? _composeBindings;
    private bool _layered;
    private bool _layerClearPending;
    private FullscreenPipeline? _mapFeed;
    private IRhiBindGroupLayout? _mapFeedLayout;
    private ShaderBindings? _mapFeedBindings;
    private IRhiSampler? _mapFeedSampler;
    private ModePointPipelineCache? _modePointDirect;
    private ModePointPipelineCache? _modePointForward;
    private ModPostChain? _modPasses;
    private ModPostChain? _modDisplayPasses;
    private IRhiTexture? _modDisplaySource;
    private IRhiBindGroupLayout? _modDisplayLayout;
    private ShaderBindings? _modDisplayBindings;
    private MotionBlur? _motionBlur;
    /// <summary>
    /// Compared against a squared distance, so it stands for a distance of 2 in the units it is
    /// compared with.
    /// </summary>
    private const float MaxPairedJumpSquared = 4f;
    private ObjectVelocityPass? _objectVelocity;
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
    private RainPipelineCache? _rainPipelines;
    private ShaderBindings? _rainBindings;
    private ComputeParameters? _rainParameters;
    private IRhiSampler? _rainSampler;
    private IRhiBindGroup? _rainGroup;
    private const int GuideFloats = 24;
    private ComputePass? _guides;
    private ComputeParameters? _guideParameters;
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
    private ComputePass? _reactiveMask;
    private RhiDlssMode _reconstructionMode;
    private int _reconstructionOutputWidth;
    private int _reconstructionOutputHeight;
    private Dictionary<ReconstructionKind, string>? _reconstructionSupport;
    private const int ReflectFloats = 112;
    private const int ShelterOffset = 100;
    private const float ReflectionReachMetres = 1000f;
    private ComputePass? _glassReflect;
    private ComputePass? _glassReflectTraced;
    private IRhiSampler? _tracedAlbedoSampler;
    private ComputeParameters? _glassReflectBlock;
    private IRhiBindGroupLayout? _compositeLayout;
    private FullscreenPipeline? _compositeAdd;
    private FullscreenPipeline? _compositeReplace;
    private ShaderBindings? _compositeBindings;
    private StandInTextures? _reflectStandIns;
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
    private OutlinePipelineCache? _outlines;
    private const float TracedReflectionReachMetres = 1000f;
    private ComputePass? _sceneReflectMarched;
    private ComputePass? _sceneReflectTraced;
    private ComputeParameters? _sceneReflectBlock;
    public const int GlintsPerDraw = 7;
    private FullscreenPipeline? _glint;
    private IRhiBindGroupLayout? _glintLayout;
    private ShaderBindings? _glintBindings;
    private bool _skyIrradianceKnown;
    private int _skyIrradianceBuild;
    /// <summary>
    /// Shadow map depth format: one 32-bit float per texel.
    /// </summary>
    private const RhiTextureFormat ShadowFormat = RhiTextureFormat.Depth32Float;
    private int _cascadeCount;
    private ShadowPipelineCache? _shadowPipelines;
    private IRhiTexture? _shadowMap;
    private IRhiTextureView? _shadowArray;
    private IRhiRenderPassEncoder? _shadowPass;
    private int _shadowCascade;
    private bool _shadowsDrawn;
    private IRhiTextureView? _shadowLayer;
    private int _shadowLayerSize;
    private SilhouettePass? _silhouette;
    private readonly IFentaTecLogger _logger;
    private TracedSunShadow? _tracedSun;
    private bool _sunTraced;
    private bool _worldReleasePending;
    private readonly ITracedWorld _tracedWorld;
    private readonly TracedWorld? _ownedTracedWorld;
    private bool _tracePaused;
    private bool _worldSettled;
    private Func<string, RhiTimestampWrites?>? _timeUpscaleStep;
    private const float VerticalJitterSign = -1f;
    private ScreenSpacePasses? _screenPasses;
    private TemporalResolve? _temporal;
    private ComputePass? _copyDepth;
    private Vector3d _cameraPositionPrecise;
    private Vector3d _previousCameraPosition;
    private float _previousJitterX;
    private float _previousJitterY;
    private bool _hasPreviousFrame;
    private bool _temporalResolved;
    private bool _occlusionRan;
    private bool _velocityRecorded;
    private TerrainArena? _terrainArena;
    private IRhiBindGroupLayout? _terrainArenaLayout;
    private Mesh3DPipelineCache? _terrainPipelines;
    private TracerPipelineCache? _tracerDirect;
    private TracerPipelineCache? _tracerForward;
    private WaterPipelineCache? _waterPipelines;
    private WaterPipelineCache? _litWaterPipelines;

    #region Backdrop blur

    /// <summary>
    /// Copy the frame drawn so far and blur it into a chain of levels that
    /// translucent panels can sample as their backdrop.
    /// </summary>
    public BackdropBlur BlurFrameForBackdrop()
    {
        // Guard against use after disposal, before any device or frame state is read.
        ThrowIfDisposed();
        // Returns BackdropBlur.None and records nothing outside a frame, when either mode
        // dimension is 1 or less, or when the frame target lacks CopySource usage. For example, a
        // 1 x 720 mode gives None.
        int width = CurrentMode.Width;
        int height = CurrentMode.Height;
        if (!_inFrame || width <= 1 || height <= 1 || !FrameReadable)
            return BackdropBlur.None;

        // Settle any pending clear before the frame is read back.
        Pass();
        // Ends the open render pass, so the copy and the compute pass below are recorded straight
        // on the command encoder.
        ClosePass();

        IRhiTexture source = FrameColourSource;
        // The copy texture takes the format chosen by FrameCopyFormat for the source, not the
        // source format itself. A change in either one forces a new copy texture.
        RhiTextureFormat format = FrameCopyFormat(source.Format);
        if (_backdropSource is null || _backdropSource.Width != width || _backdropSource.Height != height
            || _backdropSource.Format != format)
        {
            // The old copy texture goes to _retired instead of being disposed here.
            // DisposeBackdrop, by contrast, disposes it at once.
            if (_backdropSource is not null)
                _retired.Retire(_backdropSource);
            // CopyDestination lets it receive the frame copy, and Sampled lets the blur pass read
            // it.
            var descriptor = new RhiTextureDescriptor(width, height, format,
                RhiTextureUsage.CopyDestination | RhiTextureUsage.Sampled,
                1, 1, 1, RhiTextureViewDimension.Texture2D, "backdrop.source");
            _backdropSource = _device.CreateTexture(ref descriptor);
        }

        var from = new RhiTextureRegion(source, 0, default(RhiOrigin3D));
        var to = new RhiTextureRegion(_backdropSource, 0, default(RhiOrigin3D));
        // Copies only the overlap of the mode size and the source texture. A 2560 x 1440 mode over
        // a 1920 x 1080 source copies 1920 x 1080.
        var extent = new RhiExtent3D(Math.Min(width, source.Width), Math.Min(height, source.Height), 1);
        Encoder().CopyTextureToTexture(ref from, ref to, ref extent);

        // Built lazily. Hooking Resized means that when the blur chain is rebuilt, the handles
        // that wrap the old level textures are destroyed and the array is emptied, so the block at
        // the end re-adopts the new chain.
        if (_backdropBlur is null)
        {
            _backdropBlur = new BackdropBlurPass(_device, FramesInFlight, _retired);
            _backdropBlur.Resized += ReleaseBackdropHandles;
        }

        var passDescriptor = new RhiComputePassDescriptor(null, "backdrop.blur");
        var pass = Encoder().BeginComputePass(ref passDescriptor);
        // The finally block disposes the compute pass even if Record throws. The null-conditional
        // covers an encoder that returns no pass.
        try
        {
            // Blurs the copied texture into the chain at the current mode size; FrameSlot picks
            // which in-flight copy the pass uses.
            _backdropBlur.Record(pass, _backdropSource.View, width, height, FrameSlot);
        }
        finally
        {
            pass?.Dispose();
        }
        _backdropFresh = true;

        // Handles are built only when the array is empty: on the first call, after Resized, or
        // after DisposeBackdrop. Otherwise the cached result from that build is returned as is.
        if (_backdropHandles.Length == 0)
        {
            IReadOnlyList<IRhiTexture> chain = _backdropBlur.Chain;
            _backdropHandles = new TextureHandle[chain.Count];
            var levels = new BackdropLevel[chain.Count];
            for (int i = 0; i < chain.Count; i++)
            {
                var description = new TextureDescription(chain[i].Width, chain[i].Height);
                // Adopting registers the existing chain texture in the texture table under a new
                // handle, so panels can sample it like any other texture.
                _backdropHandles[i] = _textures.Adopt(chain[i], in description);
                // Each level is paired with its blur width from BackdropBlurPass.SigmaOf, indexed
                // from level 0 upward.
                levels[i] = new BackdropLevel(_backdropHandles[i], BackdropBlurPass.SigmaOf(i));
            }
            _backdropResult = new BackdropBlur(levels, width, height);
        }
        return _backdropResult;
    }

    /// <summary>
    /// Runs when the blur pass raises Resized. It destroys every adopted level handle, empties the
    /// array so the next BlurFrameForBackdrop re-adopts the chain, and resets the cached result to
    /// None.
    /// </summary>
    private void ReleaseBackdropHandles()
    {
        foreach (TextureHandle handle in _backdropHandles)
            DestroyTexture(handle);
        _backdropHandles = Array.Empty<TextureHandle>();
        _backdropResult = BackdropBlur.None;
    }

    /// <summary>
    /// Disposes the blur pass and copy texture directly and nulls them. Emptying the handle array
    /// makes a later BlurFrameForBackdrop build the pass, texture and handles again.
    /// </summary>
    private void DisposeBackdrop()
    {
        _backdropBlur?.Dispose();
        _backdropBlur = null;
        _backdropSource?.Dispose();
        _backdropSource = null;
        _backdropHandles = Array.Empty<TextureHandle>();
    }

    #endregion

    #region Blast volumes

    /// <summary>
    /// Packs the shared header and one slot into the cached array, then copies the whole array into
    /// block. Floats 0 to 15 hold the projection in column-major order. Eight rows of four follow:
    /// three rows of the view-to-world rotation (w = 0), the unprojection scales with near and far,
    /// the target size with its reciprocals, sun direction (w = 1), scaled sun colour and scaled
    /// ambient. That puts the slot region at float 48. block must hold at least ParameterFloats
    /// floats or the final CopyTo throws.
    /// </summary>
    private void WriteBlastParameters(Span<float> block, SceneTargetSet scene, int slot, in BlastVolumeLook look)
    {
        _blastBlock ??= new float[BlastVolumePipelineCache.ParameterFloats];
        float[] parameters = _blastBlock;
        // Only the upper-left 3 x 3 of _viewToWorld is stored below, so the packed rows carry its
        // rotation part.
        _projection.CopyColumnMajorTo(parameters.AsSpan(0, 16));
        int at = 16;
        Row(parameters, ref at, _viewToWorld.M11, _viewToWorld.M12, _viewToWorld.M13, 0f);
        Row(parameters, ref at, _viewToWorld.M21, _viewToWorld.M22, _viewToWorld.M23, 0f);
        Row(parameters, ref at, _viewToWorld.M31, _viewToWorld.M32, _viewToWorld.M33, 0f);
        Row(parameters, ref at, _unprojection.XScale, _unprojection.YScale, _unprojection.Near, _unprojection.Far);
        // Math.Max(1, …) keeps a zero-sized target from dividing by zero. A width of 0 yields a
        // reciprocal of 1 instead of infinity.
        Row(parameters, ref at, scene.Width, scene.Height,
            1f / Math.Max(1, scene.Width), 1f / Math.Max(1, scene.Height));

        Vector3f sunDirection = _lighting.SunDirection;
        // Sun and ambient colours are premultiplied by the lighting scale here, so the shader
        // receives final intensities.
        Vector3f sunColour = _lighting.SunColour * _lighting.Scale;
        Vector3f ambient = _lighting.AmbientColour * _lighting.Scale;
        Row(parameters, ref at, sunDirection.X, sunDirection.Y, sunDirection.Z, 1f);
        Row(parameters, ref at, sunColour.X, sunColour.Y, sunColour.Z, 0f);
        Row(parameters, ref at, ambient.X, ambient.Y, ambient.Z, 0f);

        // Skips to the chosen slot. Slot 2 starts at float 48 + 2 × SlotFloats, and five rows, or
        // 20 floats, are written there. A slot past the array end makes Row throw
        // IndexOutOfRangeException.
        at += slot * BlastVolumePipelineCache.SlotFloats;
        float halfSize = look.BoxHalfSize;
        Row(parameters, ref at, look.CentreView.X, look.CentreView.Y, look.CentreView.Z, halfSize);
        // Taking the seed modulo 65521 keeps it at most 65520, which a float holds exactly. A seed
        // of 70000 becomes 4479.
        Row(parameters, ref at, look.AgeSeconds, look.Seed % 65521u, look.FireballRadiusMetres, look.Heat);
        Row(parameters, ref at, look.ColumnHeightMetres, look.SmokeDensity, look.ShockRadiusMetres, look.ShockStrength);
        Row(parameters, ref at, look.FireLight.X, look.FireLight.Y, look.FireLight.Z, look.FireGlow);
        // The first float of the last row is a kind flag: 1 for a fireball, 0 for any other kind.
        // The remaining three are zero.
        Row(parameters, ref at, look.Kind == BlastVolumeKind.Fireball ? 1f : 0f, 0f, 0f, 0f);
        parameters.AsSpan().CopyTo(block);
    }

    /// <summary>
    /// Writes one four-float row at at and advances at by 4, so consecutive calls lay rows end to
    /// end.
    /// </summary>
    private static void Row(float[] block, ref int at, float x, float y, float z, float w)
    {
        block[at] = x;
        block[at + 1] = y;
        block[at + 2] = z;
        block[at + 3] = w;
        at += 4;
    }

    /// <summary>
    /// Creates every blast resource on first use. Only _blastPipelines is tested, so all five
    /// resources are treated as existing once the pipelines do.
    /// </summary>
    private void EnsureBlastVolume()
    {
        if (_blastPipelines is not null)
            return;

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.BlastVolume);
        // Binding entries come from the blast shader's reflection and are visible to both the
        // vertex and fragment stages.
        _blastLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Vertex | RhiShaderStages.Fragment, 1),
            "blast"));
        // Pipelines render into the scene's lit colour target against its depth target, with the
        // material layout ahead of the blast layout.
        _blastPipelines = new BlastVolumePipelineCache(_device, _materialLayout, _blastLayout,
            SceneTargetSet.FormatOf(SceneTargetId.Lit), SceneTargetSet.FormatOf(SceneTargetId.Depth));
        _blastBindings = new ShaderBindings(_device, reflection, [_materialLayout, _blastLayout],
            RhiShaderStages.Vertex | RhiShaderStages.Fragment, "blast");
        // Buffer of ParameterFloats × 4 bytes, kept in FramesInFlight copies.
        _blastParameters = new ComputeParameters(_device, BlastVolumePipelineCache.ParameterFloats * sizeof(float), FramesInFlight, "blast");
        // Linear filtering with edge clamping, so sampling the backdrop near the border does not
        // wrap to the opposite edge.
        var sampler = new RhiSamplerDescriptor(RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            1, null, 0f, 1000f, "blast.backdrop", 0f);
        _blastSampler = _device.CreateSampler(ref sampler);
    }

    /// <summary>
    /// Releases in reverse creation order and nulls each field, so a later EnsureBlastVolume call
    /// rebuilds everything.
    /// </summary>
    private void DisposeBlastVolume()
    {
        _blastSampler?.Dispose();
        _blastSampler = null;
        _blastParameters?.Dispose();
        _blastParameters = null;
        _blastBindings?.Dispose();
        _blastBindings = null;
        _blastPipelines?.Dispose();
        _blastPipelines = null;
        _blastLayout?.Dispose();
        _blastLayout = null;
    }

    #endregion

    /// <summary>
    /// True while capture is forced on or while the countdown is still above zero.
    /// </summary>
    private bool CapturingFrames => _captureAlways || _captureCountdown > 0;

    /// <summary>
    /// The frame target is copyable only when its usage includes CopySource. BlurFrameForBackdrop
    /// checks this before copying from it.
    /// </summary>
    private bool FrameReadable => (_frame.Target.Texture.Usage & RhiTextureUsage.CopySource) != 0;
}
