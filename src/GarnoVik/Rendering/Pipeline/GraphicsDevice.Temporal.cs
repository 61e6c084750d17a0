/*
 * Records the ray-traced and temporal parts of a frame. Deferred-pass and first-person draws are
 * fed into the traced world, which is settled once per capture before compute work. The sun
 * shadow, ambient occlusion, velocity and a temporal resolve or reconstruction run as
 * encoder-level compute passes, and the resolve is followed by a depth copy for the next frame's
 * reprojection. Tracers and water are drawn forward into the linear colour target during a capture
 * and straight to the present target otherwise. The flags _velocityRecorded, _sunTraced,
 * _temporalResolved and _hasPreviousFrame carry state between these steps, and RecordTemporal
 * stores the current camera data as the previous frame's.
 */
using System;
using System.Runtime.InteropServices;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice
{
    private static readonly Targets.SceneTargetId[] GBufferTargets =
    {
        Targets.SceneTargetId.BaseColour,
        Targets.SceneTargetId.Normal,
        Targets.SceneTargetId.Material,
        Targets.SceneTargetId.Baked,
    };

    /// <summary>
    /// Each GI shader module is paired with the variant it is requested with; the three default
    /// entries name no variant.
    /// </summary>
    private static readonly (ShaderModuleId Module, ShaderVariant Variant)[] GiModules =
    {
        (ShaderModuleId.GiProbeTrace, default),
        (ShaderModuleId.GiScreenTrace, new ShaderVariant("software")),
        (ShaderModuleId.GiSurfaceCacheUpdate, new ShaderVariant("software")),
        (ShaderModuleId.GiSurfaceCacheLight, new ShaderVariant("software")),
        (ShaderModuleId.GiRadianceCacheTrace, new ShaderVariant("software")),
        (ShaderModuleId.GiProbeFilter, default),
        (ShaderModuleId.GiProbeRelight, default),
    };

    /// <summary>
    /// Hands one draw to the traced world only when one exists, tracing is not paused and a capture
    /// is running. Buffers come from the resolved mesh, and the transform combines model-view with
    /// view-to-world and the camera position. First-person draws get the ViewModel ray mask and
    /// every other draw gets All.
    /// </summary>
    private void ObserveForTracing(MeshHandle mesh, in Matrix4f modelView,
        TextureHandle diffuse, int indexOffset, int indexCount, in SurfaceMaterial material,
        bool firstPerson = false)
    {
        var tracing = TracedWorld;
        if (tracing is null || _tracePaused || !_capturing)
        {
            return;
        }

        // The traced world takes the deferred pass's geometry and first-person geometry; an emissive
        // surface that casts no occlusion stays out of it.
        if (CurrentPass != ScenePass.Deferred
            && !firstPerson
            || material.Emissive > 0f && !material.CastsOcclusion)
        {
            // Because && binds tighter than ||, the test reads as (not deferred and not
            // first-person) or (emissive and not occluding). For example, a surface with Emissive
            // 2 and CastsOcclusion false returns here even in the deferred pass.
            return;
        }

        var traced = tracing;
        var id = mesh.Id;
        var buffers = Traced(Resolve(mesh));
        var identity = TracedWorldTransform.From(in modelView, in _viewToWorld, _cameraPosition);
        // Negative emissive values are clamped to zero, so -0.5 is passed as 0.
        var surface = new TracedSurface(indexOffset, indexCount, diffuse.Id,
            Math.Max(material.Emissive, 0f));
        traced.Observe(id, in buffers, in identity, in surface,
            firstPerson ? RayMask.ViewModel : RayMask.All);
    }

    // Idempotent: the traced world settles once per capture. A non-traceable backend leaves TracedWorld null.
    private void SettleTracedWorld()
    {
        if (_worldSettled || !_capturing) return;
        // The flag is set before the null check, so a backend without a traced world also counts
        // as settled and skips the check for the rest of the capture.
        _worldSettled = true;
        var tracing = TracedWorld; if (tracing is null) return;
        // The scene update goes onto the encoder itself, so any open render pass and scene pass
        // are closed first.
        ClosePass(); CloseScenePass();
        tracing.RecordSceneUpdate(Encoder(), _profiler.Time(RenderStage.Scene, "scene-update"));
    }

    // A reload asks for this; the device is drained before the traced world resets.
    private void ReleaseWorldIfAsked()
    {
        if (!_worldReleasePending) return;
        _worldReleasePending = false;
        var tracing = TracedWorld; if (tracing is null) return;
        // The device is drained before Reset so that the traced world is not reset while submitted
        // GPU work may still use it.
        _device.WaitIdle();
        tracing.Reset();
        _tracedSun?.Invalidate();
    }

    private void RecordSunShadow(Targets.SceneTargetSet scene)
    {
        // The property pattern requires both a traced world and a non-null WorldScene, and binds
        // both for the dispatch below.
        if (!WillTraceSun() || TracedWorld is not { WorldScene: { } worldScene } tracing)
        {
            return;
        }

        // Created lazily on first use; DisposeSunShadow nulls it, so the next call creates it
        // again.
        _tracedSun ??= new Deferred.TracedSunShadow(_device, 2, _retired);
        _tracedSun.Ensure(scene.Width, scene.Height);
        _tracedSun.ClearNew(Encoder());
        var frame = TemporalState(scene);
        // Its own encoder-level compute pass, outside any render pass.
        using var dispatch = Encoder().BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.Lighting, "sun.shadow"), "sunshadow"));
        // The frame index wraps at 64 normally. Under raw lighting it keeps the low 24 bits, which
        // stay exact as a float: frame 130 becomes 2 normally and 130 under raw lighting. The
        // velocity view is passed only if velocity was recorded this frame, and null otherwise.
        _tracedSun.Record(
            dispatch, FrameSlot,
            scene.View(Targets.SceneTargetId.Depth), scene.View(Targets.SceneTargetId.Normal),
            new Deferred.TracedSunShadowFrame(
                worldScene, tracing.CutoutMasks, tracing.HitRecordHandle, _cameraPosition,
                _lighting.WorldSunDirection(in _viewToWorld), ShadowCVars.SunAngle.Value,
                (float)(RawLighting ? _frameCounter & 0xFFFFFF : _frameCounter % 64),
                ShadowCVars.ShadowAccumulate.Value, RawLighting),
            frame, _velocityRecorded ? scene.View(Targets.SceneTargetId.Velocity) : null);
        // Set only after the dispatch is recorded. WithTracedSun and BindSunShadow both read this
        // flag, so the lighting state and the bound mask agree.
        _sunTraced = true;
    }

    private DeferredLightingState WithTracedSun(in DeferredLightingState state)
    {
        var traced = state;
        traced.SunShadowTraced = _sunTraced;
        return traced;
    }

    // Bound once the pass exists; null when the sun was not traced this frame.
    private void BindSunShadow() => _shading?.BindSunShadow(_sunTraced ? _tracedSun?.Mask : null);

    private static TracedMeshBuffers Traced(RhiMesh mesh)
    {
        return new TracedMeshBuffers(mesh.VertexBuffer, mesh.IndexBuffer, mesh.VertexCapacity,
            mesh.IndexCapacity, mesh.DrawableIndexCount, mesh.Animated,
            mesh.Storage, mesh.ContentVersion);
    }

    private void DisposeSunShadow()
    {
        _tracedSun?.Dispose();
        // Nulled so a later RecordSunShadow rebuilds it through ??=.
        _tracedSun = null;
    }

    // -- temporal -------------------------------------------------------------

    private void EnsureTemporal()
    {
        // Each ??= creates only what is missing, so this can be called every frame.
        _screenPasses ??= new Deferred.ScreenSpacePasses(_device, 2);
        _copyDepth ??= new ComputePass(_device, ShaderModuleId.CopyDepth, "copy-depth");
        // A device the resolve cannot run on keeps no resolve; the frame then posts at scene size.
        if (Deferred.TemporalResolve.RunsOn(_device))
        {
            _temporal ??= new Deferred.TemporalResolve(_device, 2);
        }
    }

    // Raw lighting has no shading to occlude.
    private void RecordOcclusion(Targets.SceneTargetSet scene)
    {
        // Cleared up front so a frame that skips occlusion never reports a run from an earlier
        // frame.
        _occlusionRan = false;
        if (!_occlusionSettings.Enabled || RawLighting || _screenPasses is not { } screen)
        {
            return;
        }

        // Its own encoder-level compute pass, outside any render pass.
        using var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.AmbientOcclusion, "ambient-occlusion"), "occlusion"));
        screen.RecordOcclusion(pass, scene, TemporalState(scene), in _occlusionSettings,
            (long)_frameCounter, FrameSlot, _hasPreviousFrame, _velocityRecorded);
        _occlusionRan = true;
    }

    /// <summary>
    /// Records camera velocity early, before shading, and marks it done, so RecordTemporal skips
    /// its own velocity dispatch for this frame. Object velocity is recorded here as well.
    /// </summary>
    private void RecordVelocityBeforeShading(Targets.SceneTargetSet scene)
    {
        if (_screenPasses is not { } screen)
        {
            return;
        }

        // The velocity dispatch is compute work, so the open render passes end first.
        ClosePass();
        CloseScenePass();
        // The traced world is settled in the same window where no render pass is open.
        SettleTracedWorld();
        if (!_velocityRecorded)
        {
            using var encoder = Encoder().BeginComputePass(new RhiComputePassDescriptor(
                _profiler.Time(RenderStage.Temporal, "velocity"), "velocity"));
            screen.RecordVelocity(encoder, scene, TemporalState(scene), FrameSlot);
        }
        RecordObjectVelocity(scene);
        _objectVelocityDraws.Clear();
        // RecordTemporal clears this flag again, so the early path applies to one frame only.
        _velocityRecorded = true;
    }

    private TemporalFrameState TemporalState(Targets.SceneTargetSet scene)
    {
        // On the first frame the previous Y jitter is the current one negated, which matches the
        // sign used for the current jitter below.
        var previousJitterY = -_taa.JitterY;
        // With no previous frame, every previous value equals the current one and the displacement
        // is zero, so nothing reprojects. The displacement subtracts in double before converting:
        // at 10,000,000.3 and 10,000,000.1 both values round to the same float, but the double
        // difference keeps 0.2.
        return new TemporalFrameState(
            _viewToWorld,
            _hasPreviousFrame ? _previousViewToWorld : _viewToWorld,
            // Previous-to-current camera displacement, subtracted in double and converting only the
            // small difference.
            _hasPreviousFrame
                ? new Vector3f(
                    (float)(_cameraPositionPrecise.X - _previousCameraPosition.X),
                    (float)(_cameraPositionPrecise.Y - _previousCameraPosition.Y),
                    (float)(_cameraPositionPrecise.Z - _previousCameraPosition.Z))
                : Vector3f.Zero,
            _unprojection,
            _hasPreviousFrame ? _previousUnprojection : _unprojection,
            _taa.JitterX, -_taa.JitterY,
            _hasPreviousFrame ? _previousJitterX : _taa.JitterX,
            _hasPreviousFrame ? _previousJitterY : previousJitterY,
            scene.Width, scene.Height);
    }

    private void RecordTemporal()
    {
        _temporalResolved = false;
        // Without a scene, screen passes or depth copier, only the per-frame flags and object
        // motion are rolled. The previous-frame camera data is left untouched.
        if (_scene is not { } scene || _screenPasses is not { } screen || _copyDepth is not { } copyDepth)
        {
            _velocityRecorded = false;
            RollObjectMotion();
            EndHistoryReset();
            return;
        }

        var state = TemporalState(scene);
        var settings = TemporalResolveSettings.ForFrame(in _taa, scene.Width, scene.OutputWidth, _debugView);
        // History scale comes from the scene targets rather than from the TAA settings.
        settings.HistoryScale = scene.HistoryScale;

        ClosePass(); CloseScenePass();
        if (!_velocityRecorded)
        {
            using var encoder = Encoder().BeginComputePass(new RhiComputePassDescriptor(
                _profiler.Time(RenderStage.Temporal, "velocity"), "velocity"));
            screen.RecordVelocity(encoder, scene, state, FrameSlot);
        }
        RecordObjectVelocity(scene);
        // Cleared so that next frame's velocity is recorded again, either early or here.
        _velocityRecorded = false;
        CaptureFrameConstants();

        // Reconstruction is the opt-in alternative to the temporal resolve; when it records, it owns the
        // resolved output.
        if (settings.Enabled && TryRecordReconstruction(scene))
        {
            _temporalResolved = true;
        }
        else if (settings.Enabled)
        {
            // On a device the resolve cannot run on, _temporal is null and _temporalResolved stays
            // false. Post-processing then reads LinearColour at scene size.
            if (_temporal is { } temporal)
            {
                // A history reset frame resolves without believing the history.
                var frame = HistoryResetThisFrame
                    ? settings with { Enabled = false }
                    : settings;
                // The profiling callback is cached in _timeUpscaleStep, so the lambda is built
                // once. No callback is passed when the profiler is off.
                temporal.Record(Encoder(), scene, state, frame, FrameSlot,
                    stage: _profiler.Enabled ? _timeUpscaleStep ??= s => _profiler.Time(RenderStage.Temporal, s) : null);
                _temporalResolved = true;
            }
        }

        // Keep this frame's depth for the next frame's reprojection.
        using (var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.Temporal, "copy-depth"), "copy-depth")))
        {
            // The copy runs after the velocity and resolve work recorded above, so anything they
            // read from PreviousDepth is still last frame's depth.
            copyDepth.Bind("uDepth", scene.View(Targets.SceneTargetId.Depth));
            copyDepth.Bind("uPreviousDepth", scene.View(Targets.SceneTargetId.PreviousDepth));
            copyDepth.Dispatch(pass, scene.Width, scene.Height);
        }

        // Stored last, because TemporalState above must still see the older values for this
        // frame's reprojection.
        _previousViewToWorld = _viewToWorld;
        _previousCameraPosition = _cameraPositionPrecise;
        _previousUnprojection = _unprojection;
        // Taken from the state, where Y is already negated, so next frame's previous jitter keeps
        // the same sign convention.
        _previousJitterX = state.JitterX;
        _previousJitterY = state.JitterY;
        _hasPreviousFrame = true;
        RollObjectMotion();
        EndHistoryReset();
    }

    private IRhiTextureView ResolvedScene(Targets.SceneTargetSet scene) =>
        scene.View(_temporalResolved ? Targets.SceneTargetId.Resolve : Targets.SceneTargetId.LinearColour);

    /// <summary>
    /// Keyed on the same flag as ResolvedScene, so the image and its size agree. With a 1280×720
    /// scene and 1920×1080 output, a resolved frame posts at 1920×1080 and an unresolved one at
    /// 1280×720.
    /// </summary>
    private (int Width, int Height) PostSize(Targets.SceneTargetSet scene) =>
        _temporalResolved ? (scene.OutputWidth, scene.OutputHeight) : (scene.Width, scene.Height);

    private void DisposeTemporal()
    {
        DisposeObjectVelocity();
        _copyDepth?.Dispose(); _copyDepth = null;
        _temporal?.Dispose(); _temporal = null;
        _screenPasses?.Dispose(); _screenPasses = null;
    }

    /// <inheritdoc />
    public void DrawTracers(
        MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TracerStyle style, float radiance)
    {
        ThrowIfDisposed();
        // Shadow maps and card captures take opaque geometry only; a transparent streak stays out of both.
        if (indexCount <= 0 || DrawingShadow || CapturingCards)
        {
            return;
        }

        // Tracers use additive blending and no textures.
        var call = Call(mesh, indexOffset, indexCount, TextureHandle.None, TextureHandle.None, BlendMode.Additive);
        // Push layout: floats 0–15 hold the clip matrix, 16 is 0 for Shaded and 1 for any other
        // style, 17 is radiance, 18 is the colour scale and 19 is 1 for forward and 0 for direct.
        Span<float> push = stackalloc float[20];
        (_projection * modelView).CopyColumnMajorTo(push);
        // Local, so per-draw state never mutates the device.
        push[16] = style == TracerStyle.Shaded ? 0f : 1f;
        push[17] = radiance;

        if (Capturing)
        {
            if (CurrentPass is not ScenePass.Transparent || _scene is not { } target)
            {
                return;
            }

            TakeColourBeforeTransparency(target, clearColour: true);
            var pass = _scenePass;
            // TakeColourBeforeTransparency may leave no scene pass open, and then nothing is
            // drawn.
            if (pass is null)
            {
                return;
            }

            _tracerForward ??= new TracerPipelineCache(
                _device, _materialLayout, Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Lit),
                Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Depth));
            // Forward transparency composites into the linear colour target, scaled by the inverse exposure.
            push[18] = 1f / MathF.Max(_sceneExposure, 0.001f);
            push[19] = 1f;
            _meshes.Draw(pass, _tracerForward.For(style), in call, MemoryMarshal.AsBytes(push), _frameCounter);
        }
        else
        {
            // Outside a capture, tracers draw straight into the present and depth formats,
            // unscaled.
            _tracerDirect ??= new TracerPipelineCache(_device, _materialLayout, PresentFormat, DepthFormat);
            push[18] = 1f;
            push[19] = 0f;
            _meshes.Draw(Pass(), _tracerDirect.For(style), in call, MemoryMarshal.AsBytes(push), _frameCounter);
        }
    }

    private void DisposeTracers()
    {
        _tracerForward?.Dispose(); _tracerForward = null;
        _tracerDirect?.Dispose(); _tracerDirect = null;
    }

    /// <inheritdoc />
    public void DrawWater(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView,
        TextureHandle cube, in WaterShading shading)
    {
        ThrowIfDisposed();
        // Water needs a valid cube handle that is also registered in _cubes, because its bind
        // group is the environment for the draw.
        if (indexCount <= 0 || DrawingShadow || CapturingCards || !cube.IsValid
            || !_cubes.TryGetValue(cube.Id, out var environment))
        {
            return;
        }

        var call = Call(mesh, indexOffset, indexCount, TextureHandle.None, TextureHandle.None, BlendMode.WaterDepth);
        // 32 floats, filled by WriteWater with the matrix, eye, facing, diffuse, scale, specular,
        // fog and side flag.
        Span<float> push = stackalloc float[32];
        if (Capturing)
        {
            if (CurrentPass is not ScenePass.Transparent || _scene is not { } target)
            {
                return;
            }

            TakeColourBeforeTransparency(target, clearColour: true);
            var pass = _scenePass;
            if (pass is null)
            {
                return;
            }

            _litWaterPipelines ??= new WaterPipelineCache(
                _device, _materialLayout, _cubeLayout,
                Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Lit),
                Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Depth), lit: true, compatibility: _retired);
            // As with tracers, the lit path scales by inverse exposure and the direct path uses 1.
            WriteWater(push, in modelView, in shading, 1f / MathF.Max(_sceneExposure, 0.001f));
            _meshes.Draw(
                pass, _litWaterPipelines.For(shading), in call, MemoryMarshal.AsBytes(push),
                _frameCounter, environment.Group);
        }
        else
        {
            _waterPipelines ??= new WaterPipelineCache(
                _device, _materialLayout, _cubeLayout, PresentFormat, DepthFormat,
                lit: false, compatibility: _retired);
            WriteWater(push, in modelView, in shading, 1f);
            _meshes.Draw(
                Pass(), _waterPipelines.For(shading), in call, MemoryMarshal.AsBytes(push),
                _frameCounter, environment.Group);
        }
    }

    /// <summary>
    /// Float 23 carries the colour scale, and fog comes from the device's current _fog rather than
    /// from WaterShading.
    /// </summary>
    private void WriteWater(Span<float> push, in Matrix4f modelView, in WaterShading shading,
        float scale)
    {
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        push[16] = shading.Eye.X;
        push[17] = shading.Eye.Y;
        push[18] = shading.Eye.Z;
        push[19] = shading.MinimumFacing;
        push[20] = shading.Diffuse.X;
        push[21] = shading.Diffuse.Y;
        push[22] = shading.Diffuse.Z;
        push[23] = scale;
        // The sun's own specular — see WaterShading.Specular.
        push[24] = shading.Specular.X;
        push[25] = shading.Specular.Y;
        push[26] = shading.Specular.Z;
        // Distance fog, from the scene fog in effect.
        push[27] = _fog.DensityPerMetre;
        push[28] = _fog.Colour.X;
        push[29] = _fog.Colour.Y;
        push[30] = _fog.Colour.Z;
        // The sign tells the shader which side of the surface the eye is on: 1 above the water and
        // -1 below.
        push[31] = shading.IsAboveWater ? 1f : -1f;
    }

    private void DisposeWater()
    {
        _waterPipelines?.Dispose(); _waterPipelines = null;
    }

    private void DisposeLitWater()
    {
        _litWaterPipelines?.Dispose(); _litWaterPipelines = null;
    }

    // -- wetness --------------------------------------------------------------

    /// <inheritdoc />
    public void SetWetness(in WetnessSettings wetness)
    {
        ThrowIfDisposed();
        // Only stored here; WithWetness copies it into the lighting state for each frame.
        _wetness = wetness;
    }

    // Named once: this gates both the frame constants and the matching resource binding.
    private bool HasShelterMap() => _shelterTransform.IsPresent && ViewOf(_shelterMap) is not null;

    // Wetness and its shelter map reach the shading pass as scene state, not per material.
    private DeferredLightingState WithWetness(in DeferredLightingState state)
    {
        // Evaluated once so the flag and the transform in this state cannot disagree.
        var hasShelterMap = HasShelterMap();
        var lit = state;
        lit.Wetness = _wetness;
        lit.HasShelterMap = hasShelterMap;
        // When no map is present, the transform is reset to None rather than left at a stale
        // value.
        lit.Shelter = hasShelterMap ? _shelterTransform : ShelterMapTransform.None;
        return lit;
    }

    // Bound once the pass exists; the flags gate it in the shader, so a stale binding is unreachable
    // when the map is hidden.
    private void BindShelterMap() => _shading?.BindShelterMap(HasShelterMap() ? ViewOf(_shelterMap) : null);
}
