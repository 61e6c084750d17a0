/*
 * Traces the sun's shadow per pixel and steadies it over time with three compute passes that share
 * one set of screen-sized textures. Ensure sizes a raw trace texture, a mask and two history
 * textures, ClearNew clears freshly made histories on an encoder, and Record dispatches trace,
 * accumulate and denoise in that order. The trace writes the raw texture. The accumulation blends
 * it with the history written on the previous frame and writes into the other history. The denoise
 * filters that history into the mask. _current and _hasHistory carry the ping-pong state from one
 * Record to the next, and Mask exposes whichever texture the latest Record ended with.
 */
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <param name="World">The level's world acceleration structure.</param>
/// <param name="RecordAddress">The device address the geometry records begin at.</param>
public readonly record struct TracedSunShadowFrame(
    IRhiAccelerationStructure? World,
    IRhiTextureView? CutoutMasks,
    ulong RecordAddress,
    Vector3f CameraPosition,
    Vector3f SunDirection,
    float SunAngleDegrees,
    float FrameIndex,
    float AccumulationFrames,
    bool Raw = false);

/// <summary>The sun's shadow, traced.</summary>
/// <remarks>
/// Two buffers ping-pong, because a denoiser cannot write where it reads. The raw
/// trace is denoised and then accumulated into the mask.
/// </remarks>
public sealed class TracedSunShadow : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly ComputePass _trace;
    private readonly ComputePass _denoise;
    private readonly ComputePass _accumulate;
    private readonly ComputeParameters _traceParameters;
    private readonly ComputeParameters _denoiseParameters;
    private readonly ComputeParameters _accumulateParameters;
    private readonly IRhiSampler _sampler;
    /// <summary>
    /// Two history targets: on each full frame one is read as the previous result and the other is
    /// written, and the two swap roles afterwards.
    /// </summary>
    private readonly IRhiTexture?[] _histories = new IRhiTexture?[2];

    private IRhiTexture? _raw;
    private IRhiTexture? _mask;
    private int _width;
    private int _height;
    /// <summary>
    /// Index of the history this frame's accumulation writes; the other slot holds the previous
    /// result. Starting at 0, the first frame reads slot 1 and writes slot 0, and the next reads 0
    /// and writes 1.
    /// </summary>
    private int _current;
    /// <summary>
    /// False until one full frame has accumulated, and again after Invalidate or a resize; it is
    /// passed into the accumulation block, so a history written before that point is not counted as
    /// valid.
    /// </summary>
    private bool _hasHistory;
    /// <summary>
    /// Set whenever Ensure creates textures; ClearNew resets it, so each new set is cleared once.
    /// </summary>
    private bool _clearPending;
    private bool _disposed;
    /// <summary>
    /// Whether the last Record stopped after the trace, which decides what Mask returns.
    /// </summary>
    private bool _rawLast;

    public TracedSunShadow(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);

        _device = device;
        _retired = retired;
        _trace = new ComputePass(device, ShaderModuleId.SunShadowTrace, "sunshadow.trace");
        _denoise = new ComputePass(device, ShaderModuleId.SunShadowDenoise, "sunshadow.denoise");
        _accumulate = new ComputePass(device, ShaderModuleId.SunShadowAccumulate, "sunshadow.accumulate");
        _traceParameters = new ComputeParameters(device, SunShadowParameters.TraceFloats * sizeof(float), framesInFlight,
            "sunshadow.trace");
        _denoiseParameters = new ComputeParameters(device, SunShadowParameters.DenoiseFloats * sizeof(float), framesInFlight,
            "sunshadow.denoise");
        _accumulateParameters = new ComputeParameters(device,
            SunShadowParameters.AccumulateFloats * sizeof(float), framesInFlight, "sunshadow.accumulate");

        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            LodMin: 0f, LodMax: 1000f, Label: "sunshadow"));
    }

    /// <summary>The mask, or <see langword="null"/> before the textures have been created.</summary>
    public IRhiTextureView? Mask => _rawLast ? _raw?.View : _mask?.View;

    /// <summary>
    /// Keeps the textures but makes the next accumulation treat the history as empty; the ping-pong
    /// index is left as it is.
    /// </summary>
    public void Invalidate() => _hasHistory = false;

    public void Ensure(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The same size with textures already present needs no work; any size change, including
        // the first call, replaces every texture.
        if (_mask is not null && width == _width && height == _height)
            return;

        // Old textures go to the retired list instead of being disposed here, and history is
        // dropped because the new textures hold nothing usable.
        Release();

        // Set before any texture is made, because Create reads _width and _height.
        _width = width;
        _height = height;

        _raw = Create(RhiTextureFormat.R16Float,
            RhiTextureUsage.Storage | RhiTextureUsage.Sampled, "sunshadow.raw");
        _mask = Create(RhiTextureFormat.R8Unorm,
            RhiTextureUsage.Storage | RhiTextureUsage.Sampled, "sunshadow.mask");
        // The histories also carry RenderTarget usage because ClearNew clears them through a
        // render pass.
        for (var i = 0; i < _histories.Length; i++)
            _histories[i] = Create(RhiTextureFormat.Rgba16Float,
                RhiTextureUsage.Storage | RhiTextureUsage.Sampled | RhiTextureUsage.RenderTarget,
                $"sunshadow.history.{i}");

        _clearPending = true;
    }

    /// <summary>
    /// Clears the histories once the buffers are new.
    /// </summary>
    /// <remarks>A fresh texture's contents are undefined, and the accumulation's first
    /// read is of the buffer its own output would otherwise be the pair.</remarks>
    public void ClearNew(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        // Nothing is done unless Ensure made new textures since the last clear; only the two
        // histories are cleared, not the raw texture or the mask.
        if (!_clearPending)
            return;

        foreach (var history in _histories)
        {
            if (history is null)
                continue;
            // An empty render pass whose Clear load op and Store op set the attachment to
            // transparent, with no draws needed.
            using var pass = encoder.BeginRenderPass(
                new RhiRenderPassDescriptor([
                    new RhiColorAttachment(history.View, RhiLoadOp.Clear, RhiStoreOp.Store,
                        RhiClearColor.Transparent)
                ], Label: "sunshadow.clear"));
            pass.EndPass();
        }

        _clearPending = false;
    }

    /// <summary>
    /// Records one frame's sun shadow: the trace into the raw mask, its accumulation against the
    /// previous frame's history, and the denoise into the mask shading samples. A raw frame stops
    /// after the trace and exposes the raw mask.
    /// </summary>
    /// <param name="velocity">This frame's motion, or null when none was published; the
    /// accumulation then reprojects from the camera alone.</param>
    public void Record(IRhiComputePassEncoder pass, int frameInFlight, IRhiTextureView depth, IRhiTextureView normal,
        TracedSunShadowFrame frame, in TemporalFrameState state, IRhiTextureView? velocity)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(depth);
        ArgumentNullException.ThrowIfNull(normal);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Before Ensure has run, nothing is dispatched and Mask keeps returning what it did
        // before.
        if (_raw is null || _mask is null || _histories[0] is null || _histories[1] is null)
            return;

        Span<float> trace = stackalloc float[SunShadowParameters.TraceFloats];
        SunShadowParameters.WriteTrace(trace, _width, _height, state.ViewToWorld, frame.CameraPosition,
            frame.SunDirection, state.Unprojection, frame.SunAngleDegrees, frame.FrameIndex, frame.RecordAddress,
            state.JitterX, state.JitterY, frame.Raw);
        // The scene and cutout masks are optional: each is bound only when it is supplied and the
        // trace program declares that slot.
        if (frame.World is { } world && _trace.Declares("uScene"))
            _trace.Bind("uScene", world);
        if (frame.CutoutMasks is { } masks && _trace.Declares("uCutoutMasks"))
            _trace.Bind("uCutoutMasks", masks, _sampler);
        _trace.Bind("uDepth", depth);
        _trace.Bind("uNormal", normal);
        _trace.Bind("uTarget", _raw.View);
        // The block goes to the buffer owned by this frame in flight, so a block still used by an
        // earlier frame is not overwritten.
        _trace.Bind("p", _traceParameters.Write<float>(frameInFlight, trace));
        // Any sampler slot not bound above gets the shared linear, clamp-to-edge sampler.
        _trace.BindRemainingSamplers(_sampler);
        _trace.Dispatch(pass, _width, _height);

        // Set before the early return so Mask follows the latest frame; a raw frame leaves
        // _current and _hasHistory unchanged, so the next full frame reads the same history it
        // would have read anyway.
        _rawLast = frame.Raw;
        if (frame.Raw)
            return;

        // The accumulation reads the other history and writes this frame's.
        IRhiTexture previous = _histories[1 - _current]!, current = _histories[_current]!;
        Span<float> accumulate = stackalloc float[SunShadowParameters.AccumulateFloats];
        // _hasHistory goes in here, so after Invalidate or a resize the accumulation is told the
        // previous history is not valid.
        SunShadowParameters.WriteAccumulate(accumulate, in state, frame.AccumulationFrames, _hasHistory, velocity is not null);
        _accumulate.Bind("uCurrent", _raw.View, _sampler);
        _accumulate.Bind("uHistory", previous.View, _sampler);
        _accumulate.Bind("uDepth", depth);
        // Without motion the depth stands in; the block says the slot carries none.
        if (_accumulate.Declares("uVelocity"))
            _accumulate.Bind("uVelocity", velocity ?? depth);
        _accumulate.Bind("uTarget", current.View);
        _accumulate.Bind("p", _accumulateParameters.Write<float>(frameInFlight, accumulate));
        _accumulate.BindRemainingSamplers(_sampler);
        _accumulate.Dispatch(pass, _width, _height);

        Span<float> denoise = stackalloc float[SunShadowParameters.DenoiseFloats];
        SunShadowParameters.WriteDenoise(denoise, _width, _height, state.Unprojection, frame.SunAngleDegrees,
            frame.AccumulationFrames);
        // The denoise reads the history just written, not the raw trace, so its input is the
        // accumulated result.
        _denoise.Bind("uSource", current.View, _sampler);
        _denoise.Bind("uDepth", depth);
        _denoise.Bind("uNormal", normal);
        _denoise.Bind("uTarget", _mask.View);
        _denoise.Bind("p", _denoiseParameters.Write<float>(frameInFlight, denoise));
        _denoise.BindRemainingSamplers(_sampler);
        _denoise.Dispatch(pass, _width, _height);

        // Only now is there a history, and the swap makes this frame's output the next frame's
        // previous one.
        _hasHistory = true;
        _current = 1 - _current;
    }

    /// <summary>
    /// Disposes the textures directly instead of retiring them; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _raw?.Dispose();
        _mask?.Dispose();
        foreach (var history in _histories)
            history?.Dispose();
        _sampler.Dispose();
        _accumulateParameters.Dispose();
        _denoiseParameters.Dispose();
        _traceParameters.Dispose();
        _accumulate.Dispose();
        _denoise.Dispose();
        _trace.Dispose();
    }

    /// <summary>
    /// Every texture has one mip level at the current _width by _height.
    /// </summary>
    private IRhiTexture Create(RhiTextureFormat format, RhiTextureUsage usage, string label) =>
        _device.CreateTexture(new RhiTextureDescriptor(
            _width, _height, format, usage, MipLevelCount: 1, Label: label));

    private void Release()
    {
        // Gathers the raw texture, the mask and both histories; null slots, as before the first
        // Ensure, are skipped.
        IRhiTexture?[] allocations = [_raw, _mask, .. _histories];
        foreach (var texture in allocations)
            if (texture is not null)
                _retired.Retire(texture);

        _raw = null;
        _mask = null;
        // Emptying the history slots makes Record return early until Ensure recreates them.
        Array.Clear(_histories);
        _hasHistory = false;
    }
}
