using System;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Diagnostics;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Pipeline.Textures;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

/// <summary>
/// The retained implementation of the engine GPU seam (<see cref="IGraphicsDevice"/>).
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice
{
    /// <summary>
    /// Returns false for a slot outside the lamp map range and draws nothing. With static casters
    /// the slot's static layer is opened and nothing else is touched. Otherwise the cached static
    /// depth is copied into the live layer, the slot's placement is recorded and the layer is
    /// opened for dynamic casters.
    /// </summary>
    public bool BeginLampShadowMapLayer(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection,
        bool staticCasters)
    {
        ThrowIfDisposed();
        // An out-of-range slot is rejected before any map or pipeline is created, so a bad slot
        // leaves no side effects.
        if (slot < 0 || slot >= LampMapSlotCount)
            return false;
        EnsureLampMaps();
        _shadowPipelines ??= new ShadowPipelineCache(_device, _materialLayout, ShadowFormat);
        // Any open pass is closed first, because the copy below and the new shadow layer each need
        // the encoder free of an active render pass.
        ClosePass();
        CloseScenePass();
        CloseShadowPass();
        if (staticCasters)
        {
            // The static pass records no position, rotation or projection and does not mark the
            // slot as drawn. Only the dynamic pass that follows makes the slot visible to the
            // shaders.
            OpenShadowLayer(_lampStaticLayers[slot], LampMapSize, $"lampmap{slot}.static", rotation, false);
            return true;
        }
        IRhiCommandEncoder encoder = Encoder();
        // The static casters are copied in before the dynamic pass opens, so the dynamic casters
        // draw over them. If the layer were opened first, the copy would overwrite its depth.
        RhiTextureRegion source = new(_lampStatic, 0, new RhiOrigin3D(0, 0, slot));
        RhiTextureRegion destination = new(_lampMaps, 0, new RhiOrigin3D(0, 0, slot));
        RhiExtent3D extent = new(LampMapSize, LampMapSize, 1);
        encoder.CopyTextureToTexture(ref source, ref destination, ref extent);
        _lampMapPositions[slot] = position;
        _lampMapRotations[slot] = rotation;
        _lampMapProjections[slot] = projection;
        _lampMapDrawn[slot] = true;
        OpenShadowLayer(_lampMapLayers[slot], LampMapSize, $"lampmap{slot}", rotation, true);
        return true;
    }

    /// <summary>
    /// The maps are created once and kept until DisposeLampMaps clears _lampMaps, which is the
    /// field this guard checks. The live maps are also copy destinations and shader-readable. The
    /// static maps are only a copy source, since the shaders never sample them.
    /// </summary>
    private void EnsureLampMaps()
    {
        if (_lampMaps != null) return;
        RhiTextureDescriptor maps = new(LampMapSize, LampMapSize, ShadowFormat,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            LampMapSlotCount, 1, 1, RhiTextureViewDimension.Texture2D, "lamp-maps");
        _lampMaps = _device.CreateTexture(ref maps);
        RhiTextureDescriptor statics = new(LampMapSize, LampMapSize, ShadowFormat,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.CopySource, LampMapSlotCount, 1, 1,
            RhiTextureViewDimension.Texture2D, "lamp-maps.static");
        _lampStatic = _device.CreateTexture(ref statics);
        RhiTextureViewDescriptor view = new(0, 0, 0, 0, LampMapSlotCount,
            RhiTextureViewDimension.Texture2DArray, "lamp-maps.array");
        _lampMapArray = _lampMaps.CreateView(ref view);
        _lampMapLayers = new IRhiTextureView[LampMapSlotCount];
        _lampStaticLayers = new IRhiTextureView[LampMapSlotCount];
        for (int i = 0; i < LampMapSlotCount; i++)
        {
            view = new RhiTextureViewDescriptor(0, 0, 0, i, 1,
                RhiTextureViewDimension.Texture2D, $"lamp-maps.{i}");
            _lampMapLayers[i] = _lampMaps.CreateView(ref view);
            view = new RhiTextureViewDescriptor(0, 0, 0, i, 1,
                RhiTextureViewDimension.Texture2D, $"lamp-maps.static.{i}");
            _lampStaticLayers[i] = _lampStatic.CreateView(ref view);
        }
        // This comparison sampler with LessEqual gives filtered depth tests. ClampToEdge keeps
        // lookups outside the map on the border texels.
        RhiSamplerDescriptor sampler = new(RhiFilter.Linear, RhiFilter.Linear,
            RhiFilter.Linear, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge, 1, RhiCompare.LessEqual, 0f, 1000f, "lamp-maps.comparison", 0f);
        _lampMapSampler = _device.CreateSampler(ref sampler);
    }

    /// <summary>Writes each lamp map's matrix (identity where the map was not drawn) and its two depth
    /// unpacking numbers, then each light's map slot, or -1 for none.</summary>
    private void WriteLampMaps(float[] block)
    {
        // Each matrix takes 16 floats from offset 24 on. For example, slot 2 is written to
        // block[56..71].
        for (int i = 0; i < LampMapSlotCount; i++)
            (_lampMapDrawn[i]
                ? LampMapMatrix(_lampMapPositions[i], _lampMapRotations[i], _lampMapProjections[i],
                    new Vector3d(_cameraPosition.X, _cameraPosition.Y, _cameraPosition.Z))
                : Matrix4f.Identity).CopyColumnMajorTo(block.AsSpan(LampMapMatricesAt + i * 16, 16));
        for (int i = 0; i < LampMapSlotCount; i++)
        {
            block[LampMapDepthAt + i * 2] = _lampMapProjections[i].M33;
            block[LampMapDepthAt + i * 2 + 1] = _lampMapProjections[i].M34;
        }
        // A light keeps its slot only if the maps exist, its slot was drawn this frame and it lies
        // within the submitted count. Every other light is written as -1.
        bool stored = _lampMaps != null;
        for (int i = 0; i < 160; i++)
        {
            int map = _lampMapSlotOf[i];
            // Masking with 255 keeps the index used for _lampMapDrawn between 0 and 255. The map
            // written is still the full value.
            bool fits = stored && map >= 0 && _lampMapDrawn[map & 255] && i < _localLightCount;
            // The slot is stored as an integer bit pattern inside a float, so -1 goes through as
            // the raw int bits.
            block[LampMapSlotsAt + i] = BitConverter.Int32BitsToSingle(fits ? map : -1);
        }
    }

    private void DisposeLampMaps()
    {
        // Any entry may be null, including those from a layer array that was never created, so
        // each is disposed through ?.
        IDisposable[] regions = [.._lampMapLayers, .._lampStaticLayers,
            _lampMapArray, _lampMaps, _lampStatic, _lampMapSampler];
        foreach (IDisposable region in regions)
            region?.Dispose();
        _lampStaticLayers = [];
        _lampStatic = null;
        _lampMapLayers = [];
        _lampMapArray = null;
        _lampMaps = null;
        _lampMapSampler = null;
        // Clearing the drawn flags stops WriteLampMaps from reporting slots whose maps are gone.
        Array.Clear(_lampMapDrawn);
        DisposeLampBounceMaps();
    }

    /// <summary>The frame's grid, or its empty table where none was built this frame.</summary>
    private IRhiBuffer LampGridBuffer =>
        _lampGridBuilt ? _lampGrid.Buffer : (_lampGrid ??= new LampGrid(_device, FramesInFlight, _retired)).Empty;

    /// <summary>Builds this frame's lamp grid over the scene; nothing is built without local lights.</summary>
    private void RecordLampGrid(SceneTargetSet scene)
    {
        // The flag is reset before the early return, so a frame with no lights falls back to the
        // empty table.
        _lampGridBuilt = false;
        if (_localLightCount <= 0)
            return;
        _lampGrid ??= new LampGrid(_device, FramesInFlight, _retired);
        DeferredLampState state = LampState();
        DeferredLampBlock.Write(_lampBlock.AsSpan(), ref state, LocalLights);
        IRhiCommandEncoder encoder = Encoder();
        RhiComputePassDescriptor timed = new(_profiler.Time(RenderStage.Lighting, "lamp.grid"), "lamp.grid");
        using IRhiComputePassEncoder pass = encoder.BeginComputePass(ref timed);
        _lampGrid.Record(pass, scene.Width, scene.Height, LightingState().Unprojection, _lampBlock,
            FrameSlot);
        // The flag is set only after recording succeeds, so an exception leaves the empty table
        // bound.
        _lampGridBuilt = true;
    }

    /// <summary>The submitted lamps.</summary>
    private ReadOnlySpan<DeferredLocalLight> LocalLights => _localLights.AsSpan(0, _localLightCount);

    /// <summary>The lamp trace's frame index: a wide counter under raw lighting, otherwise cycling over 64 frames.</summary>
    private int LampFrameIndex
    {
        // Under raw lighting the counter is masked to 24 bits. For example, a counter of 0x1000005
        // gives 5.
        get => RawLighting ? (int)(_frameCounter & 0xFFFFFF) : (int)(_frameCounter % 64ul);
    }

    /// <summary>Whether the lamp shadow result is denoised.</summary>
    private static bool LampFilters
    {
        get => LocalLightCVars.LampDenoise.Value != 0;
    }

    /// <summary>Sets the occlusion field lamp shadows march where they do not trace, or clears it.</summary>
    public void SetLampOcclusionField(LampOcclusionField? field)
    {
        _lampField = field;
    }

    /// <summary>Replaces the submitted local lights; lights past the limit are dropped.</summary>
    public void SetLocalLights(ReadOnlySpan<DeferredLocalLight> lights)
    {
        ThrowIfDisposed();
        // Anything beyond 160 lights is dropped. 160 matches the slot table that WriteLampMaps
        // fills.
        _localLightCount = Math.Min(lights.Length, 160);
        lights[.._localLightCount].CopyTo(_localLights);
    }

    /// <summary>The lamp block's header state for this frame.</summary>
    private DeferredLampState LampState() => new(
        _frameCounter, LocalLightCVars.LocalLightShadows.Value != 0,
        WillTraceLamps() || WillMarchLamps(), LocalLightCVars.LocalLightSource.Value);

    /// <summary>Whether lamps trace this frame: lamp shadows, hardware ray tracing and traced lamp shadows
    /// are on, the traced lighting variant is in use, and the traced world is ready.</summary>
    private bool WillTraceLamps()
    {
        return LocalLightCVars.LocalLightShadows.Value != 0 && RayTracingCVars.HardwareRayTracing.Value
            && RayTracingCVars.TracedLampShadows.Value && _shading?.Variant == DeferredLighting.TracedVariant
            && TracedWorld is { IsWorldReady: true, WorldScene: not null };
    }

    /// <summary>Whether lamps march the occlusion field this frame: lamp shadows are on, lamps do not trace,
    /// and a field with levels has its clipmaps loaded.</summary>
    private bool WillMarchLamps()
    {
        // Tracing wins over marching, so both are never chosen for the same frame.
        return LocalLightCVars.LocalLightShadows.Value != 0 && !WillTraceLamps()
            && _lampField is { Levels: > 0 } field
            && _textures.Find(field.Clipmaps) != null;
    }

    /// <summary>Records the lamp shadow pass when lamps trace or march this frame.</summary>
    private void RecordLampShadow(SceneTargetSet scene)
    {
        _lampsTraced = false;
        // TracedWorld is checked again here so the WorldScene dereference below has a non-null
        // scene.
        bool traced = WillTraceLamps() && TracedWorld is { WorldScene: not null };
        bool marched = !traced && WillMarchLamps();
        if (marched)
            EnsureLampMaps();
        if (_localLightCount <= 0 || !traced && !marched)
            return;
        _tracedLamps ??= new TracedLampShadow(_device, FramesInFlight, _retired);
        _tracedLamps.Ensure(scene.Width, scene.Height);
        _tracedLamps.ClearNew(Encoder());
        DeferredLampState state = LampState();
        DeferredLampBlock.Write(_lampBlock.AsSpan(), ref state, LocalLights);
        TemporalFrameState temporal = TemporalState(scene);
        // The clamp keeps an exposure of zero from dividing by zero.
        float exposure = MinimumVisibleLampFraction / MathF.Max(_sceneExposure, 0.0001f);
        IRhiTextureView? deaf = _sunTraced ? _tracedSun?.Mask : null;
        Vector3f sun = _lighting.WorldSunDirection(ref _viewToWorld);
        Vector3f tinted = _lighting.SunColour * _lighting.Scale;
        // Rec. 709 luminance weights reduce the tinted sun colour to a single brightness value.
        float shadedSun = 0.2126f * tinted.X + 0.7152f * tinted.Y + 0.0722f * tinted.Z;
        // While the change counter is above zero, each frame restarts history and counts it down
        // by one.
        bool restarted = _lampLevelChangeFrames > 0;
        if (restarted)
            _lampLevelChangeFrames--;
        TracedLampFrame committee = traced
            ? new TracedLampFrame(
                TracedWorld!.WorldScene, _cameraPosition, _lampBlock,
                LampFrameIndex, LampFilters, TracedWorld.CutoutMasks, TracedWorld.HitRecordHandle,
                null, default, exposure, deaf, sun, shadedSun,
                null, null, restarted, null, default, RawLighting,
                LampGridBuffer)
            : new TracedLampFrame(
                null, _cameraPosition, _lampBlock, LampFrameIndex, LampFilters,
                null, 0, _textures.Resolve(_lampField!.Value.Clipmaps).View,
                WriteLampField(_lampField.Value), exposure, deaf, sun, shadedSun,
                _lampMapArray, _lampMapSampler, restarted, _lampBounceMapArray, WriteLampCoarseBlock(), RawLighting,
                LampGridBuffer);
        IRhiTextureView? velocity = _velocityRecorded ? scene.View(SceneTargetId.Velocity) : null;
        if (_profiler.Enabled)
        {
            IRhiComputePassEncoder? open = null;
            try
            {
                // With profiling on, each labelled stage opens its own timed pass. The callback
                // closes the previous pass first, and the finally block closes the last one even
                // if recording throws.
                _tracedLamps.Record(null, FrameSlot,
                    scene.View(SceneTargetId.Depth), scene.View(SceneTargetId.Normal), committee, temporal, velocity,
                    label =>
                    {
                        open?.Dispose();
                        RhiComputePassDescriptor timed = new(_profiler.Time(RenderStage.Shadows, label), label);
                        return open = Encoder().BeginComputePass(ref timed);
                    });
            }
            finally
            {
                open?.Dispose();
            }
        }
        else
        {
            IRhiCommandEncoder encoder = Encoder();
            RhiComputePassDescriptor untimed = new(null, "lampshadow");
            using IRhiComputePassEncoder pass = encoder.BeginComputePass(ref untimed);
            _tracedLamps.Record(pass, FrameSlot,
                scene.View(SceneTargetId.Depth), scene.View(SceneTargetId.Normal), committee, temporal, velocity, null);
        }
        // The flag is set only after recording completes, so BindLampShadow never binds a partial
        // result.
        _lampsTraced = true;
    }

    /// <summary>Packs the field's uniforms: four level corners relative to the camera with their voxel sizes,
    /// four ranges, the live level count, the base resolution and the debug view, followed by the lamp maps.</summary>
    private float[] WriteLampField(in LampOcclusionField field)
    {
        // Up to four levels are packed. Unused corners are still written, and any missing voxel
        // size or range defaults to 1.
        int levels = Math.Clamp(field.Levels, 0, 4);
        for (int l = 0; l < 4; l++)
        {
            // Each corner in metres, relative to the camera.
            Vector3d corner = field.CornerOf(l);
            int slot = l * 4;
            _lampFieldBlock[slot] = (float)(corner.X - _cameraPosition.X);
            _lampFieldBlock[slot + 1] = (float)(corner.Y - _cameraPosition.Y);
            _lampFieldBlock[slot + 2] = (float)(corner.Z - _cameraPosition.Z);
            _lampFieldBlock[slot + 3] = l < field.VoxelSizes.Count ? field.VoxelSizes[l] : 1f;
            _lampFieldBlock[16 + l] = l < field.Ranges.Count ? field.Ranges[l] : 1f;
        }
        // The count, resolution and debug view are stored as integer bit patterns, not as float
        // values.
        _lampFieldBlock[20] = BitConverter.Int32BitsToSingle(levels);
        _lampFieldBlock[21] = BitConverter.Int32BitsToSingle(field.Resolution);
        _lampFieldBlock[22] = BitConverter.Int32BitsToSingle(_debugView switch
        {
            DebugView.LampMarch => 1, DebugView.LampMaps => 2, _ => 0,
        });
        _lampFieldBlock[23] = 0f;
        // The lamp map data follows the field uniforms in the same block, starting at float 24.
        WriteLampMaps(_lampFieldBlock);
        return _lampFieldBlock;
    }

    /// <summary>Binds this frame's filtered lamp visibility, or clears it where no lamp traced.</summary>
    private void BindLampShadow() => _shading?.BindLampVisibility(_lampsTraced ? _tracedLamps?.Filtered : null, TracedWorld?.TraceableScene);

    /// <summary>Releases the lamp shadow and lamp grid resources.</summary>
    private void DisposeLampShadow()
    {
        _tracedLamps?.Dispose();
        _lampGrid?.Dispose();
        _lampGrid = null;
        _tracedLamps = null;
    }

    /// <summary>Whether a Streamline controller is present.</summary>
    public bool PresentsOnRecord => _device.Streamline != null;

    /// <summary>Empty when the controller can be driven, the reason otherwise.</summary>
    public string LowLatencyUnavailable => _device.Streamline is { } sl
        ? sl.Support(RhiStreamlineFeature.LowLatency) is var support && support.Supported
            ? string.Empty
            : support.Reason
        : NvidiaUnavailable;

    /// <summary>Returns false without a controller or when the frame cannot begin.</summary>
    public bool BeginLatencyFrame()
    {
        ThrowIfDisposed();
        var sl = _device.Streamline;
        // The controller sleeps and marks the simulation start only after BeginFrame succeeds.
        if (sl is null || !sl.BeginFrame()) return false;
        sl.Sleep();
        sl.Mark(RhiLatencyMarker.SimulationStart);
        return true;
    }

    /// <summary>Does nothing without a controller.</summary>
    public void MarkLatency(LatencyMarker marker)
    {
        if (_device.Streamline is not { } sl) return;
        sl.Mark(marker switch
        {
            LatencyMarker.SimulationStart => RhiLatencyMarker.SimulationStart,
            LatencyMarker.RenderSubmitStart => RhiLatencyMarker.RenderSubmitStart,
            LatencyMarker.SimulationEnd => RhiLatencyMarker.SimulationEnd,
            LatencyMarker.RenderSubmitEnd => RhiLatencyMarker.RenderSubmitEnd,
            _ => throw new ArgumentOutOfRangeException(nameof(marker), marker, null),
        });
    }

    /// <summary>The device's reason for having no Streamline controller.</summary>
    private string NvidiaUnavailable => _device.StreamlineUnavailableReason;

    /// <summary>Does nothing without a controller.</summary>
    public void SetLowLatency(LowLatencyMode mode, int frameLimitFramesPerSecond)
    {
        if (_device.Streamline is not { } sl)
            return;
        // Frame interval in microseconds, 0 with the limiter off.
        int inverse = frameLimitFramesPerSecond > 0 ? 1_000_000 / frameLimitFramesPerSecond : 0;
        sl.SetLatencyOptions(mode switch
        {
            LowLatencyMode.On => RhiLowLatencyMode.On,
            LowLatencyMode.Boost => RhiLowLatencyMode.Boost,
            _ => RhiLowLatencyMode.Off,
        }, inverse);
    }

    /// <summary>Whether this frame draws into the layered target.</summary>
    private bool DrawsIntoLayer => _layered;

    /// <summary>What this frame's interface renders into: the HUD layer while a HUD is active, the
    /// interface layer while layered, otherwise the owning frame's target.</summary>
    private IRhiTextureView FrameDrawTarget =>
        _hudActive && _hudLayer != null ? _hudLayer.View :
        _layered && _interfaceLayer != null ? _interfaceLayer.View :
            _frame.Target;

    /// <summary>Where this frame's scene colour originates: the display target while layered, otherwise
    /// the owning frame's target.</summary>
    private IRhiTexture FrameColourSource =>
        _layered ? _display ?? _frame.Target.Texture : _frame.Target.Texture;

    /// <summary>Whether the frame resolves through the layered target: the interface layer is enabled or
    /// frame generation wants it.</summary>
    private bool WantsLayer
    {
        get => ReconstructionCVars.InterfaceLayer.Value || FrameGenerationWantsLayer;
    }

    /// <summary>The scene colour without the interface, only while the layered resolve is live.</summary>
    internal IRhiTexture? HudlessColour => _layered ? _display : null;

    /// <summary>The interface layer, only while the layered resolve is live.</summary>
    internal IRhiTexture? InterfaceLayer => _layered ? _interfaceLayer : null;

    /// <summary>Starts the layered resolve where it is wanted: (re)creates the display and interface
    /// targets at the current mode's size and returns the display target with its resolve. Otherwise
    /// layering is turned off and null is returned.</summary>
    private (IRhiTextureView Target, DeferredResolve Resolve)? BeginLayeredResolve()
    {
        if (!WantsLayer || _sceneResolve == null)
        {
            _layered = false;
            return null;
        }
        // Each dimension is clamped to at least 1, so a zero-sized mode still produces valid
        // textures.
        int width = Math.Max(1, CurrentMode.Width), height = Math.Max(1, CurrentMode.Height);
        RhiTextureDescriptor descriptor;
        if (_display == null || _display.Width != width || _display.Height != height)
        {
            // Old targets are retired, not disposed, because frames still in flight may reference
            // them.
            if (_display != null) _retired.Retire(_display);
            descriptor = new RhiTextureDescriptor(width, height,
                RhiTextureFormat.Rgba16Float,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopySource,
                1, 1, 1, RhiTextureViewDimension.Texture2D, "frame.display");
            _display = _device.CreateTexture(ref descriptor);
        }
        if (_interfaceLayer == null || _interfaceLayer.Width != width || _interfaceLayer.Height != height)
        {
            if (_interfaceLayer != null) _retired.Retire(_interfaceLayer);
            descriptor = new RhiTextureDescriptor(width, height, PresentFormat,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
                1, 1, 1, RhiTextureViewDimension.Texture2D, "frame.interface");
            _interfaceLayer = _device.CreateTexture(ref descriptor);
        }
        _displayResolve ??= new DeferredResolve(_device, RhiTextureFormat.Rgba16Float);
        _layered = true;
        // A clear is requested for the interface layer, so it starts empty each frame it is used.
        _layerClearPending = true;
        _sprites.DrawsIntoLayer = true;
        return (_display.View, _displayResolve);
    }
}
