using System;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>The deferred renderer's per-frame lamp-shadow resource.</summary>
/// <remarks>This resource owns the screen-space targets; <see cref="Invalidate" /> discards the
/// accumulated history, and retired targets go to <see cref="RetiredResources" />.</remarks>
public sealed class TracedLampShadow : IDisposable
{
    /// <summary>The distance field's footprint, in floats.</summary>
    public const int FieldFloats = 4504;

    public const int CoarseFloats = 15_360;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly int _framesInFlight;
    private ComputePass? _trace, _march;
    private ComputeParameters? _fieldParameters, _coarseParameters;
    private readonly float[] _noCoarse = new float[CoarseFloats];

    private readonly ComputePass _temporal, _spatial;

    private readonly ComputeParameters _traceParameters;
    private readonly ComputeParameters _temporalParameters;
    private readonly ComputeParameters _spatialParameters;
    private readonly IRhiSampler _sampler;
    private readonly IRhiTexture?[] _accumulated = new IRhiTexture[2]; // ping-pong
    private IRhiTexture? _raw, _filtered;
    private int _width, _height, _current;
    private bool _hasHistory, _clearPending, _disposed;
    private bool _rawLast;

    public TracedLampShadow(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        // Each ComputeParameters below is built with this count, one parameter copy per frame in
        // flight.
        _framesInFlight = framesInFlight;

        _temporal = new ComputePass(device, ShaderModuleId.LampShadowTemporal, "lampshadow.temporal", default, null);
        _spatial = new ComputePass(device, ShaderModuleId.LampShadowSpatial, "lampshadow.spatial", default, null);
        _traceParameters = new ComputeParameters(device, 10400, framesInFlight, "lampshadow.trace");
        _temporalParameters = new ComputeParameters(device, 224, framesInFlight, "lampshadow.temporal");
        _spatialParameters = new ComputeParameters(device, 112, framesInFlight, "lampshadow.spatial");

        // One sampler serves both filters; clamped addressing because UVs land at the boundary.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, Label: "lampshadow"));
    }

    /// <summary>The current filtered (or raw) view, for the renderer to bind;
    /// <c>null</c> before the first <see cref="Ensure" />.</summary>
    public IRhiTextureView? Filtered => _rawLast ? _raw?.View : _filtered?.View;

    /// <summary>
    /// Every target is allocated at this reduced size, so callers must map screen coordinates with
    /// the same function.
    /// </summary>
    public static int HalfOf(int width) => LampShadowParameters.TracedSize(width);

    /// <summary>Discards the history so the next trace frame restarts accumulation.</summary>
    public void Invalidate() => _hasHistory = false;

    /// <summary>
    /// Call each frame before tracing; targets are recreated only when the halved size changes.
    /// </summary>
    public void Ensure(int renderWidth, int renderHeight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int width = HalfOf(renderWidth), height = HalfOf(renderHeight);
        // Early out only when targets exist and the halved size is unchanged, so a resize whose
        // halved size is unchanged keeps the history.
        if (_filtered is not null && width == _width && height == _height)
            return;
        // The old targets are retired before the fields are overwritten, so nothing still
        // referenced by in-flight GPU work is lost; Release also drops the history, since new
        // targets hold none.
        Release();
        _width = width;
        _height = height;
        var usage = RhiTextureUsage.Sampled | RhiTextureUsage.Storage | RhiTextureUsage.RenderTarget;
        _raw = Create(RhiTextureFormat.Rgba16Float, usage, "lampshadow.raw");
        _filtered = Create(RhiTextureFormat.Rgba16Float, usage, "lampshadow.filtered");
        for (int i = 0; i < _accumulated.Length; i++)
            _accumulated[i] = Create(RhiTextureFormat.Rgba16Float, usage, $"lampshadow.accumulated.{i}");
        // New targets are cleared by ClearNew on the next encoder; until then they must not be
        // sampled.
        _clearPending = true;
    }

