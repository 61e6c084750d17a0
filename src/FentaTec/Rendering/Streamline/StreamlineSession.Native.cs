using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Streamline;

/// <summary>
/// The session's calls into the features: support, latency, constants, tags, options, evaluation
/// and release. Each goes through a command the runtime bound only for a supported feature, so a
/// feature the adapter lacks reaches nothing.
/// </summary>
internal sealed partial class StreamlineSession
{
    /// <summary>
    /// Whether a renderer feature runs here: requested of the runtime, supported by the adapter,
    /// and with its commands bound.
    /// </summary>
    private unsafe RhiStreamlineSupport Query(RhiStreamlineFeature feature)
    {
        uint native = Feature(feature);
        if (!_runtime.Features.Contains(native))
        {
            return new RhiStreamlineSupport(false, $"{StreamlineRuntime.Describe(native)} was not requested");
        }

        SlAdapterInfo adapter = _adapter.Adapter;
        SlResult result = _runtime.IsFeatureSupported(native, ref adapter);
        if (result != SlResult.Ok)
        {
            return new RhiStreamlineSupport(false, StreamlineRuntime.Describe(result));
        }

        bool bound = feature switch
        {
            RhiStreamlineFeature.SuperResolution => _api.DlssSetOptions != null,
            RhiStreamlineFeature.RayReconstruction => _api.DlssdSetOptions != null,
            RhiStreamlineFeature.FrameGeneration => _api.DlssgSetOptions != null,
            RhiStreamlineFeature.LowLatency => _api.ReflexSetOptions != null,
            RhiStreamlineFeature.LatencyMarkers => _api.PclSetMarker != null,
            _ => false,
        };
        return bound
            ? new RhiStreamlineSupport(true, string.Empty)
            : new RhiStreamlineSupport(false, $"the interposer offers no {StreamlineRuntime.Describe(native)} commands");
    }

    /// <summary>Sends a PC Latency marker for the open frame; without one, or without PCL, nothing.</summary>
    private unsafe void MarkNative(SlPclMarker marker)
    {
        if (_api.PclSetMarker == null || !_runtime.FrameOpen)
        {
            return;
        }

        Report(_api.PclSetMarker(marker, _runtime.CurrentFrame), "slPCLSetMarker");
    }

    public unsafe void Sleep()
    {
        if (_api.ReflexSleep == null || !_runtime.FrameOpen)
        {
            return;
        }

        Report(_api.ReflexSleep(_runtime.CurrentFrame), "slReflexSleep");
    }

    /// <summary>Sends the low-latency mode and frame limit, unless they are the ones last sent.</summary>
    public unsafe void SetLatencyOptions(RhiLowLatencyMode mode, int frameLimitMicroseconds)
    {
        if (_api.ReflexSetOptions == null || _latency == (mode, frameLimitMicroseconds))
        {
            return;
        }

        SlReflexOptions options = SlReflexOptions.Create();
        options.Mode = mode switch
        {
            RhiLowLatencyMode.On => SlReflexMode.LowLatency,
            RhiLowLatencyMode.Boost => SlReflexMode.LowLatencyWithBoost,
            _ => SlReflexMode.Off,
        };
        options.FrameLimitUs = (uint)Math.Max(0, frameLimitMicroseconds);
        if (Report(_api.ReflexSetOptions(&options), "slReflexSetOptions"))
        {
            _latency = (mode, frameLimitMicroseconds);
        }
    }

    /// <summary>What Reflex reports; all false when it is missing or the query fails.</summary>
    public unsafe RhiLatencyState LatencyState()
    {
        if (_api.ReflexGetState == null)
        {
            return default;
        }

        SlReflexState state = SlReflexState.Create();
        if (!Report(_api.ReflexGetState(&state), "slReflexGetState"))
        {
            return default;
        }

        return new RhiLatencyState(
            state.LowLatencyAvailable != 0,
            state.LatencyReportAvailable != 0,
            state.FlashIndicatorDriverControlled != 0);
    }

