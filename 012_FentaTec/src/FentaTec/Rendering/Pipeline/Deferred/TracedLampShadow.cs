using System;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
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
