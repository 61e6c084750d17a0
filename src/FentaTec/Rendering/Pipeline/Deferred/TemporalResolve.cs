/*
 * Records a temporal upscale into a command encoder. The constructor builds one compute pass per
 * kernel, one constant block per parameter layout and a single linear, clamp-to-edge sampler;
 * Record then runs the kernels in a fixed order. Each step fills a stack buffer of floats through
 * TemporalParameters, binds scene targets by their shader names, writes the floats into the
 * current frame's slot and dispatches. Six steps dispatch at render resolution, history update at
 * render resolution times the history scale, and history resolve at output resolution. RunsOn lets
 * callers check shader support before constructing, and Dispose releases every pass, block and the
 * sampler.
 */
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The temporal upscale as eight compute steps: velocity dilation, history decimation, thin-geometry
/// detection, shading rejection, rejection dilation, spatial anti-aliasing, history update and history
/// resolve. The pass dispatches its shaders with <see cref="ComputePass"/> binding tables, packing its
/// parameters into per-frame-in-flight constant buffers so a packet two frames behind still reads its
/// own values.
/// </summary>
public sealed class TemporalResolve : IDisposable
{
    /// <summary>
    /// Timing and debug labels, indexed by step number; the index order must match the cases in
    /// RecordStep, so reordering one without the other mislabels the steps. These strings are
    /// separate from the labels given to the ComputePass objects in the constructor.
    /// </summary>
    static readonly string[] StepLabels =
    [
        "upscale.dilate-velocity",
        "upscale.decimate-history",
        "upscale.thin-geometry",
        "upscale.reject-shading",
        "upscale.dilate-rejection",
        "upscale.spatial-aa",
        "upscale.update-history",
        "upscale.resolve-history",
    ];

    readonly ComputePass _dilateVelocity;
    readonly ComputePass _decimateHistory;
    readonly ComputePass _thinGeometry;
    readonly ComputePass _rejectShading;
    readonly ComputePass _rejectionDilate;
    readonly ComputePass _spatialAntiAliasing;
    readonly ComputePass _updateHistory;
    readonly ComputePass _resolveHistory;
    /// <summary>
    /// Sized for 52 floats and filled by both velocity dilation and history decimation, which write
    /// the same reprojection layout.
    /// </summary>
    readonly ComputeParameters _reprojection;
    readonly ComputeParameters _thin;
    readonly ComputeParameters _shading;
    readonly ComputeParameters _dilate;
    readonly ComputeParameters _spatial;
    readonly ComputeParameters _update;
    readonly ComputeParameters _resolve;
    readonly IRhiSampler _sampler;
    /// <summary>
    /// Set by the first Dispose call so later calls return at once and Record throws.
    /// </summary>
    bool _disposed;

