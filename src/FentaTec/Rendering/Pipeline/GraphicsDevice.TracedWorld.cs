/*
 * Covers the frame-time side of the traced world, the temporal passes, renderer status logging,
 * bulk terrain drawing and tracer bolts. While the device is capturing, the geometry pass hands
 * meshes and casters to the traced world. RecordVelocityBeforeShading then settles the world,
 * which records its scene update once per frame before shading reads it. RecordTemporal runs the
 * velocity, resolve and depth-history steps, then moves the current camera state into the
 * previous-frame fields. Flags such as _worldSettled, _velocityRecorded, _sunTraced and
 * _temporalResolved carry results from one step to the next. Releasing the world takes two steps:
 * ReleaseWorld marks it pending, and ReleaseWorldIfAsked waits for the GPU and resets it.
 */
using System;
using System.Buffers;
using System.Numerics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Textures;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice,
    IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice,
    IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    private void RecordSilhouette(IRhiTextureView target)
    {
        // Returns before the pass object is created, so frames with no queued silhouette draws
        // allocate nothing.
        if (_silhouetteDraws.Count == 0)
        {
            return;
        }
        // Created on first use; DisposeSilhouette sets the field back to null, so a later call
        // here builds a fresh pass.
        _silhouette ??= new SilhouettePass(_device, _retired);
        // The drawn area is the smaller of the target size and the current mode in each axis. For
        // example, a 2560x1440 target with a 1920x1080 mode draws 1920x1080.
        _silhouette.Record(Encoder(), target, Math.Min(target.Texture.Width, CurrentMode.Width),
            Math.Min(target.Texture.Height, CurrentMode.Height), _silhouetteDraws, _profiler.Time(RenderStage.UserInterface, "silhouette"));
        // Clearing after recording means each queued draw is recorded exactly once.
        _silhouetteDraws.Clear();
    }

    private void DisposeSilhouette()
    {
        _silhouette?.Dispose();
        _silhouette = null;
    }

    private void ReportOnChange(string subject, string state)
    {
        var sink = _logger;
        // This reads as `sink is null || (found && equal)`. With no logger the method returns
        // without storing anything, so the same message is still sent once a logger exists. A
        // repeated identical state is dropped.
        if (sink is null || _reported.TryGetValue(subject, out var previous)
            && string.Equals(previous, state, StringComparison.Ordinal))
        {
            return;
        }
        // The new state is remembered before it is logged, so the next identical report for this
        // subject is suppressed.
        _reported[subject] = state;
        sink.Information("Renderer", $"{subject}: {state}.");
    }

    private void ReportReflectionTrace(bool complete)
    {
        var subject = "Traced reflections";
        // The reasons are checked in order, and the first one that applies is reported. For
        // example, with r_rt at 0 and no surface cache, the state is "off: r_rt is 0". "on" needs
        // every check to pass, including the caller's complete flag.
        var state = TracedWorld is not { } world
            ? "off: this adapter cannot trace"
            : !RayTracingCVars.HardwareRayTracing.Value
                ? "off: r_rt is 0"
                : !RayTracingCVars.TracedReflections.Value
                    ? "off: r_rt_reflections is 0"
                    : !_surfaceCacheBinding.IsPresent
                        ? "off: no lit surface cache (SetSurfaceCache handed over nothing)"
                        : !world.IsWorldReady || world.WorldScene is null
                            ? "off: the world's acceleration structure is not built yet"
                            : !complete
                                ? "off: the surface cache named a resource this device no longer holds"
                                : "on";
        ReportOnChange(subject, state);
    }

    private void ReportTracedWorld()
    {
        if (TracedWorld is { } world)
        {
            // Statistics are logged as text, so a line appears only when their ToString output
            // changes.
            ReportOnChange("Traced world", world.Statistics.ToString());
        }
    }

    private void ReportGlazing()
    {
        // With zero panes an explanation is logged; otherwise the count is logged followed by
        // _glazingReflection.
        ReportOnChange("Glazing", _glassPanes == 0
            ? "no pane reached the forward pass (nothing in view is marked glass in materials.json)"
            : _glassPanes + " pane draw(s), " + _glazingReflection);
    }

    /// <summary>
    /// The world-level tracing. Present when the device can trace at all; the CVars decide
    /// whether anything asks it a question.
    /// </summary>
    private ITracedWorld? TracedWorld => _tracedWorld;

    /// <summary>True unless a release is pending or the traced world is not ready yet.</summary>
    public bool WorldTraceReady => !_worldReleasePending && TracedWorld is not { IsWorldReady: false };

    /// <summary>True unless a release is pending or the traced world is not settled yet.</summary>
    public bool WorldTraceSettled => !_worldReleasePending && TracedWorld is not { IsWorldSettled: false };

    /// <inheritdoc />
    public void SetTraceAdmission(bool unlimited) => TracedWorld?.SetUnlimitedAdmission(unlimited);

    /// <inheritdoc />
    public void SetTracePaused(bool paused) => _tracePaused = paused;

    /// <inheritdoc />
    public bool AcceptsShadowCasters => TracedWorld is not null && !_tracePaused;

    /// <inheritdoc />
    public string DescribeMemory()
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Graphics device: {_textures.Count} texture(s), {_materials.Count} material group(s).\n") + _device.DescribeMemory();

    /// <inheritdoc />
    public void TrimMemory() => _device.TrimMemory();

    /// <inheritdoc />
    public bool SunShadowTraced => WillTraceSun();

    /// <summary>Asks for the traced world to be released before the next frame.</summary>
    public void ReleaseWorld()
    {
        // The release is marked pending only when a traced world exists. Sky irradiance is marked
        // unknown in either case.
        _worldReleasePending = TracedWorld is not null;
        _skyIrradianceKnown = false;
    }

    /// <inheritdoc />
    public void SubmitShadowCaster(MeshHandle mesh, in Matrix4f modelView, int indexCount)
    {
        ThrowIfDisposed();
        // Casters are ignored unless there is a world, tracing is not paused, a frame is being
        // captured and the current pass is Geometry.
        if (TracedWorld is not { } world || _tracePaused || !_capturing || CurrentPass != ScenePass.Geometry)
        {
            return;
        }
        // The transform is built from the model-view matrix, the view-to-world matrix and the
        // camera position, which turns view-space placement into world placement.
        world.ObserveCaster(mesh.Id, Traced(Resolve(mesh)), TracedWorldTransform.From(in modelView, in _viewToWorld, _cameraPosition), indexCount);
    }

    /// <inheritdoc />
    // Observing is how the world learns about geometry the opaque path never put through AddMeshDraw3D:
    // translucent display panes and first-person viewmodel meshes.
    public void SubmitTracedMesh(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView,
        TextureHandle diffuse, bool firstPersonOnly = false, SurfaceMaterial? material = null)
    {
        ThrowIfDisposed();
        ObserveForTracing(mesh, in modelView, diffuse, indexOffset, indexCount, material ?? SurfaceMaterial.Default, firstPersonOnly);
    }

    /// <summary>
    /// The sun is traced only when shadows are enabled, the traced sun is selected, the sun is lit,
    /// and the world is ready with a built scene structure.
    /// </summary>
    private bool WillTraceSun() => _shadowSettings.Enabled && _shadowSettings.TracedSun && _shadowSettings.SunLit
        && TracedWorld is { IsWorldReady: true, WorldScene: not null };

    /// <summary>Uploaded textures are handed to the traced world as well.</summary>
    private void ObserveTexture(TextureHandle texture, in TextureDescription description, ReadOnlySpan<Bgra32> pixels)
        => TracedWorld?.ObserveTexture(texture.Id, pixels, description.Width, description.Height);

    private void ObserveForTracing(MeshHandle mesh, in Matrix4f modelView, TextureHandle diffuse,
        int indexOffset, int indexCount, in SurfaceMaterial material, bool firstPerson = false)
    {
        // A first-person mesh is no part of the opaque shading path, so it reaches the world here;
        // glowing meshes stay out unless they cast occlusion.
        if (TracedWorld is not { } world || _tracePaused || !_capturing
            || (CurrentPass != ScenePass.Geometry && !firstPerson) || (material.Emissive > 0f && !material.CastsOcclusion))
        {
            return;
        }
        // First-person meshes are masked as ViewModel so traced glass and traced reflections
        // do not land on the close-camera weapon and arms.
        world.Observe(mesh.Id, Traced(Resolve(mesh)),
            TracedWorldTransform.From(in modelView, in _viewToWorld, _cameraPosition),
            new TracedSurface(indexOffset, indexCount, diffuse.Id, Math.Max(material.Emissive, 0f)),
            firstPerson ? RayMask.ViewModel : RayMask.All);
    }

    /// <summary>
    /// The world is done for this frame: its scene update is recorded once.
    /// </summary>
    private void SettleTracedWorld()
    {
        // Once _worldSettled is set, later calls return at once, so the scene update is recorded
        // no more than once.
        if (_worldSettled || !_capturing)
        {
            return;
        }
        // The flag is set before the world check, so a frame without a traced world also counts as
        // settled.
        _worldSettled = true;
        if (TracedWorld is not { } world)
        {
            return;
        }
        // Open passes are closed so the scene update is recorded into the encoder outside any
        // pass.
        ClosePass();
        CloseScenePass();
        world.RecordSceneUpdate(Encoder(), _profiler.Time(RenderStage.AccelerationStructure, "scene-update"));
    }

    /// <summary>
    /// A new scene waits until the GPU has retired the frames that used the old one.
    /// </summary>
    private void ReleaseWorldIfAsked()
    {
        if (!_worldReleasePending)
        {
            return;
        }
        // The flag is cleared first, so a request made while no world exists is consumed rather
        // than kept.
        _worldReleasePending = false;
        if (TracedWorld is not { } world)
        {
            return;
        }
        // WaitIdle runs before Reset so frames still in flight on the GPU finish with the old
        // structure. The traced sun is invalidated because its state refers to the world being
        // reset.
        _device.WaitIdle();
        world.Reset();
        _tracedSun?.Invalidate();
    }

    private void RecordSunShadow(SceneTargetSet scene)
    {
        // The pattern also binds the scene structure, which is passed to the shadow frame below.
        if (!WillTraceSun() || TracedWorld is not { WorldScene: { } sceneStructure } world)
        {
            return;
        }
        // The shadow object is created on first use, resized to the scene, and any newly made
        // resources are cleared before recording.
        _tracedSun ??= new TracedSunShadow(_device, FramesInFlight, _retired);
        _tracedSun.Ensure(scene.Width, scene.Height);
        _tracedSun.ClearNew(Encoder());
        var frame = TemporalState(scene);
        using var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.Shadows, "sun.shadow"), "sunshadow"));
        // The noise frame value is the counter masked to 24 bits (0 to 16777215) under
        // RawLighting, and otherwise cycles through 0 to 63; frame 130 gives 2. The velocity view
        // is passed only when velocity was already recorded this frame, otherwise null.
        _tracedSun.Record(pass, FrameSlot, scene.View(SceneTargetId.Depth),
            scene.View(SceneTargetId.Normal), new TracedSunShadowFrame(
                sceneStructure, world.CutoutMasks, world.HitRecordHandle, _cameraPosition, _lighting.WorldSunDirection(in _viewToWorld),
                ShadowCVars.SunAngle.Value,
                RawLighting ? (float)(_frameCounter & 0xFFFFFF) : (float)(_frameCounter % 64),
                ShadowCVars.ShadowAccumulate.Value,
                RawLighting),
            in frame, _velocityRecorded ? scene.View(SceneTargetId.Velocity) : null);
        // Set only after recording; WithTracedSun and BindSunShadow read this flag.
        _sunTraced = true;
    }

    private DeferredLightingState WithTracedSun(in DeferredLightingState state)
    {
        var result = state;
        // Returns a copy of the state whose SunShadowTraced matches whether the sun was traced.
        result = result with { SunShadowTraced = _sunTraced };
        return result;
    }

    /// <summary>
    /// The mask is bound only when the sun was traced, and null is bound otherwise.
    /// </summary>
    private void BindSunShadow() => _shading?.BindSunShadow(_sunTraced ? _tracedSun?.Mask : null);

    /// <summary>
    /// Packs the mesh's buffers, capacities, drawable index count, animation flag, storage and
    /// content version into the form the traced world takes.
    /// </summary>
    private static TracedMeshBuffers Traced(Meshes.RhiMesh mesh)
        => new(mesh.VertexBuffer, mesh.IndexBuffer, mesh.VertexCapacity, mesh.IndexCapacity,
            mesh.DrawableIndexCount, mesh.Animated, mesh.Storage, mesh.ContentVersion);

    private void DisposeSunShadow()
    {
        _tracedSun?.Dispose();
        _tracedSun = null;
    }

    private void EnsureTemporal()
    {
        // These two run everywhere (they are plain compute); the resolve itself may not.
        _screenPasses ??= new ScreenSpacePasses(_device, FramesInFlight);
        _copyDepth ??= new ComputePass(_device, ShaderModuleId.CopyDepthHistory, "copy-depth");
        // The resolve is created only on devices where RunsOn allows it. Otherwise _temporal stays
        // null and RecordTemporal skips that branch.
        if (TemporalResolve.RunsOn(_device))
        {
            _temporal ??= new TemporalResolve(_device, FramesInFlight);
        }
    }

    private void RecordOcclusion(SceneTargetSet scene)
    {
        // Cleared first so the flag reads false whenever the early return below is taken.
        _occlusionRan = false;
        // Skipped when occlusion is disabled, under RawLighting, or when EnsureTemporal has not
        // created the screen passes.
        if (!_occlusionSettings.Enabled || RawLighting || _screenPasses is not { } screenPasses)
        {
            return;
        }
        using var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.AmbientOcclusionSearch, "ambient-occlusion"), "occlusion"));
        var frame = TemporalState(scene);
        screenPasses.RecordOcclusion(pass, scene, in frame, in _occlusionSettings, (long)_frameCounter, FrameSlot, _hasPreviousFrame, _velocityRecorded);
        _occlusionRan = true;
    }

    private void RecordVelocityBeforeShading(SceneTargetSet scene)
    {
        if (_screenPasses is not { } screenPasses)
        {
            return;
        }
        // Settle the world here, before shading.
        ClosePass();
        CloseScenePass();
        SettleTracedWorld();
        // When velocity is recorded here, the flag set below makes RecordTemporal skip its own
        // velocity pass; RecordTemporal clears the flag again.
        if (!_velocityRecorded)
        {
            using var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.TemporalResolve, "velocity"), "velocity"));
            var frame = TemporalState(scene);
            screenPasses.RecordVelocity(pass, scene, in frame, FrameSlot);
        }
        RecordObjectVelocity(scene);
        // Object velocity draws are consumed once they are recorded.
        _objectVelocityDraws.Clear();
        _velocityRecorded = true;
    }

    private TemporalFrameState TemporalState(SceneTargetSet scene)
    {
        // The Y jitter is negated. The negated value becomes frame.JitterY, which RecordTemporal
        // later stores as _previousJitterY.
        var jitterY = -_taa.JitterY;
        // With no previous frame, every previous value equals the current one, so the camera delta
        // is zero. The position difference is taken before narrowing to float; for example,
        // 1000.25 minus 1000.00 gives exactly 0.25.
        return new TemporalFrameState(_viewToWorld, _hasPreviousFrame ? _previousViewToWorld : _viewToWorld,
            _hasPreviousFrame
                ? new Vector3f((float)(_cameraPositionPrecise.X - _previousCameraPosition.X),
                    (float)(_cameraPositionPrecise.Y - _previousCameraPosition.Y),
                    (float)(_cameraPositionPrecise.Z - _previousCameraPosition.Z))
                : Vector3f.Zero, _unprojection, _hasPreviousFrame ? _previousUnprojection : _unprojection,
            _taa.JitterX, jitterY, _hasPreviousFrame ? _previousJitterX : _taa.JitterX,
            _hasPreviousFrame ? _previousJitterY : jitterY, scene.Width, scene.Height);
    }

    private void RecordTemporal()
    {
        // Cleared first; while false, ResolvedScene and PostSize fall back to the Lit target at
        // render size.
        _temporalResolved = false;
        if (_scene is not { } scene || _screenPasses is not { } screenPasses || _copyDepth is not { } copyDepth)
        {
            // Even on early exit, the velocity flag is cleared and object motion and history reset
            // are rolled forward, so per-frame state still advances.
            _velocityRecorded = false;
            RollObjectMotion();
            EndHistoryReset();
            return;
        }
        var frame = TemporalState(scene);
        // Settings come from the TAA state and the render and output widths, with the history
        // scale taken from the scene.
        var temporal = TemporalResolveSettings.ForFrame(in _taa, scene.Width, scene.OutputWidth, _debugView) with
        {
            HistoryScale = scene.HistoryScale,
        };
        ClosePass();
        CloseScenePass();
        if (!_velocityRecorded)
        {
            using (var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.TemporalResolve, "velocity"), "velocity")))
            {
                screenPasses.RecordVelocity(pass, scene, in frame, FrameSlot);
            }
        }
        RecordObjectVelocity(scene);
        _velocityRecorded = false;
        CaptureFrameConstants();
        // Reconstruction is tried first; when it succeeds, the built-in resolve is not recorded.
        if (temporal.Enabled && TryRecordReconstruction(scene))
        {
            _temporalResolved = true;
        }
        else if (temporal is { Enabled: true, } && _temporal is { } resolve)
        {
            // On a history-reset frame the resolve step still runs, but with Enabled set to false
            // in its settings.
            var stepSettings = HistoryResetThisFrame ? temporal with { Enabled = false, } : temporal;
            resolve.Record(Encoder(), scene, in frame, in stepSettings, FrameSlot,
                null, _profiler.Enabled ? (_timeUpscaleStep ??= label => _profiler.Time(RenderStage.TemporalResolve, label)) : null);
            _temporalResolved = true;
        }
        // Depth is copied into PreviousDepth on every frame that reaches here, whichever resolve
        // path ran.
        using (var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.TemporalResolve, "copy-depth"), "copy-depth")))
        {
            copyDepth.Bind("uDepth", scene.View(SceneTargetId.Depth));
            copyDepth.Bind("uPreviousDepth", scene.View(SceneTargetId.PreviousDepth));
            copyDepth.Dispatch(pass, scene.Width, scene.Height);
        }
        // The current camera state becomes the previous-frame state that TemporalState reads on
        // the next frame.
        _previousViewToWorld = _viewToWorld;
        _previousCameraPosition = _cameraPositionPrecise;
        _previousUnprojection = _unprojection;
        _previousJitterX = frame.JitterX;
        _previousJitterY = frame.JitterY;
        _hasPreviousFrame = true;
        RollObjectMotion();
        EndHistoryReset();
    }

    /// <summary>
    /// After a resolve, post-processing reads the Resolved target; otherwise it reads Lit.
    /// </summary>
    private IRhiTextureView ResolvedScene(SceneTargetSet scene)
        => scene.View(_temporalResolved ? SceneTargetId.Resolved : SceneTargetId.Lit);

    /// <summary>
    /// For example, a 1280x720 render with 1920x1080 output gives 1920x1080 after a resolve, and
    /// 1280x720 without one.
    /// </summary>
    private (int Width, int Height) PostSize(SceneTargetSet scene)
        => _temporalResolved ? (scene.OutputWidth, scene.OutputHeight) : (scene.Width, scene.Height);

    private void DisposeTemporal()
    {
        DisposeObjectVelocity();
        _copyDepth?.Dispose();
        _copyDepth = null;
        _temporal?.Dispose();
        _temporal = null;
        _screenPasses?.Dispose();
        _screenPasses = null;
    }

    // ------------------------------------------------------------------
    // Static terrain in bulk
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public bool TerrainArenaReady => !_disposed && !Capturing && !DrawingShadow && !CapturingCards;

    /// <inheritdoc />
    public int AddTerrainChunk(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices,
        ReadOnlySpan<TerrainArenaPart> parts)
    {
        ThrowIfDisposed();
        // Arena() creates the arena, its layout and its pipeline cache on the first chunk.
        return Arena().Add(vertices, indices, parts);
    }

    /// <inheritdoc />
    public void RemoveTerrainChunk(int slot)
    {
        ThrowIfDisposed();
        // Does nothing when no arena has been created.
        _terrainArena?.Remove(slot);
    }

    /// <inheritdoc />
    public bool BeginTerrainArena()
    {
        ThrowIfDisposed();
        // Short-circuits, so the arena is neither created nor begun while the device is not ready.
        return TerrainArenaReady && Arena().Begin(_frameCounter);
    }

    /// <inheritdoc />
    public void PlaceTerrainChunk(int slot, in Matrix4f modelView)
    {
        ThrowIfDisposed();
        if (_terrainArena is not { } arena)
        {
            return;
        }
        // The chunk's forward parameters are staged as 32 floats with an opaque blend and stored
        // in the arena by slot.
        Span<float> staged = stackalloc float[32];
        WriteForward(staged, in modelView, BlendMode.Opaque, false, 1f, false);
        arena.Place(slot, staged);
    }

    /// <inheritdoc />
    public void DrawTerrainBucket(int bucket, TextureHandle diffuse, BlendMode blend)
    {
        ThrowIfDisposed();
        if (!TerrainArenaReady || _terrainArena is not { } arena)
        {
            return;
        }
        // Upload is called before every bucket lookup, ahead of drawing.
        arena.Upload();
        // A bucket with nothing to draw returns here without binding anything.
        if (!arena.TryBucket(bucket, out var indexBuffer, out var firstIndex))
        {
            return;
        }
        Span<float> parameters = stackalloc float[32];
        // The push data uses an identity model-view; each chunk's placement is in
        // arena.ChunkBuffer, which is bound at vertex slot 2.
        WriteForward(parameters, Matrix4f.Identity, blend, false, 1f, false);
        var (hasEnvironment, environmentGroup) = EnvironmentFor();
        var pipeline = _terrainPipelines.ForState(_depthState, _cullMode, blend, _alphaReference, hasEnvironment);
        var pass = Pass();
        pass.SetPipeline(pipeline);
        pass.SetBindGroup(0, _meshes.Material(diffuse, TextureHandle.None, DetailFor(diffuse)));
        pass.SetBindGroup(1, environmentGroup);
        pass.SetBindGroup(2, arena.Group);
        pass.SetPushData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(parameters), 0);
        pass.SetVertexBuffer(0, arena.VertexBuffer);
        pass.SetVertexBuffer(1, arena.VertexBuffer);
        pass.SetVertexBuffer(2, arena.ChunkBuffer);
        pass.SetIndexBuffer(indexBuffer, RhiIndexFormat.Uint16);
        // Draws one instance from the bucket's first index.
        pass.DrawIndexed(firstIndex, 1);
    }

    private Mesh3D.TerrainArena Arena()
    {
        if (_terrainArena is { } arena)
        {
            return arena;
        }
        // The layout, pipeline cache and arena are built together. The cache gets the current fog
        // and sun values so it matches state set before the arena existed.
        _terrainArenaLayout = Mesh3D.TerrainArena.CreateLayout(_device);
        _terrainPipelines = new Mesh3D.Mesh3DPipelineCache(_device, _materialLayout, _cubeLayout,
            PresentFormat, DepthFormat, _retired, _terrainArenaLayout);
        _terrainPipelines.SetFog(_fog.Colour, _fog.DensityPerMetre);
        _terrainPipelines.SetSun(_sceneSunAmbient, _sceneSunColour);
        _terrainArena = new Mesh3D.TerrainArena(_device, _terrainArenaLayout, _retired);
        return _terrainArena;
    }

    private void DisposeTerrainArena()
    {
        _terrainArena?.Dispose();
        _terrainPipelines?.Dispose();
        _terrainArenaLayout?.Dispose();
    }

    // ------------------------------------------------------------------
    // Bolts
    // ------------------------------------------------------------------

    public void DrawTracers(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TracerStyle style, float radiance)
    {
        ThrowIfDisposed();
        // Nothing is drawn for a non-positive index count, or while drawing shadows or capturing
        // cards.
        if (indexCount <= 0 || DrawingShadow || CapturingCards)
        {
            return;
        }
        var call = Call(mesh, indexOffset, indexCount, TextureHandle.None, TextureHandle.None, BlendMode.Additive);
        Span<float> parameters = stackalloc float[20];
        (_projection * modelView).CopyColumnMajorTo(parameters);
        // [16]: flat (0) or radial (1); [17]: sheet radiance.
        parameters[16] = style == TracerStyle.Retail ? 0f : 1f;
        parameters[17] = radiance;
        if (Capturing)
        {
            // While capturing, tracers draw only in the Forward pass with scene targets present.
            if (CurrentPass != ScenePass.Forward || _scene is not { } sceneTargets)
            {
                return;
            }
            // The scene colour is taken before this transparent draw is recorded.
            TakeColourBeforeTransparency(sceneTargets, true);
            var encoder = _scenePass;
            if (encoder is null)
            {
                return;
            }
            // The forward cache targets the scene's Lit and depth formats, not the present
            // formats.
            _tracerForward ??= new TracerPipelineCache(_device, _materialLayout,
                SceneTargetSet.FormatOf(SceneTargetId.Lit), SceneTargetSet.FormatOf(SceneTargetId.Depth));
            // Slot 18 holds inverse exposure, with exposure floored at 0.001; exposure 2 gives
            // 0.5, and exposure 0 gives 1000.
            parameters[18] = 1f / MathF.Max(_sceneExposure, 0.001f);
            parameters[19] = 1f;
            _meshes.Draw(encoder, _tracerForward.For(style), in call,
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(parameters), _frameCounter);
            return;
        }
        // The direct path renders to the present and depth formats and sets slots 18 and 19 to 1
        // and 0.
        _tracerDirect ??= new TracerPipelineCache(_device, _materialLayout, PresentFormat, DepthFormat);
        parameters[18] = 1f;
        parameters[19] = 0f;
        _meshes.Draw(Pass(), _tracerDirect.For(style), in call,
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(parameters), _frameCounter);
    }
}
