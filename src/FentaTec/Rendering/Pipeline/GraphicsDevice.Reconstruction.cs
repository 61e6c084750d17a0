namespace FentaTec.Rendering.Pipeline;

using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Reconstruction;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice,
    IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice,
    IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    /// <summary>Drops the ray-reconstruction inputs, their guide and albedo targets, and the guide
    /// resources.</summary>
    private void DisposeRayReconstruction()
    {
        DisposeRayReconstructionInputs();
        // The six guide and albedo textures are disposed together; a texture that is null because
        // it was never created is skipped.
        foreach (IRhiTexture? texture in new[] { _diffuseAlbedo, _specularAlbedo,
            _normalRoughness, _rigBaseColour, _rigNormal, _colourBeforeTransparency })
        {
            ((IDisposable?)texture)?.Dispose();
        }

        _diffuseAlbedo = null;
        _specularAlbedo = null;
        _normalRoughness = null;
        _rigBaseColour = null;
        _rigNormal = null;
        _colourBeforeTransparency = null;
        _guideParameters?.Dispose();
        _guideParameters = null;
        _guides?.Dispose();
        _guides = null;
    }

    /// <summary>True once this frame's colour before transparency has been copied.</summary>
    private bool ColourBeforeTransparencyTaken => _colourBeforeTransparencyFrame == _frameCounter;

    /// <summary>
    /// Notes a draw of the first-person rig so the rig guide pass can draw it again into the two
    /// guide planes. Only lit opaque first-person draws that read and write depth are noted.
    /// </summary>
    private void NoteRigGuideDraw(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges,
        ReadOnlySpan<float> push, IRhiBindGroup environment)
    {
        // Only lit, opaque, first-person draws that read and write depth are noted; the guide
        // planes hold just the rig's own opaque surfaces.
        if (!RawLighting || !_firstPerson || call.Blend != BlendMode.Opaque
            || _depthState != DepthState.TestAndWrite)
        {
            return;
        }

        // The list is cleared lazily on the first draw of a new frame. A frame with no rig draws
        // leaves the old list, and the frame check in RecordRigGuides ignores it.
        if (_rigGuideFrame != _frameCounter)
        {
            _rigGuideDraws.Clear();
            _rigGuideFrame = _frameCounter;
        }

        // The range span is staged across the frame, so it is copied to an array.
        _rigGuideDraws.Add(new RigGuideDraw(call, ranges.IsEmpty ? null : ranges.ToArray(),
            MemoryMarshal.AsBytes(push).ToArray(), environment));
    }

    /// <summary>
    /// Closes the scene pass the first time this frame draws transparency, copies the lit opaque
    /// colour as it stands there, and begins the forward pass again for the transparent draws.
    /// </summary>
    private void TakeColourBeforeTransparency(SceneTargetSet scene, bool transparent)
    {
        // The copy runs at most once per frame, on the first transparent draw. Later transparent
        // draws go straight into the reopened forward pass.
        if (!RawLighting || !transparent || ColourBeforeTransparencyTaken)
        {
            return;
        }

        // Both the scene pass and the render pass must be closed before the texture copy can be
        // encoded. The forward pass is then begun again so the transparent draws continue on the
        // same targets.
        CloseScenePass();
        ClosePass();
        CopyColourBeforeTransparency(scene);
        BeginForwardPass(scene);
    }

    /// <summary>Copies the lit opaque colour into the colour-before-transparency target and marks
    /// this frame as taken.</summary>
    private void CopyColourBeforeTransparency(SceneTargetSet scene)
    {
        // The guide targets are created or resized to the scene size before the copy, so the
        // destination matches the source extent.
        EnsureGuides(scene.Width, scene.Height);
        IRhiCommandEncoder encoder = Encoder();
        RhiTextureRegion source = new(scene[SceneTargetId.Lit], 0, default);
        RhiTextureRegion destination = new(_colourBeforeTransparency!, 0, default);
        RhiExtent3D extent = new(scene.Width, scene.Height, 1);
        encoder.CopyTextureToTexture(ref source, ref destination, ref extent);
        _colourBeforeTransparencyFrame = _frameCounter;
    }

    /// <summary>
    /// Draws this frame's noted rig draws to the two guide planes over the scene depth. The pass
    /// is begun, and so timed, even when there is nothing to draw.
    /// </summary>
    private void RecordRigGuides(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        EnsureGuides(scene.Width, scene.Height);
        // The guides need the opaque colour even in frames without transparency, so the copy
        // happens here when no transparent draw took it.
        if (!ColourBeforeTransparencyTaken)
        {
            // No transparent draw closed the pass this frame: copy the colour now.
            CopyColourBeforeTransparency(scene);
        }

        bool record = _rigGuideFrame == _frameCounter && _rigGuideDraws.Count > 0
            && _forwardPipelines is not null;
        ReportOnChange("Ray reconstruction rig guides", record
            ? $"{_rigGuideDraws.Count} draw(s)" : "no rig in view");

        // Both guide planes are cleared every frame, and the scene depth is loaded but not
        // written. The rig therefore lands only where its depth already won, and unused pixels
        // stay transparent.
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            [
                new RhiColorAttachment(_rigBaseColour!.View, RhiLoadOp.Clear,
                    RhiStoreOp.Store, RhiClearColor.Transparent),
                new RhiColorAttachment(_rigNormal!.View, RhiLoadOp.Clear,
                    RhiStoreOp.Store, RhiClearColor.Transparent),
            ],
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), RhiLoadOp.Load,
                RhiStoreOp.Store, 0f, false),
            _profiler.Time(RenderStage.TemporalResolve, "rig-guides"),
            null,
            "rig-guides")))
        {
            if (record)
            {
                // The depth range of 0.9 to 1 must match the range the first-person draws used, or
                // the loaded depth test would reject them.
                pass.SetViewport(0, 0, scene.Width, scene.Height, 0.9f, 1f);
                pass.SetScissor(0, 0, scene.Width, scene.Height);
                foreach (RigGuideDraw draw in _rigGuideDraws)
                {
                    IRhiRenderPipeline pipeline = RigGuidePipeline(draw.Call.Cull, draw.Call.AlphaReference);
                    MeshDrawCall call = draw.Call;
                    if (draw.Ranges is not null)
                    {
                        _meshes.DrawRanges(pass, pipeline, in call, draw.Ranges, draw.Push, _frameCounter,
                            draw.Environment);
                    }
                    else
                    {
                        _meshes.Draw(pass, pipeline, in call, draw.Push, _frameCounter, draw.Environment);
                    }
                }
            }
        }

        // The draws are cleared after recording so next frame's list starts empty, even if the
        // rig's frame check failed.
        _rigGuideDraws.Clear();
    }

    /// <summary>
    /// The guides pipeline for one cull mode and alpha reference, built on demand and kept.
    /// </summary>
    private IRhiRenderPipeline RigGuidePipeline(CullMode cull, byte alphaReference)
    {
        // Pipelines are keyed by cull mode and alpha reference, because both are baked into the
        // pipeline state and shader constants.
        if (_rigGuidePipelines.TryGetValue((cull, alphaReference), out IRhiRenderPipeline? existing))
        {
            return existing;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.RigGuidesWgsl);
        if (_rigGuideModule is null)
        {
            RhiShaderModuleDescriptor module = new(ShaderModuleId.RigGuidesWgsl, default, "RigGuides");
            _rigGuideModule = _device.CreateShaderModule(ref module);
        }

        IReadOnlyDictionary<int, RhiConstant> constants = ShaderConstants.Declared(reflection,
            Mesh3DConstants.Describe(
                alphaReference: alphaReference, reflective: false, fogColour: default, fogDensity: 0f,
                sunAmbient: default, sunColour: default, targetEncodes: false));
        // This relies on _forwardPipelines being set; RecordRigGuides only reaches here when it is
        // non-null.
        IRhiRenderPipeline created = _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            _forwardPipelines!.Layout,
            new RhiShaderStage(_rigGuideModule, reflection.EntryPointFor(ShaderStage.Vertex).Name, constants),
            new RhiShaderStage(_rigGuideModule, reflection.EntryPointFor(ShaderStage.Fragment).Name, constants),
            Mesh3DPipelineCache.VertexLayouts(),
            [
                new RhiColorTargetState(RhiTextureFormat.Rgba16Float),
                new RhiColorTargetState(RhiTextureFormat.Rgba16Float),
            ],
            Mesh3DPipelineCache.DepthStateFor(DepthState.TestOnly,
                FentaTec.Rendering.Pipeline.Targets.SceneTargetSet.FormatOf(SceneTargetId.Depth)),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(cull)),
            Label: $"RigGuides-{cull}-{alphaReference}"));
        // Entries stay until reconstruction is disposed, so each (cull, alpha reference) pair is
        // built once.
        _rigGuidePipelines[(cull, alphaReference)] = created;
        return created;
    }

    /// <summary>Releases the rig guide pipelines, their module and the noted draws.</summary>
    private void DisposeRayReconstructionInputs()
    {
        foreach (IRhiRenderPipeline pipeline in _rigGuidePipelines.Values)
        {
            pipeline.Dispose();
        }

        _rigGuidePipelines.Clear();
        _rigGuideModule?.Dispose();
        _rigGuideModule = null;
        _rigGuideDraws.Clear();
    }

    /// <summary>
    /// What this device can reconstruct, and why not for each kind it cannot; an empty reason
    /// means the kind is supported.
    /// </summary>
    public IReadOnlyDictionary<ReconstructionKind, string> ReconstructionSupport =>
        _reconstructionSupport ??= BuildReconstructionSupport();

    /// <summary>
    /// Decides this frame's reconstruction: renders at a reduced size, or declines with the reason.
    /// </summary>
    public ReconstructionPlan PlanReconstruction(in ReconstructionRequest request)
    {
        ThrowIfDisposed();
        ReconstructionPlan plan = Plan(request, out RhiDlssMode mode);

        // Any change in the active kind, render size or mode resets temporal history, because
        // accumulated frames at another size or mode no longer line up with this frame's pixels.
        if (plan.Active != _reconstructionPlan.Active || plan.RenderWidth != _reconstructionPlan.RenderWidth
            || plan.RenderHeight != _reconstructionPlan.RenderHeight || mode != _reconstructionMode)
        {
            ResetHistory(HistoryResetReason.ReconstructionChanged);
            // A change of the active feature releases the resources of the one that ran.
            IRhiStreamline? streamline = _device.Streamline;
            // Resources are freed only when the active kind changes; a change of size or mode
            // under the same feature keeps them. Going from Off to a feature frees nothing, since
            // no feature ran.
            if (streamline is not null && _reconstructionPlan.Active != plan.Active)
            {
                if (_reconstructionPlan.Active == ReconstructionKind.Dlss)
                {
                    streamline.FreeResources(RhiStreamlineFeature.SuperResolution, 0);
                }
                else if (_reconstructionPlan.Active == ReconstructionKind.RayReconstruction)
                {
                    streamline.FreeResources(RhiStreamlineFeature.RayReconstruction, 0);
                }
            }
        }

        // The plan, mode and output size are stored every call, even when unchanged, so the later
        // evaluate uses the latest output size.
        _reconstructionPlan = plan;
        _reconstructionMode = mode;
        _reconstructionOutputWidth = request.OutputWidth;
        _reconstructionOutputHeight = request.OutputHeight;
        // An Off plan is reported three ways: "engine" when temporal is on and no kind was asked
        // for, "off" when temporal is off, or the refused kind with its reason.
        string value = plan.Active == ReconstructionKind.Engine
            ? (request.Kind == ReconstructionKind.Engine || !request.Temporal
                ? (request.Temporal ? "engine" : "off (no temporal reconstruction)")
                : $"engine ({request.Kind} was asked for: {plan.Reason})")
            : $"{plan.Active} {mode}, rendering {plan.RenderWidth}x{plan.RenderHeight} to " +
              $"{request.OutputWidth}x{request.OutputHeight}";
        ReportOnChange("Reconstruction", value);
        return plan;
    }

    /// <summary>
    /// Changes the texture mip bias, clamped to ±4, and makes the sprites and materials forget
    /// every texture whose sampler changed.
    /// </summary>
    public void SetTextureLodBias(float bias)
    {
        ThrowIfDisposed();

        // The bias is clamped to -4..4 before use. For example, a request of 6 becomes 4.
        IReadOnlyList<uint> changed = _textures.Rebias(Math.Clamp(bias, -4f, 4f));
        // When no sampler changed, nothing is forgotten or reported.
        if (changed.Count == 0)
        {
            return;
        }

        // The sprites and materials forget each changed texture so that they rebind it with its
        // new sampler.
        foreach (uint materialTexture in changed)
        {
            _sprites.ForgetTexture(materialTexture);
            _materials.Forget(materialTexture);
        }

        ReportOnChange("Texture mip bias", $"{_textures.MipLodBias:0.00}");
    }

    /// <returns>Whether a reconstruction feature evaluated this frame.</returns>
    private bool TryRecordReconstruction(SceneTargetSet scene)
    {
        // The evaluate runs only when the scene targets already match the planned render size. A
        // frame rendered before a resize took effect falls back to the engine resolve instead of
        // feeding mismatched inputs.
        if (_reconstructionPlan.Active == ReconstructionKind.Engine
            || _device.Streamline is not IRhiStreamline streamline
            || scene.Width != _reconstructionPlan.RenderWidth
            || scene.Height != _reconstructionPlan.RenderHeight)
        {
            return false;
        }

        if (_reconstructionPlan.Active == ReconstructionKind.RayReconstruction)
        {
            return TryRecordRayReconstruction(scene, streamline);
        }

        // The order matters: begin the frame, write the inputs, set the constants and options,
        // then tag and evaluate, so every tagged resource holds this frame's data at the evaluate.
        streamline.BeginFrame();
        IRhiCommandEncoder encoder = Encoder();
        RecordReconstructionInputs(scene, encoder);
        EnsureFrameConstants(streamline);
        streamline.SetSuperResolutionOptions(viewport: 0, mode: _reconstructionMode,
            outputWidth: _reconstructionOutputWidth, outputHeight: _reconstructionOutputHeight);
        // Depth and motion vectors are tagged valid until present, so the runtime may read them
        // after this call. The others are only valid now and may be overwritten after the
        // evaluate.
        ReadOnlySpan<RhiStreamlineTag> tags =
        [
            new RhiStreamlineTag(RhiStreamlineBuffer.ScalingInputColor, scene[SceneTargetId.Lit],
                RhiStreamlineLifecycle.OnlyNow),
            new RhiStreamlineTag(RhiStreamlineBuffer.ScalingOutputColor, scene[SceneTargetId.ResolveOutput],
                RhiStreamlineLifecycle.OnlyNow),
            new RhiStreamlineTag(RhiStreamlineBuffer.Depth, scene[SceneTargetId.Depth],
                RhiStreamlineLifecycle.UntilPresent),
            new RhiStreamlineTag(RhiStreamlineBuffer.MotionVectors, scene[SceneTargetId.Velocity],
                RhiStreamlineLifecycle.UntilPresent),
            new RhiStreamlineTag(RhiStreamlineBuffer.Exposure, scene[SceneTargetId.Exposure],
                RhiStreamlineLifecycle.OnlyNow),
            new RhiStreamlineTag(RhiStreamlineBuffer.BiasCurrentColorHint, scene[SceneTargetId.ReactiveMask],
                RhiStreamlineLifecycle.OnlyNow),
        ];
        streamline.Tag(0, tags, encoder);
        // The evaluate is timed like any other GPU pass.
        if (!EvaluateTimed(streamline, RhiStreamlineFeature.SuperResolution, encoder,
            RenderStage.TemporalResolve, "dlss", out string failure))
        {
            ReportOnChange("Reconstruction evaluate",
                $"DLSS did not run ({failure}); the engine resolved the frame");
            return false;
        }

        ReportOnChange("Reconstruction evaluate", "ok");
        return true;
    }

    /// <summary>
    /// Encodes one reconstruction feature's evaluate between two empty compute passes that carry
    /// its GPU timestamps, so each feature's cost is separately measurable.
    /// </summary>
    private bool EvaluateTimed(IRhiStreamline streamline, RhiStreamlineFeature feature,
        IRhiCommandEncoder encoder, RenderStage stage, string label, out string failure)
    {
        // With no timestamps for this label, the evaluate still runs but is not wrapped in the
        // empty timing passes.
        RhiTimestampWrites? timestamps = _profiler.Time(stage, label);
        if (timestamps is { } start)
        {
            // The empty pass before the evaluate writes only the begin timestamp (end index -1).
            // The one after it writes only the end timestamp, so the measured span covers just the
            // evaluate.
            RhiComputePassDescriptor descriptor = new(start with { EndIndex = -1 }, label);
            using IRhiComputePassEncoder timed = encoder.BeginComputePass(ref descriptor);
        }

        bool ran = streamline.Evaluate(feature, viewport: 0, encoder, out failure);
        if (timestamps is { } end)
        {
            RhiComputePassDescriptor descriptor = new(end with { BeginIndex = -1 }, label);
            using IRhiComputePassEncoder timed = encoder.BeginComputePass(ref descriptor);
        }

        return ran;
    }

    /// <summary>
    /// The per-frame GPU inputs reconstruction reads: the scene exposure texel, and the reactive
    /// mask computed from the lit colour.
    /// </summary>
    private void RecordReconstructionInputs(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        // The exposure texel is rewritten every frame from the CPU-side scene exposure; it is one
        // float, 4 bytes per row, in a 1x1x1 region.
        _exposureTexel[0] = _sceneExposure;
        RhiTextureRegion exposure = new(scene[SceneTargetId.Exposure], 0, default);
        RhiExtent3D texel = new(1, 1, 1);
        _device.WriteTexture<float>(ref exposure, _exposureTexel, 4, ref texel);
        // The reactive-mask compute pass is created on first use and kept until reconstruction is
        // disposed.
        _reactiveMask ??= new ComputePass(_device, ShaderModuleId.ReactiveMaskWgsl,
            "reactive-mask");
        RhiComputePassDescriptor descriptor = new(
            _profiler.Time(RenderStage.TemporalResolve, "reactive-mask"), "reactive-mask");
        using IRhiComputePassEncoder pass = encoder.BeginComputePass(ref descriptor);
        _reactiveMask.Bind("uLit", scene.View(SceneTargetId.Lit));
        _reactiveMask.Bind("uMask", scene.View(SceneTargetId.ReactiveMask));
        _reactiveMask.Dispatch(pass, scene.Width, scene.Height, 1);
    }

    /// <summary>The reconstruction frame state, sourced from the camera's precise matrices.</summary>
    private ReconstructionFrame ReconstructionFrameState() =>
        new(
            _unprojection,
            _hasPreviousFrame ? _previousUnprojection : _unprojection,
            _viewToWorld,
            _hasPreviousFrame ? _previousViewToWorld : _viewToWorld,
            _cameraPositionPrecise,
            _hasPreviousFrame ? _previousCameraPosition : _cameraPositionPrecise,
            _taa.JitterX,
            _taa.JitterY,
            // Without a previous frame the previous state equals the current one, so the
            // reprojection term is zero, and the history is reset.
            HistoryResetThisFrame || !_hasPreviousFrame);

    /// <summary>Chooses the mode and render size for a request, or the reason the engine resolves
    /// the frame itself. Runtime render sizes are cached per feature, mode and output size.</summary>
    private ReconstructionPlan Plan(in ReconstructionRequest request, out RhiDlssMode mode)
    {
        // Any quality value not listed maps to DlaaPerfQuality, so an unknown setting never leaves
        // the mode unset.
        mode = request.Quality switch
        {
            DlssQuality.Dlaa => RhiDlssMode.Dlaa,
            DlssQuality.Quality => RhiDlssMode.Quality,
            DlssQuality.Balanced => RhiDlssMode.Balanced,
            DlssQuality.Performance => RhiDlssMode.Performance,
            DlssQuality.UltraPerformance => RhiDlssMode.UltraPerformance,
            _ => RhiDlssMode.Dlaa,
        };

        // Asking for any other kind, including Off, clears a remembered ray-reconstruction fault,
        // so the next ray-reconstruction request tries again.
        if (request.Kind != ReconstructionKind.RayReconstruction)
        {
            _rayReconstructionFault = string.Empty;
        }

        // Off, or a request without temporal, returns an Engine plan with an empty reason; the
        // reported text then explains it without a reason.
        if (request.Kind == ReconstructionKind.Engine || !request.Temporal)
        {
            return ReconstructionPlan.Engine(string.Empty);
        }

        // A ray-reconstruction fault is remembered until a different kind is asked for.
        if (request.Kind == ReconstructionKind.RayReconstruction && _rayReconstructionFault.Length > 0)
        {
            return ReconstructionPlan.Engine(_rayReconstructionFault);
        }

        if (ReconstructionSupport.TryGetValue(request.Kind, out string? unsupported)
            && unsupported.Length > 0)
        {
            return ReconstructionPlan.Engine(unsupported);
        }

        // The render size is the runtime's answer for this output size, not a nominal scale factor.
        RhiStreamlineFeature feature = request.Kind == ReconstructionKind.RayReconstruction
            ? RhiStreamlineFeature.RayReconstruction : RhiStreamlineFeature.SuperResolution;
        // The cache key holds the feature, mode and exact output size. For example, Quality at
        // 3840x2160 and at 2560x1440 are separate entries, each asked of the runtime once.
        var key = (feature, mode, request.OutputWidth, request.OutputHeight);
        if (!_renderSizes.TryGetValue(key, out RhiDlssRenderSize size))
        {
            // A missing runtime, or a failed size query, declines with a reason and caches
            // nothing, so the query is tried again on a later frame.
            if (_device.Streamline is not IRhiStreamline streamline
                || !streamline.TryGetRenderSize(feature, mode, request.OutputWidth,
                    request.OutputHeight, out size))
            {
                return ReconstructionPlan.Engine(
                    $"the runtime gave no render size for {mode} at " +
                    $"{request.OutputWidth}x{request.OutputHeight}");
            }

            // Only a runtime answer is cached.
            _renderSizes[key] = size;
        }

        return new ReconstructionPlan(request.Kind, size.Width, size.Height, string.Empty);
    }

    /// <summary>Per-feature support, with a printable reason per refused kind.</summary>
    private Dictionary<ReconstructionKind, string> BuildReconstructionSupport()
    {
        // Off is always supported. Every other kind gets an entry, so a lookup for Upscale or
        // RayReconstruction never misses.
        var support = new Dictionary<ReconstructionKind, string> { [ReconstructionKind.Engine] = string.Empty };
        if (_device.Streamline is not IRhiStreamline streamline)
        {
            string reason = _device.StreamlineUnavailableReason;
            support[ReconstructionKind.Dlss] = reason;
            support[ReconstructionKind.RayReconstruction] = reason;
            return support;
        }

        RhiStreamlineSupport dlss = streamline.Support(RhiStreamlineFeature.SuperResolution);
        support[ReconstructionKind.Dlss] = dlss.Supported ? string.Empty : dlss.Reason;
        RhiStreamlineSupport rayRecon = streamline.Support(RhiStreamlineFeature.RayReconstruction);
        // Ray reconstruction needs both runtime support and a traced world. The runtime's reason
        // comes first when both are missing.
        support[ReconstructionKind.RayReconstruction] = !rayRecon.Supported ? rayRecon.Reason
            : TracedWorld is null ? "it needs hardware ray tracing, which this adapter does not offer"
            : string.Empty;
        return support;
    }

    private void DisposeReconstruction()
    {
        DisposeRayReconstruction();
        _reactiveMask?.Dispose();
        _reactiveMask = null;
    }

    /// <summary>Sets the shelter map and its transform.</summary>
    public void SetShelterMap(TextureHandle map, in ShelterMapTransform transform)
    {
        ThrowIfDisposed();
        _shelterMap = map;
        _shelterTransform = transform;
    }

    /// <summary>Sets the surface-cache binding for the lighting path.</summary>
    public void SetSurfaceCache(in SurfaceCacheBinding binding)
    {
        ThrowIfDisposed();
        _surfaceCacheBinding = binding;
    }

    /// <summary>Sets the distance-field binding.</summary>
    public void SetDistanceField(in DistanceFieldBinding binding)
    {
        ThrowIfDisposed();
        _distanceFieldBinding = binding;
    }

    /// <summary>
    /// Notes the first-person projection's lens scale. The world camera leaves it unchanged.
    /// </summary>
    private void NoteViewModelLens()
    {
        if (_firstPerson)
        {
            _viewModelLensX = _projection.M11;
            _viewModelLensY = _projection.M22;
        }
    }

    /// <summary>
    /// Reports the frame's glazing, then clears the glass pane counter and the view-model lens.
    /// </summary>
    private void ResetGlazingFrame()
    {
        ReportGlazing();
        _glassPanes = 0;
        // A zero lens marks that no first-person projection was noted, until NoteViewModelLens
        // sets it again.
        _viewModelLensX = 0;
        _viewModelLensY = 0;
    }
}