    /// <summary>Must run before the first sample read of each texture's lifetime: a new
    /// texture starts as garbage, and the lit pass reading it reads memory the tracer didn't write.</summary>
    public void ClearNew(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        if (!_clearPending)
            return;
        // Null entries are skipped below, so running this before any Ensure is harmless.
        IRhiTexture?[] textures = [_raw, _filtered, .. _accumulated];
        foreach (var texture in textures)
        {
            if (texture is null)
                continue;
            // Unshadowed: new targets never present garbage as shadow.
            using var pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
                [new RhiColorAttachment(texture.View, RhiLoadOp.Clear, RhiStoreOp.Store, Unshadowed)], Label: "lampshadow.clear"));
            pass.EndPass();
        }
        // Reset only after every clear pass is encoded, so each new set is cleared exactly once.
        _clearPending = false;
    }

    /// <summary>
    /// The red channel carries visibility, so 1 reads as fully lit until the tracer writes real
    /// values.
    /// </summary>
    private static readonly RhiClearColor Unshadowed = new(1f, 0f, 0f, 0f);

    /// <summary>
    /// Records one frame's lamp shadows: a trace against the world where the frame names one,
    /// otherwise a march through the occlusion field and the lamp maps, then the temporal
    /// accumulation and the spatial filter. A raw frame, or one that asks for no filtering, stops
    /// after the trace and exposes the raw result.
    /// </summary>
    /// <param name="pass">The pass every stage records into, or null when <paramref name="stage"/>
    /// opens one per stage.</param>
    /// <param name="stage">Opens a pass for the stage of the given label, for timing each on its own.</param>
    public void Record(IRhiComputePassEncoder? pass, int frameInFlight, IRhiTextureView depth, IRhiTextureView normal,
        in TracedLampFrame frame, in TemporalFrameState temporal, IRhiTextureView? velocity,
        Func<string, IRhiComputePassEncoder>? stage)
    {
        ArgumentNullException.ThrowIfNull(depth);
        ArgumentNullException.ThrowIfNull(normal);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pass is null && stage is null)
            throw new ArgumentException("Either a pass or a way to open one is needed.", nameof(stage));
        if (_raw is null || _filtered is null || _accumulated[0] is null || _accumulated[1] is null)
            return;
        IRhiComputePassEncoder Open(string label) => stage?.Invoke(label) ?? pass!;

        bool traced = frame.World is not null;
        ComputePass trace = traced
            ? _trace ??= new ComputePass(_device, ShaderModuleId.LampShadowTrace, "lampshadow.trace", new ShaderVariant("rayquery"))
            : _march ??= new ComputePass(_device, ShaderModuleId.LampShadowTrace, "lampshadow.march", new ShaderVariant("march"));
        Span<float> block = stackalloc float[LampShadowParameters.TraceFloats];
        LampShadowParameters.WriteTrace(block, _width, _height, temporal.ViewToWorld, frame.CameraPosition,
            temporal.Unprojection, frame.FrameIndex, frame.Lamps.Span, frame.RecordAddress, frame.MinimumVisible,
            frame.SunDirection, frame.SunLuminance, frame.Raw);
        if (traced)
        {
            trace.Bind("uScene", frame.World!);
            if (frame.CutoutMasks is { } masks && trace.Declares("uCutoutMasks"))
                trace.Bind("uCutoutMasks", masks, _sampler);
        }
        else
        {
            // The march reads the occlusion field and the lamps' own depth maps.
            _fieldParameters ??= new ComputeParameters(_device, FieldFloats * sizeof(float), _framesInFlight, "lampshadow.field");
            _coarseParameters ??= new ComputeParameters(_device, CoarseFloats * sizeof(float), _framesInFlight, "lampshadow.coarse");
            if (frame.FieldClipmaps is { } clipmaps && trace.Declares("uClipmaps"))
                trace.Bind("uClipmaps", clipmaps, _sampler);
            if (trace.Declares("uField") && frame.Field.Length == FieldFloats)
                trace.Bind("uField", _fieldParameters.Write(frameInFlight, frame.Field.Span));
            if (frame.LampMaps is { } maps && trace.Declares("uLampMaps"))
                trace.Bind("uLampMaps", maps, frame.LampMapSampler ?? _sampler);
            if (frame.CoarseMaps is { } coarse && trace.Declares("uCoarseMaps"))
                trace.Bind("uCoarseMaps", coarse, _sampler);
            if (trace.Declares("uCoarse"))
                trace.Bind("uCoarse", _coarseParameters.Write(frameInFlight,
                    frame.Coarse.Length == CoarseFloats ? frame.Coarse.Span : _noCoarse));
        }
        if (frame.SunVisibility is { } sun && trace.Declares("uSunVisibility"))
            trace.Bind("uSunVisibility", sun, _sampler);
        if (frame.LampGrid is { } grid && trace.Declares("uLampGrid"))
            trace.Bind("uLampGrid", grid);
        trace.Bind("uDepth", depth);
        trace.Bind("uNormal", normal);
        trace.Bind("uTarget", _raw.View);
        trace.Bind("p", _traceParameters.Write<float>(frameInFlight, block));
        trace.BindRemainingSamplers(_sampler);
        trace.Dispatch(Open(traced ? "lampshadow.trace" : "lampshadow.march"), _width, _height);

        _rawLast = frame.Raw || !frame.Filter;
        if (_rawLast)
            return;

        // The accumulation reads the other history and writes this frame's.
        IRhiTexture previous = _accumulated[1 - _current]!, current = _accumulated[_current]!;
        Span<float> accumulate = stackalloc float[LampShadowParameters.TemporalFloats];
        LampShadowParameters.WriteTemporal(accumulate, in temporal, _hasHistory, accumulate: true,
            velocityValid: velocity is not null, lightingChanged: frame.LightingChanged);
        _temporal.Bind("uCurrent", _raw.View, _sampler);
        _temporal.Bind("uHistory", previous.View, _sampler);
        _temporal.Bind("uDepth", depth);
        // Without motion the depth stands in; the block says the slot carries none.
        if (_temporal.Declares("uVelocity"))
            _temporal.Bind("uVelocity", velocity ?? depth);
        _temporal.Bind("uTarget", current.View);
        _temporal.Bind("p", _temporalParameters.Write<float>(frameInFlight, accumulate));
        _temporal.BindRemainingSamplers(_sampler);
        _temporal.Dispatch(Open("lampshadow.temporal"), _width, _height);

        Span<float> spatial = stackalloc float[LampShadowParameters.SpatialFloats];
        LampShadowParameters.WriteSpatial(spatial, _width, _height, temporal.ViewToWorld, temporal.Unprojection,
            temporal.JitterX, temporal.JitterY, frame.FrameIndex, frame.Filter);
        _spatial.Bind("uSource", current.View, _sampler);
        _spatial.Bind("uDepth", depth);
        _spatial.Bind("uNormal", normal);
        _spatial.Bind("uTarget", _filtered.View);
        _spatial.Bind("p", _spatialParameters.Write<float>(frameInFlight, spatial));
        _spatial.BindRemainingSamplers(_sampler);
        _spatial.Dispatch(Open("lampshadow.spatial"), _width, _height);

        _hasHistory = true;
        _current = 1 - _current;
    }

    public void Dispose()
    {
        // Repeated calls return here, so each resource is disposed at most once.
        if (_disposed)
            return;
        _disposed = true;
        // Live targets are disposed directly here, unlike Release, which hands them to the retired
        // list.
        _raw?.Dispose();
        _filtered?.Dispose();
        foreach (var accumulated in _accumulated)
            accumulated?.Dispose();
        _sampler.Dispose();
        _spatialParameters.Dispose();
        _temporalParameters.Dispose();
        _traceParameters.Dispose();
        _fieldParameters?.Dispose();
        _coarseParameters?.Dispose();
        _spatial.Dispose();
        _temporal.Dispose();
        _trace?.Dispose();
        _march?.Dispose();
    }

    private IRhiTexture Create(RhiTextureFormat format, RhiTextureUsage usage, string label) => _device.CreateTexture(
        new RhiTextureDescriptor(_width, _height, format, usage,
            Label: label));

    private void Release()
    {
        // Retired, not disposed: the last frame's GPU work may still sample these.
        IRhiTexture?[] textures = [_raw, _filtered, .. _accumulated];
        foreach (var texture in textures)
            if (texture is not null)
                _retired.Retire(texture);
        // Nulling the fields makes Filtered return null and forces the next Ensure to recreate
        // every target.
        _raw = _filtered = null;
        // Array.Clear nulls both ping-pong slots without reallocating the two-element array.
        Array.Clear(_accumulated);
        _hasHistory = false;
    }
}