    /// <summary>The camera block of the open frame, for one viewport.</summary>
    public unsafe void SetConstants(int viewport, in RhiStreamlineConstants constants)
    {
        if (!_runtime.FrameOpen)
        {
            return;
        }

        SlConstants native = SlConstants.Create();
        Copy(constants.CameraViewToClip, ref native.CameraViewToClip);
        Copy(constants.ClipToCameraView, ref native.ClipToCameraView);
        // No lens distortion: clip and lens clip are the same space.
        Copy(System.Numerics.Matrix4x4.Identity, ref native.ClipToLensClip);
        Copy(constants.ClipToPrevClip, ref native.ClipToPrevClip);
        Copy(constants.PrevClipToClip, ref native.PrevClipToClip);
        native.JitterOffset = new SlFloat2(constants.Jitter.X, constants.Jitter.Y);
        native.MvecScale = new SlFloat2(constants.MotionVectorScale.X, constants.MotionVectorScale.Y);
        native.CameraPos = Float3(constants.CameraPosition);
        native.CameraUp = Float3(constants.CameraUp);
        native.CameraRight = Float3(constants.CameraRight);
        native.CameraFwd = Float3(constants.CameraForward);
        native.CameraNear = constants.Near;
        native.CameraFar = constants.Far;
        native.CameraFov = constants.VerticalFieldOfView;
        native.CameraAspectRatio = constants.AspectRatio;
        native.DepthInverted = Bool(constants.DepthInverted);
        native.CameraMotionIncluded = Bool(constants.CameraMotionIncluded);
        native.MotionVectors3D = SlBoolean.False;
        native.Reset = Bool(constants.Reset);
        native.MotionVectorsJittered = Bool(constants.MotionVectorsJittered);

        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        Report(_runtime.Api.SetConstants(&native, _runtime.CurrentFrame, &handle), "slSetConstants");
    }

    /// <summary>
    /// Tags the open frame's resources for a viewport, each brought into the state the SDK reads;
    /// those kept until present are remembered for <see cref="PrepareForPresent"/>.
    /// </summary>
    public unsafe void Tag(int viewport, ReadOnlySpan<RhiStreamlineTag> tags, IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        if (tags.IsEmpty || !_runtime.FrameOpen)
        {
            return;
        }

        var resources = new SlResource[tags.Length];
        var native = new SlResourceTag[tags.Length];
        fixed (SlResource* resource = resources)
        fixed (SlResourceTag* tag = native)
        {
            for (int i = 0; i < tags.Length; i++)
            {
                RhiStreamlineTag source = tags[i];
                SlResourceLifecycle lifecycle = Lifecycle(source.Lifecycle);
                // A tag without a texture withdraws that buffer from the frame.
                nint pointer = 0;
                if (source.Texture is not null)
                {
                    resources[i] = _adapter.PrepareTag(source.Texture, encoder);
                    pointer = (nint)(resource + i);
                    if (lifecycle == SlResourceLifecycle.ValidUntilPresent)
                    {
                        _untilPresent.Add(source.Texture);
                    }
                }

                native[i] = SlResourceTag.For(pointer, BufferType(source.Buffer), lifecycle);
                if (source.Width > 0 && source.Height > 0)
                {
                    native[i].Extent = new SlExtent { Width = (uint)source.Width, Height = (uint)source.Height };
                }
            }

            SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
            Report(
                _runtime.Api.SetTagForFrame(_runtime.CurrentFrame, &handle, tag, (uint)tags.Length, _adapter.CommandList(encoder)),
                "slSetTagForFrame");
        }
    }