    /// <summary>
    /// framesInFlight sets how many copies of each parameter block are allocated; Record's
    /// frameInFlight argument picks one of them.
    /// </summary>
    public TemporalResolve(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        _dilateVelocity = new ComputePass(device, ShaderModuleId.UpscaleDilateVelocity, "upscale.dilate-velocity", default);
        _decimateHistory = new ComputePass(device, ShaderModuleId.UpscaleDecimate, "upscale.decimate", default);
        _thinGeometry = new ComputePass(device, ShaderModuleId.UpscaleThin, "upscale.thin", default);
        // Only the shading-rejection kernel has a device-dependent variant; the others use the
        // default variant.
        _rejectShading = new ComputePass(
            device,
            ShaderModuleId.UpscaleReject,
            "upscale.reject",
            RejectShadingVariantFor(device));
        _rejectionDilate = new ComputePass(device, ShaderModuleId.UpscaleRejectDilate, "upscale.reject-dilate", default);
        _spatialAntiAliasing = new ComputePass(device, ShaderModuleId.UpscaleSpatial, "upscale.spatial", default);
        _updateHistory = new ComputePass(device, ShaderModuleId.UpscaleUpdate, "upscale.update", default);
        _resolveHistory = new ComputePass(device, ShaderModuleId.UpscaleResolve, "upscale.resolve", default);
        // Float counts here must equal the stackalloc sizes in the matching step methods, for
        // example 52 floats, or 208 bytes per frame slot, for reprojection.
        _reprojection = Block(device, 52, framesInFlight, "upscale.reprojection");
        _thin = Block(device, 12, framesInFlight, "upscale.thin");
        _shading = Block(device, 8, framesInFlight, "upscale.reject");
        _dilate = Block(device, 4, framesInFlight, "upscale.reject-dilate");
        _spatial = Block(device, 8, framesInFlight, "upscale.spatial");
        _update = Block(device, 20, framesInFlight, "upscale.update");
        _resolve = Block(device, 16, framesInFlight, "upscale.resolve");
        // Linear filtering for min, mag and mip, clamp-to-edge on all three axes and a
        // level-of-detail range of 0 to 1000; every step binds this sampler to whatever sampler
        // slots it leaves unbound.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, 1,
            null, 0.0f, 1000.0f, "upscale", 0.0f));
    }

    /// <summary>
    /// True when every kernel of the pass compiles to the device's shader target.
    /// </summary>
    public static bool RunsOn(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Same eight module and variant pairs the constructor builds, with the reject variant
        // chosen by the same helper, so a true result matches what construction will request.
        ReadOnlySpan<(ShaderModuleId Id, ShaderVariant Variant)> ids =
        [
            (ShaderModuleId.UpscaleDilateVelocity, default(ShaderVariant)),
            (ShaderModuleId.UpscaleDecimate, default(ShaderVariant)),
            (ShaderModuleId.UpscaleThin, default(ShaderVariant)),
            (ShaderModuleId.UpscaleReject, RejectShadingVariantFor(device)),
            (ShaderModuleId.UpscaleRejectDilate, default(ShaderVariant)),
            (ShaderModuleId.UpscaleSpatial, default(ShaderVariant)),
            (ShaderModuleId.UpscaleUpdate, default(ShaderVariant)),
            (ShaderModuleId.UpscaleResolve, default(ShaderVariant)),
        ];
        // The span is copied to an array because LINQ cannot run over a span; All stops at the
        // first kernel that does not compile.
        return ids.ToArray().All(entry => ShaderCatalog.Compiles(entry.Id, entry.Variant, device.ShaderTarget));
    }

    static ShaderVariant RejectShadingVariantFor(IRhiDevice device)
    {
        // A negative storage limit is clamped to zero before the cast, so it cannot wrap to a huge
        // unsigned value; the predicate lets Select consider only variants that compile for this
        // device's shader target.
        return UpscaleRejectShadingVariants.Select(
            (uint)Math.Max(0, device.Limits.MaxComputeWorkgroupStorageBytes),
            variant => ShaderCatalog.Compiles(ShaderModuleId.UpscaleReject, variant, device.ShaderTarget)).Variant;
    }

    /// <summary>Records the eight kernels into <paramref name="encoder"/> and clears the closest-occluder counter first.</summary>
    public void Record(
        IRhiCommandEncoder encoder,
        SceneTargetSet targets,
        in TemporalFrameState state,
        in TemporalResolveSettings settings,
        int frameInFlight,
        RhiTimestampWrites? timestamps = null,
        Func<string, RhiTimestampWrites?>? timeStep = null)
    {
        // frameInFlight selects the constant-buffer slot written by every step, so it should be
        // one of the framesInFlight slots allocated in the constructor.
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(targets);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Cleared before any kernel runs so the two early steps that bind this buffer as uOccluder
        // start each frame from an empty buffer.
        encoder.ClearBuffer(targets.ClosestOccluder);
        // With a per-step callback, each kernel gets its own compute pass named after its label,
        // with whatever timestamp writes the callback returns for that label, possibly none; the
        // timestamps argument is then unused.
        if (timeStep is not null)
        {
            for (var step = 0; step < StepLabels.Length; step++)
            {
                var label = StepLabels[step];
                // The using declaration ends each pass before the loop begins the next one.
                using var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(timeStep(label), label));
                RecordStep(step, pass, targets, state, settings, frameInFlight);
            }

            // Returning here keeps the single combined pass below from being recorded as well.
            return;
        }
        // Without a callback, all eight kernels share one pass named "upscale", and any timestamps
        // passed in bracket the whole upscale.
        using var syntheticPass = encoder.BeginComputePass(new RhiComputePassDescriptor(timestamps, "upscale"));
        // Order matters: later steps bind targets that earlier steps also bind, such as
        // ShadingRejection, first bound in step 3 and then in steps 4 to 7.
        for (var step = 0; step < StepLabels.Length; step++)
        {
            RecordStep(step, syntheticPass, targets, state, settings, frameInFlight);
        }
    }

    void RecordStep(
        int step,
        IRhiComputePassEncoder pass,
        SceneTargetSet targets,
        in TemporalFrameState state,
        in TemporalResolveSettings settings,
        int frame)
    {
        // Render-resolution size of the scene targets; only the final step also receives the
        // output size.
        var width = targets.Width;
        var height = targets.Height;
        switch (step)
        {
            case 0: DilateVelocity(pass, targets, state, frame, width, height); break;
            case 1: DecimateHistory(pass, targets, state, frame, width, height); break;
            case 2: ThinGeometry(pass, targets, state, settings, frame, width, height); break;
            case 3: RejectShading(pass, targets, state, settings, frame, width, height); break;
            case 4: DilateRejection(pass, targets, state, frame, width, height); break;
            case 5: SpatialAntiAliasing(pass, targets, state, settings, frame, width, height); break;
            case 6: UpdateHistory(pass, targets, state, settings, frame, width, height); break;
            // Any index past 6 lands here, so step 7 is history resolve.
            default: ResolveHistory(pass, targets, settings, frame, width, height, targets.OutputWidth, targets.OutputHeight); break;
        }
    }

    public void Dispose()
    {
        // Repeated calls are harmless; the flag is set before releasing so Record rejects use
        // afterwards.
        if (_disposed) return;
        _disposed = true;
        // Eight passes, seven parameter blocks and the sampler: sixteen objects, released in the
        // order listed.
        ReadOnlySpan<IDisposable> disposables =
        [
            _dilateVelocity,
            _decimateHistory,
            _thinGeometry,
            _rejectShading,
            _rejectionDilate,
            _spatialAntiAliasing,
            _updateHistory,
            _resolveHistory,
            _reprojection,
            _thin,
            _shading,
            _dilate,
            _spatial,
            _update,
            _resolve,
            _sampler,
        ];
        foreach (var disposable in disposables)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Converts a float count to bytes, for example 12 floats to 48 bytes, before sizing each
    /// per-frame slot.
    /// </summary>
    static ComputeParameters Block(IRhiDevice device, int floats, int framesInFlight, string label) =>
        new(device, floats * sizeof(float), framesInFlight, label);

    void DilateVelocity(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, int frame, int width, int height)
    {
        // Fifty-two floats, matching the _reprojection block size.
        Span<float> p = stackalloc float[52];
        TemporalParameters.WriteReprojection(p, state);
        _dilateVelocity.Bind("uDepth", targets.View(SceneTargetId.Depth));
        _dilateVelocity.Bind("uVelocity", targets.View(SceneTargetId.Velocity));
        _dilateVelocity.Bind("uDilatedVelocity", targets.View(SceneTargetId.DilatedVelocity));
        _dilateVelocity.Bind("uClosestDepth", targets.View(SceneTargetId.ClosestDepth));
        _dilateVelocity.Bind("uOccluder", targets.ClosestOccluder);
        // Write stores the floats in this frame's slot, and its result is bound as the shader's
        // "p" constants.
        _dilateVelocity.Bind("p", _reprojection.Write<float>(frame, p));
        _dilateVelocity.BindRemainingSamplers(_sampler);
        _dilateVelocity.Dispatch(pass, width, height);
    }

    void DecimateHistory(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, int frame, int width, int height)
    {
        // Reuses the reprojection layout and block from velocity dilation with the same frame
        // slot.
        Span<float> p = stackalloc float[52];
        TemporalParameters.WriteReprojection(p, state);
        _decimateHistory.Bind("uDepth", targets.View(SceneTargetId.Depth));
        _decimateHistory.Bind("uDilatedVelocity", targets.View(SceneTargetId.DilatedVelocity));
        // PreviousView reads the prior frame's depth target rather than the current one.
        _decimateHistory.Bind("uPrevDepth", targets.PreviousView(SceneTargetId.PreviousDepth));
        _decimateHistory.Bind("uRejection", targets.View(SceneTargetId.HistoryRejection));
        _decimateHistory.Bind("uOccluder", targets.ClosestOccluder);
        _decimateHistory.Bind("p", _reprojection.Write<float>(frame, p));
        _decimateHistory.BindRemainingSamplers(_sampler);
        _decimateHistory.Dispatch(pass, width, height);
    }

    void ThinGeometry(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, in TemporalResolveSettings settings, int frame, int width, int height)
    {
        Span<float> p = stackalloc float[12];
        // Both flags are true because this step binds a rejection target and the dilated velocity.
        TemporalParameters.WriteThinGeometry(p, state, settings, hasRejection: true, hasVelocity: true);
        _thinGeometry.Bind("uDepth", targets.View(SceneTargetId.Depth));
        _thinGeometry.Bind("uRejection", targets.View(SceneTargetId.HistoryRejection));
        _thinGeometry.Bind("uRelaxed", targets.View(SceneTargetId.ThinRelaxedRejection));
        // The shader's "uVelocity" is bound to the dilated velocity, not the raw velocity target.
        _thinGeometry.Bind("uVelocity", targets.View(SceneTargetId.DilatedVelocity));
        _thinGeometry.Bind("p", _thin.Write<float>(frame, p));
        _thinGeometry.BindRemainingSamplers(_sampler);
        _thinGeometry.Dispatch(pass, width, height);
    }

    void RejectShading(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, in TemporalResolveSettings settings, int frame, int width, int height)
    {
        Span<float> p = stackalloc float[8];
        // hasParallax is true because HistoryRejection is bound below as uParallaxRejection.
        TemporalParameters.WriteRejectShading(p, state, settings, hasParallax: true);
        _rejectShading.Bind("uCurrent", targets.View(SceneTargetId.Lit));
        _rejectShading.Bind("uDilatedVelocity", targets.View(SceneTargetId.DilatedVelocity));
        // Compares the current guide target with the previous frame's guide.
        _rejectShading.Bind("uPrevGuide", targets.PreviousView(SceneTargetId.Guide));
        _rejectShading.Bind("uParallaxRejection", targets.View(SceneTargetId.HistoryRejection));
        _rejectShading.Bind("uRejection", targets.View(SceneTargetId.ShadingRejection));
        _rejectShading.Bind("uGuide", targets.View(SceneTargetId.Guide));
        _rejectShading.Bind("uThinGeometry", targets.View(SceneTargetId.ThinRelaxedRejection));
        _rejectShading.Bind("p", _shading.Write<float>(frame, p));
        _rejectShading.BindRemainingSamplers(_sampler);
        _rejectShading.Dispatch(pass, width, height);
    }

    void DilateRejection(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, int frame, int width, int height)
    {
        Span<float> p = stackalloc float[4];
        // The constants carry the frame state's size, while the dispatch below uses the scene
        // targets' size.
        TemporalParameters.WriteSize(p, state.Width, state.Height);
        _rejectionDilate.Bind("uRejection", targets.View(SceneTargetId.ShadingRejection));
        _rejectionDilate.Bind("uBlend", targets.View(SceneTargetId.RejectionBlend));
        _rejectionDilate.Bind("p", _dilate.Write<float>(frame, p));
        _rejectionDilate.BindRemainingSamplers(_sampler);
        _rejectionDilate.Dispatch(pass, width, height);
    }

    void SpatialAntiAliasing(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, in TemporalResolveSettings settings, int frame, int width, int height)
    {
        Span<float> p = stackalloc float[8];
        // hasRejection is true because ShadingRejection is bound as uRejection.
        TemporalParameters.WriteSpatialAntiAliasing(p, state, settings, hasRejection: true);
        _spatialAntiAliasing.Bind("uInput", targets.View(SceneTargetId.Lit));
        _spatialAntiAliasing.Bind("uRejection", targets.View(SceneTargetId.ShadingRejection));
        _spatialAntiAliasing.Bind("uOffset", targets.View(SceneTargetId.SpatialAntiAliasing));
        _spatialAntiAliasing.Bind("p", _spatial.Write<float>(frame, p));
        _spatialAntiAliasing.BindRemainingSamplers(_sampler);
        _spatialAntiAliasing.Dispatch(pass, width, height);
    }

    void UpdateHistory(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalFrameState state, in TemporalResolveSettings settings, int frame, int width, int height)
    {
        Span<float> p = stackalloc float[20];
        // The output size goes into the constants even though this step dispatches at history
        // resolution; TemporalHistoryInputs.All matches the full set of inputs bound below.
        TemporalParameters.WriteUpdateHistory(p, state, settings, targets.OutputWidth, targets.OutputHeight, TemporalHistoryInputs.All);
        _updateHistory.Bind("uCurrent", targets.View(SceneTargetId.Lit));
        _updateHistory.Bind("uVelocity", targets.View(SceneTargetId.DilatedVelocity));
        // Previous-frame history is read through PreviousView while the current history targets
        // are bound for this frame's results.
        _updateHistory.Bind("uPrevHistoryColour", targets.PreviousView(SceneTargetId.ResolveHistoryColour));
        _updateHistory.Bind("uPrevHistoryMetadata", targets.PreviousView(SceneTargetId.ResolveHistoryMetadata));
        _updateHistory.Bind("uHistoryColour", targets.View(SceneTargetId.ResolveHistoryColour));
        _updateHistory.Bind("uHistoryMetadata", targets.View(SceneTargetId.ResolveHistoryMetadata));
        _updateHistory.Bind("uHistoryRejection", targets.View(SceneTargetId.ThinRelaxedRejection));
        _updateHistory.Bind("uSpatialAa", targets.View(SceneTargetId.SpatialAntiAliasing));
        _updateHistory.Bind("uShadingRejection", targets.View(SceneTargetId.ShadingRejection));
        _updateHistory.Bind("uRejectionBlend", targets.View(SceneTargetId.RejectionBlend));
        _updateHistory.Bind("uDepth", targets.View(SceneTargetId.Depth));
        _updateHistory.Bind("p", _update.Write<float>(frame, p));
        _updateHistory.BindRemainingSamplers(_sampler);
        // Dispatch size is render size times the history scale: 960 by 540 with a scale of 2 gives
        // 1920 by 1080.
        _updateHistory.Dispatch(pass, width * settings.EffectiveHistoryScale, height * settings.EffectiveHistoryScale);
    }

    void ResolveHistory(IRhiComputePassEncoder pass, SceneTargetSet targets, in TemporalResolveSettings settings, int frame, int width, int height, int outputWidth, int outputHeight)
    {
        Span<float> p = stackalloc float[16];
        // History size is derived exactly as in UpdateHistory, so both steps agree on the history
        // extent; 1280 by 720 at scale 2 gives 2560 by 1440.
        TemporalParameters.WriteResolveHistory(
            p,
            settings,
            width * settings.EffectiveHistoryScale,
            height * settings.EffectiveHistoryScale,
            outputWidth,
            outputHeight);
        _resolveHistory.Bind("uHistoryColour", targets.View(SceneTargetId.ResolveHistoryColour));
        _resolveHistory.Bind("uOutput", targets.View(SceneTargetId.ResolveOutput));
        _resolveHistory.Bind("uVelocity", targets.View(SceneTargetId.DilatedVelocity));
        _resolveHistory.Bind("uParallax", targets.View(SceneTargetId.HistoryRejection));
        _resolveHistory.Bind("uShading", targets.View(SceneTargetId.ShadingRejection));
        _resolveHistory.Bind("uHistoryMetadata", targets.View(SceneTargetId.ResolveHistoryMetadata));
        _resolveHistory.Bind("p", _resolve.Write<float>(frame, p));
        _resolveHistory.BindRemainingSamplers(_sampler);
        // Dispatches at output resolution, for example 1920 by 1080, independent of the history
        // size written above.
        _resolveHistory.Dispatch(pass, outputWidth, outputHeight);
    }
}
