using GarnoVik.Core.Configuration;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Sky;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.Reconstruction;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The renderer over the RHI device.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice,
    ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    private ComputePass? _reactiveMask;

    /// <summary>
    /// Release the rig guide's pipelines, its shader module and its queued draws.
    /// </summary>
    private void DisposeRayReconstructionInputs()
    {
        foreach (IRhiRenderPipeline pipeline in _rigGuidePipelines.Values)
        {
            pipeline.Dispose();
        }

        // Cleared after disposal so a later use rebuilds the pipelines instead of reaching
        // disposed ones.
        _rigGuidePipelines.Clear();
        _rigGuideModule?.Dispose();
        _rigGuideModule = null;
        _rigGuideDraws.Clear();
    }

    public IReadOnlyDictionary<ReconstructionKind, string> ReconstructionSupport => _reconstructionSupport ??= BuildReconstructionSupport();

    public ReconstructionPlan PlanReconstruction(in ReconstructionRequest request)
    {
        ThrowIfDisposed();

        var plan = Plan(in request, out RhiDlssMode mode);

        // The history belongs to one reconstruction, at one render size, in one quality mode: a change of any of them starts it again rather than handing it over.
        // A change of kind also releases the runtime resources of the feature that was active until now.
        if (plan.Active != _reconstructionPlan.Active || plan.RenderWidth != _reconstructionPlan.RenderWidth || plan.RenderHeight != _reconstructionPlan.RenderHeight || mode != _reconstructionMode)
        {
            ResetHistory(HistoryResetReason.Reconstruction);

            // Runtime resources are freed only when the kind changes; a size or mode change keeps
            // the feature but restarts the history.
            if (_device.Streamline is { } runtime && _reconstructionPlan.Active != plan.Active)
            {
                if (_reconstructionPlan.Active == ReconstructionKind.Dlss)
                {
                    runtime.FreeResources(RhiStreamlineFeature.SuperResolution);
                }
                else if (_reconstructionPlan.Active == ReconstructionKind.RayReconstruction)
                {
                    runtime.FreeResources(RhiStreamlineFeature.RayReconstruction);
                }
            }
        }

        // Stored after the comparison above, so the next call compares against this frame's plan.
        _reconstructionPlan = plan;
        _reconstructionMode = mode;
        _reconstructionOutputWidth = request.OutputWidth;
        _reconstructionOutputHeight = request.OutputHeight;

        // Example: engine asked for temporal gives "engine"; DLSS asked but refused gives "engine
        // (Dlss was asked for: reason)"; DLSS active gives e.g. "Dlss Quality, rendering 1280x720
        // to 1920x1080".
        string detail = plan.Active == ReconstructionKind.Engine
            ? request.Kind == ReconstructionKind.Engine || !request.Temporal
                ? request.Temporal ? "engine" : "off (no temporal reconstruction)"
                : $"engine ({request.Kind} was asked for: {plan.Reason})"
            : $"{plan.Active} {mode}, rendering {plan.RenderWidth}x{plan.RenderHeight} to {request.OutputWidth}x{request.OutputHeight}";

        ReportOnChange("Reconstruction", detail);
        return plan;
    }

    public void SetTextureLodBias(float bias)
    {
        ThrowIfDisposed();

        // The bias is clamped to -4..4 before it reaches the textures.
        IReadOnlyList<uint> changed = _textures.Rebias(Math.Clamp(bias, -4f, 4f));
        if (changed.Count == 0)
        {
            return;
        }

        // Only the textures whose bias changed are dropped, so the sprites and materials resolve them again at the new bias.
        foreach (uint id in changed)
        {
            // Sprites and materials hold resolved textures, so each changed id is forgotten in
            // both or they keep the old bias.
            _sprites.ForgetTexture(id);
            _materials.Forget(id);
        }

        ReportOnChange("Texture mip bias", $"{_textures.MipLodBias:0.00}");
    }

    /// <summary>
    /// Record the frame's reconstruction through Streamline, when it has one.
    /// </summary>
    /// <remarks>
    /// It returns whether DLSS recorded the frame, and the caller resolves with the engine's shader only when it did not. Nothing is recorded while the plan is the engine's, without a runtime, or when the scene is not at the plan's render size; ray reconstruction is recorded on its own path.
    ///
    /// The lit target, the output, depth, motion vectors, exposure and the reactive mask are tagged for the runtime, and an evaluation the runtime declines is reported.
    /// </remarks>
    private bool TryRecordReconstruction(SceneTargetSet scene)
    {
        // A scene not at the plan's render size is one frame behind a plan change; tagging it
        // would give the runtime inputs at the wrong size, so the engine resolves it instead.
        if (_reconstructionPlan.Active == ReconstructionKind.Engine || _device.Streamline is not { } streamline || scene.Width != _reconstructionPlan.RenderWidth || scene.Height != _reconstructionPlan.RenderHeight)
        {
            return false;
        }

        if (_reconstructionPlan.Active == ReconstructionKind.RayReconstruction)
        {
            return TryRecordRayReconstruction(scene, streamline);
        }

        // Streamline's frame must begin before inputs are recorded, constants set and buffers
        // tagged for this frame.
        streamline.BeginFrame();

        IRhiCommandEncoder encoder = Encoder();
        // The exposure texel and reactive mask are written before tagging, so the evaluate reads
        // this frame's values.
        RecordReconstructionInputs(scene, encoder);

        EnsureFrameConstants(streamline);

        streamline.SetSuperResolutionOptions(0, _reconstructionMode, _reconstructionOutputWidth, _reconstructionOutputHeight);

        ReadOnlySpan<RhiStreamlineTag> tags =
        [
            new RhiStreamlineTag(RhiStreamlineBuffer.HudlessColour, scene[SceneTargetId.Lit]),
            new RhiStreamlineTag(RhiStreamlineBuffer.OutputColour, scene[SceneTargetId.ResolveOutput]),
            new RhiStreamlineTag(RhiStreamlineBuffer.Depth, scene[SceneTargetId.Depth], RhiStreamlineLifecycle.StableDuringFrame),
            new RhiStreamlineTag(RhiStreamlineBuffer.MotionVector, scene[SceneTargetId.Velocity], RhiStreamlineLifecycle.StableDuringFrame),
            new RhiStreamlineTag(RhiStreamlineBuffer.Exposure, scene[SceneTargetId.Exposure]),
            new RhiStreamlineTag(RhiStreamlineBuffer.ReactiveMask, scene[SceneTargetId.ReactiveMask])
        ];
        streamline.Tag(viewport: 0, tags, encoder);

        if (!EvaluateTimed(streamline, RhiStreamlineFeature.SuperResolution, encoder, RenderStage.Velocity, "dlss", out string failure))
        {
            // Reported only on change, so a runtime that keeps declining does not repeat the
            // message each frame.
            ReportOnChange("Reconstruction evaluate", $"DLSS did not run ({failure}); the engine resolved the frame");
            return false;
        }

        ReportOnChange("Reconstruction evaluate", "ok");
        return true;
    }

    /// <summary>
    /// Evaluate a Streamline feature inside its pass, inside a labelled measurement.
    /// </summary>
    private bool EvaluateTimed(IRhiStreamline streamline, RhiStreamlineFeature feature, IRhiCommandEncoder encoder, RenderStage stage, string label, out string? failure)
    {
        RhiTimestampWrites? timing = _profiler.Time(stage, label);
        if (timing is RhiTimestampWrites begin)
        {
            // A measurement around the evaluate is split across two empty compute passes: the
            // first writes only the begin timestamp (EndIndex -1), the second only the end
            // (BeginIndex -1), so the runtime's own work falls between them.
            RhiComputePassDescriptor pass = new(begin with { EndIndex = -1 }, Label: label);
            encoder.BeginComputePass(in pass).Dispose();
        }

        bool recorded = streamline.Evaluate(feature, viewport: 0, encoder, out failure);

        if (timing is RhiTimestampWrites end)
        {
            RhiComputePassDescriptor pass = new(end with { BeginIndex = -1 }, Label: label);
            encoder.BeginComputePass(in pass).Dispose();
        }

        return recorded;
    }

    /// <summary>
    /// Record the exposure texel and the reactive mask that reconstruction reads from the scene.
    /// </summary>
    private void RecordReconstructionInputs(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        // The exposure goes through a one-texel texture, read as a single float.
        _exposureTexel[0] = _sceneExposure;
        // rowElements is 4 although only one float is meaningful; the remaining elements of the
        // buffer are row padding.
        _device.WriteTexture<float>(new RhiTextureRegion(scene[SceneTargetId.Exposure]), _exposureTexel, rowElements: 4, new RhiExtent3D(1, 1, 1));

        // The reactive mask, computed from the lit target.
        _reactiveMask ??= new ComputePass(_device, ShaderModuleId.ReactiveMask, "reactive-mask");
        IRhiComputePassEncoder pass = encoder.BeginComputePass(new RhiComputePassDescriptor(_profiler.Time(RenderStage.Velocity, "reactive-mask"), "reactive-mask"));
        try
        {
            _reactiveMask.Bind("uLit", scene.View(SceneTargetId.Lit));
            _reactiveMask.Bind("uMask", scene.View(SceneTargetId.ReactiveMask));
            _reactiveMask.Dispatch(pass, scene.Width, scene.Height, 1);
        }
        finally
        {
            pass.Dispose();
        }
    }

    /// <summary>
    /// On the first frame, or after a reset, the previous matrices and camera are the current ones,
    /// so the runtime sees no motion, and the reset flag tells it to drop its history.
    /// </summary>
    private ReconstructionFrame ReconstructionFrameState() =>
        new(_unprojection, _hasPreviousFrame ? _previousUnprojection : _unprojection,
            _viewToWorld, _hasPreviousFrame ? _previousViewToWorld : _viewToWorld,
            _cameraPositionPrecise, _hasPreviousFrame ? _previousCameraPosition : _cameraPositionPrecise,
            _taa.JitterX, _taa.JitterY, HistoryResetThisFrame || !_hasPreviousFrame);

    /// <summary>
    /// Which path resolves the frame, before a single texture exists.
    /// </summary>
    private ReconstructionPlan Plan(in ReconstructionRequest request, out RhiDlssMode mode)
    {
        mode = request.Quality switch
        {
            DlssQuality.UltraPerformance => RhiDlssMode.UltraPerformance,
            DlssQuality.Performance => RhiDlssMode.Performance,
            DlssQuality.Balanced => RhiDlssMode.Balanced,
            DlssQuality.Quality => RhiDlssMode.Quality,
            DlssQuality.UltraQuality => RhiDlssMode.UltraQuality,
            _ => RhiDlssMode.UltraPerformance
        };

        // Asking for anything other than ray reconstruction clears its fault.
        if (request.Kind != ReconstructionKind.RayReconstruction)
        {
            // A ray reconstruction fault sticks across frames until another kind is asked for, so
            // a failed feature is not retried every frame.
            _rayReconstructionFault = string.Empty;
        }

        if (request.Kind == ReconstructionKind.Engine || !request.Temporal)
        {
            return ReconstructionPlan.Engine();
        }

        // Checked before support, so a known runtime fault wins over the support table even when
        // the feature reports as supported.
        if (request.Kind == ReconstructionKind.RayReconstruction && _rayReconstructionFault.Length > 0)
        {
            return ReconstructionPlan.Engine(_rayReconstructionFault);
        }

        // An empty reason means supported; a kind missing from the table is treated as supported
        // too and goes on to the render-size query.
        if (ReconstructionSupport.TryGetValue(request.Kind, out string? unsupported) && unsupported.Length > 0)
        {
            return ReconstructionPlan.Engine(unsupported);
        }

        var feature = request.Kind == ReconstructionKind.RayReconstruction ? RhiStreamlineFeature.RayReconstruction : RhiStreamlineFeature.SuperResolution;
        var key = (feature, mode, request.OutputWidth, request.OutputHeight);
        // Render sizes are cached per feature, mode and output size, so the runtime is asked once
        // per combination; a miss with no runtime, or a runtime refusal, falls back to the engine.
        if (!_renderSizes.TryGetValue(key, out RhiDlssRenderSize size) && (_device.Streamline is not { } runtime || !runtime.TryGetRenderSize(feature, mode, request.OutputWidth, request.OutputHeight, ref size)))
        {
            return ReconstructionPlan.Engine($"the runtime gave no render size for {mode} at {request.OutputWidth}x{request.OutputHeight}");
        }

        // Also rewrites a cache hit with the same value, which is harmless.
        _renderSizes[key] = size;
        return new ReconstructionPlan(request.Kind, size.Width, size.Height);
    }

    /// <summary>
    /// What each reconstruction stands on, asked of the runtime once rather than once per frame.
    /// </summary>
    private Dictionary<ReconstructionKind, string> BuildReconstructionSupport()
    {
        Dictionary<ReconstructionKind, string> support = new()
        {
            [ReconstructionKind.Engine] = string.Empty
        };

        IRhiStreamline? runtime = _device.Streamline;
        if (runtime is null)
        {
            string reason = _device.StreamlineUnavailableReason;
            support[ReconstructionKind.Dlss] = reason;
            support[ReconstructionKind.RayReconstruction] = reason;
            return support;
        }

        RhiStreamlineSupport dlss = runtime.Support(RhiStreamlineFeature.SuperResolution);
        support[ReconstructionKind.Dlss] = dlss.Supported ? string.Empty : dlss.Reason;

        RhiStreamlineSupport ray = runtime.Support(RhiStreamlineFeature.RayReconstruction);
        // Ray reconstruction needs both the runtime's support and a traced world; the runtime's
        // reason is given first when both are missing.
        support[ReconstructionKind.RayReconstruction] = !ray.Supported ? ray.Reason
            : TracedWorld is null ? "it needs hardware ray tracing, which this adapter does not offer"
            : string.Empty;
        return support;
    }

    /// <summary>
    /// Release what the reconstruction path holds on to.
    /// </summary>
    private void DisposeReconstruction()
    {
        DisposeRayReconstruction();
        // The reactive mask pass is created lazily, so it may be null here; nulling it lets a
        // later frame create it again.
        _reactiveMask?.Dispose();
        _reactiveMask = null;
    }

    public void SetShelterMap(TextureHandle map, in ShelterMapTransform transform)
    {
        ThrowIfDisposed();
        _shelterMap = map;
        _shelterTransform = transform;
    }

    public void SetSurfaceCache(in SurfaceCacheBinding binding)
    {
        ThrowIfDisposed();
        _surfaceCacheBinding = binding;
    }

    public void SetDistanceField(in DistanceFieldBinding binding)
    {
        ThrowIfDisposed();
        _distanceFieldBinding = binding;
    }

    /// <summary>
    /// Keeps the lens scales of a first-person frame's projection for the reflection block.
    /// </summary>
    private void NoteViewModelLens()
    {
        if (_firstPerson)
        {
            // M11 and M22 are the projection's horizontal and vertical scales; they are kept only
            // for a first-person frame and stay zero otherwise.
            _viewModelLensX = _projection.M11;
            _viewModelLensY = _projection.M22;
        }
    }

    /// <summary>
    /// Reports the frame's glazing, then clears the pane count and the view-model lens.
    /// </summary>
    private void ResetGlazingFrame()
    {
        ReportGlazing();
        // Zeroed after reporting, so the next frame starts with no panes and no view-model lens
        // unless NoteViewModelLens sets it again.
        _glassPanes = 0;
        _viewModelLensX = 0f;
        _viewModelLensY = 0f;
    }

    /// <summary>
    /// Binds what the reflection computes read of the world — the cached surfaces, their distance fields and the shelter map — on whichever of them declares them.
    /// </summary>
    /// <remarks>
    /// The cache's buffers and textures are always bound; when the cache is not complete, stand-ins take their place. The clipmaps and the shelter map are bound only on a pass that declares them. It returns whether the real cache was bound.
    /// </remarks>
    private bool BindReflectionWorld(ComputePass reflect)
    {
        SurfaceCacheBinding cache = _surfaceCacheBinding;
        DistanceFieldBinding field = _distanceFieldBinding;
        IRhiBuffer? pages = BufferOf(cache.Pages), cells = BufferOf(cache.Cells), cellPages = BufferOf(cache.CellPages);
        IRhiTextureView? albedo = ViewOf(cache.Albedo), depth = ViewOf(cache.Depth), lighting = ViewOf(cache.Lighting), clipmaps = field.IsPresent ? ViewOf(field.Clipmaps) : null;
        bool present = cache.IsPresent && pages is not null && cells is not null && cellPages is not null && albedo is not null && depth is not null && lighting is not null && (clipmaps is not null || !reflect.Declares("uClipmaps"));

        IRhiBuffer record = _standInRecords;
        StandInTextures textures = _reflectStandIns;
        ShaderReflection reflection = reflect.Program.Reflection;
        reflect.Bind("uPages", present ? pages! : record, 0, 0);
        reflect.Bind("uCells", present ? cells! : record, 0, 0);
        reflect.Bind("uCellPages", present ? cellPages! : record, 0, 0);
        reflect.Bind("uAlbedo", present ? albedo! : textures.For(Slot(reflection, "uAlbedo")), _reflectSampler);
        reflect.Bind("uDepth", present ? depth! : textures.For(Slot(reflection, "uDepth")), _reflectSampler);
        reflect.Bind("uFinal", present ? lighting! : textures.For(Slot(reflection, "uFinal")), _reflectSampler);
        if (reflect.Declares("uClipmaps"))
        {
            reflect.Bind("uClipmaps", present ? clipmaps! : textures.For(Slot(reflection, "uClipmaps")), _reflectSampler);
        }

        if (reflect.Declares("uShelterMap"))
        {
            IRhiTextureView? map = _shelterTransform.IsPresent ? ViewOf(_shelterMap) : null;
            reflect.Bind("uShelterMap", map ?? textures.For(Slot(reflection, "uShelterMap")), _reflectSampler);
        }

        return present;
    }

    /// <summary>
    /// Writes the uniform block the reflection passes are dispatched with.
    /// </summary>
    private void WriteReflectBlock(Span<float> data, SceneTargetSet scene, in DistanceFieldBinding field, bool raw, float route, bool traces, ulong recordAddress)
    {
        // Cleared first, because padding and unused distance-field levels must read zero rather
        // than a previous frame's values.
        data.Clear();

        Matrix3f world = _viewToWorld;
        // The view-to-world rotation is written transposed, one column per vec4; elements 3, 7 and
        // 11 stay zero as padding.
        data[0] = world.M11; data[1] = world.M21; data[2] = world.M31;
        data[4] = world.M12; data[5] = world.M22; data[6] = world.M32;
        data[8] = world.M13; data[9] = world.M23; data[10] = world.M33;
        data[15] = 1f;
        data[16] = _unprojection.XScale;
        data[17] = _unprojection.YScale;
        data[18] = _unprojection.Near;
        data[19] = _unprojection.Far;
        data[20] = scene.Width;
        data[21] = scene.Height;
        // Reciprocals let the shader turn pixel coordinates into UVs without dividing; a
        // zero-sized scene would make them infinite.
        data[22] = 1f / scene.Width;
        data[23] = 1f / scene.Height;
        data[24] = traces ? 1f : 0f;
        data[25] = 1000f;
        data[26] = ReflectionCVars.TracedReflectionClamp.Value;
        data[27] = SkyConditions.ViewHeightFor(2f);
        SurfaceCacheBinding cache = _surfaceCacheBinding;
        data[28] = cache.CameraToCache.X; data[29] = cache.CameraToCache.Y; data[30] = cache.CameraToCache.Z; data[31] = cache.LookupCell;
        data[32] = cache.LookupMinimum.X; data[33] = cache.LookupMinimum.Y; data[34] = cache.LookupMinimum.Z; data[35] = cache.LookupBuckets;
        data[36] = cache.AtlasWidth; data[37] = cache.AtlasHeight; data[38] = cache.BounceScale;
        data[39] = ReflectionCVars.GlassReflection.Value;
        data[40] = raw ? 1f : 0f;
        data[41] = _viewModelLensX;
        data[42] = _viewModelLensY;
        data[43] = route;
        data[44] = _cameraPosition.X;
        data[45] = _cameraPosition.Y;
        data[46] = _cameraPosition.Z;
        // The 64-bit record address is split into low and high 32-bit halves whose bits are stored
        // unchanged as floats; the shader reassembles it, so the value must never be converted
        // numerically.
        data[48] = BitConverter.UInt32BitsToSingle((uint)recordAddress);
        // High half of the address, stored as raw bits like the low half.
        data[49] = BitConverter.UInt32BitsToSingle((uint)(recordAddress >> 32));
        Vector3f sun = _lighting.WorldSunDirection(in _viewToWorld);
        data[52] = sun.X; data[53] = sun.Y; data[54] = sun.Z;
        Vector3f sunColour = _lighting.SunColour * _lighting.Scale;
        data[56] = sunColour.X; data[57] = sunColour.Y; data[58] = sunColour.Z;
        data[60] = _lighting.AmbientColour.X; data[61] = _lighting.AmbientColour.Y; data[62] = _lighting.AmbientColour.Z;
        data[64] = field.Levels;
        data[65] = field.Resolution;
        // At most four levels fit the block; extra levels are dropped and missing ones stay zero.
        for (int level = 0; level < 4 && level < field.Levels; level++)
        {
            DistanceFieldLevel volume = field[level];
            // Each level's origin and voxel size take one vec4 from 68, and its range a vec4 slot
            // from 84, e.g. level 2 at 76 and 92.
            int at = 68 + level * 4;
            data[at] = volume.Origin.X; data[at + 1] = volume.Origin.Y; data[at + 2] = volume.Origin.Z; data[at + 3] = volume.VoxelSize;
            data[84 + level * 4] = volume.Range;
        }
        ShelterMapTransform shelter = _shelterTransform;
        // Cell size is passed as its reciprocal so the shader multiplies; a non-positive cell size
        // gives 0 rather than an infinity.
        data[100] = shelter.OriginX; data[101] = shelter.OriginY; data[102] = shelter.CellMetres > 0f ? 1f / shelter.CellMetres : 0f;
        data[103] = shelter.LowestZ; data[104] = shelter.HeightScale; data[105] = shelter.HeadroomMetres; data[106] = shelter.ReachMetres;
        data[107] = shelter.IsPresent ? 1f : 0f;
        data[108] = shelter.Width; data[109] = shelter.Height;
    }

    /// <summary>
    /// Blends the reflection buffer over the lit target, or over the given target.
    /// </summary>
    /// <remarks>
    /// The target is loaded rather than cleared. When isolating, the composite replaces what is there; otherwise the reflection is added to it.
    /// </remarks>
    private void RecordReflectionComposite(SceneTargetSet scene, bool isolate, IRhiTextureView? target = null)
    {
        ShaderBindings sources = _compositeBindings;
        sources.Bind("uReflection", scene.View(SceneTargetId.Reflection));
        sources.Bind("uDepth", scene.View(SceneTargetId.Depth));
        sources.Bind("uNormal", scene.View(SceneTargetId.Normal));

        // Loaded, not cleared: the composite blends onto what the target already holds.
        IRhiRenderPassEncoder pass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor([new RhiColorAttachment(target ?? scene.View(SceneTargetId.Lit), RhiLoadOp.Load, RhiStoreOp.Store, RhiClearColor.Transparent)], Label: "glazing.composite"));
        try
        {
            // Viewport and scissor follow the scene's render size, which can be smaller than the
            // target.
            pass.SetViewport(0f, 0f, scene.Width, scene.Height, minDepth: 0f, maxDepth: 1f);
            pass.SetScissor(0, 0, scene.Width, scene.Height);
            (isolate ? _compositeReplace : _compositeAdd).Draw(pass, sources.GroupFor(0));
        }
        finally
        {
            pass.Dispose();
        }
    }
}