    /// <summary>
    /// The render size the upscaler wants for an output size and mode; false for other features,
    /// for Off, or when the query fails.
    /// </summary>
    public unsafe bool TryGetRenderSize(RhiStreamlineFeature feature, RhiDlssMode mode, int outputWidth, int outputHeight, out RhiDlssRenderSize size)
    {
        size = default;
        if (mode == RhiDlssMode.Off || outputWidth <= 0 || outputHeight <= 0)
        {
            return false;
        }

        if (feature == RhiStreamlineFeature.SuperResolution && _api.DlssGetOptimalSettings != null)
        {
            SlDlssOptions options = SlDlssOptions.Create();
            options.Mode = Mode(mode);
            options.OutputWidth = (uint)outputWidth;
            options.OutputHeight = (uint)outputHeight;
            SlDlssOptimalSettings settings = SlDlssOptimalSettings.Create();
            if (!Report(_api.DlssGetOptimalSettings(&options, &settings), "slDLSSGetOptimalSettings"))
            {
                return false;
            }

            size = new RhiDlssRenderSize((int)settings.OptimalRenderWidth, (int)settings.OptimalRenderHeight);
        }
        else if (feature == RhiStreamlineFeature.RayReconstruction && _api.DlssdGetOptimalSettings != null)
        {
            SlDlssDOptions options = SlDlssDOptions.Create();
            options.Mode = Mode(mode);
            options.OutputWidth = (uint)outputWidth;
            options.OutputHeight = (uint)outputHeight;
            SlDlssDOptimalSettings settings = SlDlssDOptimalSettings.Create();
            if (!Report(_api.DlssdGetOptimalSettings(&options, &settings), "slDLSSDGetOptimalSettings"))
            {
                return false;
            }

            size = new RhiDlssRenderSize((int)settings.OptimalRenderWidth, (int)settings.OptimalRenderHeight);
        }
        else
        {
            return false;
        }

        return size.Width > 0 && size.Height > 0;
    }

    /// <summary>Sends the upscaler's mode and output size for a viewport, unless unchanged.</summary>
    public unsafe void SetSuperResolutionOptions(int viewport, RhiDlssMode mode, int outputWidth, int outputHeight)
    {
        if (_api.DlssSetOptions == null
            || (_superResolution.TryGetValue(viewport, out var sent) && sent == (mode, outputWidth, outputHeight)))
        {
            return;
        }

        SlDlssOptions options = SlDlssOptions.Create();
        options.Mode = Mode(mode);
        options.OutputWidth = (uint)outputWidth;
        options.OutputHeight = (uint)outputHeight;
        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        if (Report(_api.DlssSetOptions(&handle, &options), "slDLSSSetOptions"))
        {
            _superResolution[viewport] = (mode, outputWidth, outputHeight);
        }
    }

    /// <summary>Sends ray reconstruction's mode, output size and this frame's view matrices.</summary>
    public unsafe void SetRayReconstructionOptions(
        int viewport,
        RhiDlssMode mode,
        int outputWidth,
        int outputHeight,
        in System.Numerics.Matrix4x4 worldToCameraView,
        in System.Numerics.Matrix4x4 cameraViewToWorld)
    {
        if (_api.DlssdSetOptions == null)
        {
            return;
        }

        SlDlssDOptions options = SlDlssDOptions.Create();
        options.Mode = Mode(mode);
        options.OutputWidth = (uint)outputWidth;
        options.OutputHeight = (uint)outputHeight;
        Copy(in worldToCameraView, ref options.WorldToCameraView);
        Copy(in cameraViewToWorld, ref options.CameraViewToWorld);
        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        Report(_api.DlssdSetOptions(&handle, &options), "slDLSSDSetOptions");
    }

    /// <summary>Sends frame generation's options for a viewport, unless they are the ones last sent.</summary>
    public unsafe void SetFrameGenerationOptions(int viewport, in RhiFrameGenerationOptions options)
    {
        if (_api.DlssgSetOptions == null || !FrameGenerationLoaded
            || (_frameGeneration.TryGetValue(viewport, out RhiFrameGenerationOptions sent) && sent == options))
        {
            return;
        }

        SlDlssGOptions native = SlDlssGOptions.Create();
        native.Mode = options.Enabled ? SlDlssGMode.On : SlDlssGMode.Off;
        native.NumFramesToGenerate = (uint)Math.Max(1, options.FramesToGenerate);
        native.EnableUserInterfaceRecomposition = Bool(options.UserInterfaceRecomposition);
        native.QueueParallelismMode = options.BlockNoClientQueues
            ? SlDlssGQueueParallelismMode.BlockNoClientQueues
            : SlDlssGQueueParallelismMode.BlockPresentingClientQueue;
        // Motion vectors and depth come at the render size; zero leaves the SDK to take them at
        // the output size.
        if (options.RenderWidth > 0 && options.RenderHeight > 0)
        {
            native.MvecDepthWidth = (uint)options.RenderWidth;
            native.MvecDepthHeight = (uint)options.RenderHeight;
        }

        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        if (Report(_api.DlssgSetOptions(&handle, &native), "slDLSSGSetOptions"))
        {
            _frameGeneration[viewport] = options;
        }
    }

    /// <summary>
    /// What frame generation reports for a viewport. Where presenting does not block the client
    /// queues, the frame waits on the fence that says the SDK is done with this frame's inputs.
    /// </summary>
    public unsafe RhiFrameGenerationState FrameGenerationState(int viewport)
    {
        if (_api.DlssgGetState == null || !FrameGenerationLoaded)
        {
            return new RhiFrameGenerationState(false, "frame generation is not loaded", 0, 0, 0, false);
        }

        SlDlssGState state = SlDlssGState.Create();
        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        SlResult result = _api.DlssgGetState(&handle, &state, null);
        if (!Report(result, "slDLSSGGetState"))
        {
            return new RhiFrameGenerationState(false, StreamlineRuntime.Describe(result), 0, 0, 0, false);
        }

        if (state.InputsProcessingCompletionFence != 0
            && _frameGeneration.TryGetValue(viewport, out RhiFrameGenerationOptions options) && options.BlockNoClientQueues)
        {
            _adapter.AddFrameWait(state.InputsProcessingCompletionFence, state.LastPresentInputsProcessingCompletionFenceValue);
        }

        return new RhiFrameGenerationState(
            state.Status == SlDlssGStatus.Ok,
            state.Status == SlDlssGStatus.Ok ? "ok" : state.Status.ToString(),
            (int)state.MinWidthOrHeight,
            (int)state.NumFramesToGenerateMax,
            (int)state.NumFramesActuallyPresented,
            state.IsVsyncSupportAvailable == SlBoolean.True);
    }

    /// <summary>
    /// Runs a feature for a viewport into the encoder, fenced by barriers on both sides because the
    /// SDK records work the device does not track.
    /// </summary>
    public bool Evaluate(RhiStreamlineFeature feature, int viewport, IRhiCommandEncoder encoder, out string? failure)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        RhiStreamlineSupport support = Support(feature);
        if (!support.Supported)
        {
            failure = support.Reason;
            return false;
        }

        if (!_runtime.FrameOpen)
        {
            failure = "no frame is open";
            return false;
        }

        uint native = Feature(feature);
        string label = StreamlineRuntime.Describe(native);
        _adapter.ExternalBarrier(encoder, $"before {label}");
        SlResult result = EvaluateNative(native, viewport, _adapter.CommandList(encoder));
        _adapter.ExternalBarrier(encoder, $"after {label}");

        failure = result == SlResult.Ok ? null : StreamlineRuntime.Describe(result);
        return Report(result, "slEvaluateFeature");
    }

    private unsafe SlResult EvaluateNative(uint feature, int viewport, nint commandList)
    {
        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        nint input = (nint)(&handle);
        return _runtime.Api.EvaluateFeature(feature, _runtime.CurrentFrame, &input, 1, commandList);
    }

    /// <summary>
    /// Frees what a feature holds for a viewport once the device is idle; the options sent for it
    /// are forgotten, so the next use sends them again.
    /// </summary>
    public unsafe void FreeResources(RhiStreamlineFeature feature, int viewport)
    {
        if (!Support(feature).Supported)
        {
            return;
        }

        _adapter.WaitIdle();
        SlViewportHandle handle = SlViewportHandle.For((uint)viewport);
        Report(_runtime.Api.FreeResources(Feature(feature), &handle), "slFreeResources");
        if (feature == RhiStreamlineFeature.SuperResolution)
        {
            _superResolution.Remove(viewport);
        }
        else if (feature == RhiStreamlineFeature.FrameGeneration)
        {
            _frameGeneration.Remove(viewport);
        }
    }

    /// <summary>
    /// Frees what the upscaler and frame generation hold for the viewports they were set up for.
    /// The runtime is shut down separately, after the session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (int viewport in _superResolution.Keys.ToArray())
        {
            FreeResources(RhiStreamlineFeature.SuperResolution, viewport);
        }

        foreach (int viewport in _frameGeneration.Keys.ToArray())
        {
            FreeResources(RhiStreamlineFeature.FrameGeneration, viewport);
        }

        _untilPresent.Clear();
    }
}
