using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// Builds the environment's scene-luminance histogram on the GPU, reads it back without stalling,
/// and adapts the displayed exposure toward its log-average.
/// </summary>
/// <remarks>
/// Thread affinity: render thread only.
/// Graceful degrade: fixed exposure when the adapter lacks compute or the measurement passes fail.
/// </remarks>
public sealed class AutoExposure : IDisposable
{
    /// <summary>
    /// 256 bytes holds 64 uint bins, read back as a uint span in Adapt.
    /// </summary>
    private const int HistogramBytes = 256;

    private readonly IRhiDevice _device;
    private readonly ComputePass _histogram;
    private readonly ComputeParameters _parameters;
    private readonly IRhiSampler _sampler;
    private readonly IRhiBuffer _bins;
    private readonly IRhiBuffer[] _readback;
    private readonly IRhiReadback?[] _pending;
    private readonly bool[] _written;
    private readonly ExposureAdaptation _adaptation;
    private float _adapted = 1.0f;
    private bool _disposed;

    public AutoExposure(IRhiDevice device, int framesInFlight, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _device = device;
        _adaptation = new ExposureAdaptation(logger);

        _histogram = new ComputePass(
            device,
            ShaderModuleId.ExposureHistogram,
            "exposure.histogram",
            default);
        // The 32 is passed straight to ComputeParameters along with framesInFlight.
        _parameters = new ComputeParameters(device, 32, framesInFlight, "exposure");
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            Label: "exposure"));

        _bins = device.CreateBuffer(new RhiBufferDescriptor(
            HistogramBytes,
            RhiBufferUsage.Storage | RhiBufferUsage.CopySource | RhiBufferUsage.CopyDestination,
            "exposure.bins"));
        _readback = new IRhiBuffer[framesInFlight];
        _pending = new IRhiReadback?[framesInFlight];
        _written = new bool[framesInFlight];
        for (int i = 0; i < framesInFlight; i++)
        {
            _readback[i] = device.CreateBuffer(new RhiBufferDescriptor(
                HistogramBytes,
                RhiBufferUsage.MapRead | RhiBufferUsage.CopyDestination,
                $"exposure.readback.{i}"));
        }
    }

    /// <summary>The smoothed exposure currently applied to display and bloom.</summary>
    public float Adapted => _adapted;

    /// <summary>Whether the adapter can run the measurement passes; fixed exposure otherwise.</summary>
    public static bool RunsOn(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return ShaderCatalog.Compiles(ShaderModuleId.ExposureHistogram, ShaderVariant.Default, device.ShaderTarget);
    }

    /// <summary>
    /// Records this frame's measurement: the histogram of <paramref name="metered"/> over
    /// <paramref name="width"/> by <paramref name="height"/> pixels, then its copy into the frame
    /// slot's readback buffer, which <see cref="RequestReadback"/> maps once it is submitted.
    /// </summary>
    public void Record(IRhiCommandEncoder encoder, int frameInFlight, IRhiTextureView metered,
        IRhiTextureView lit, int width, int height, RhiTimestampWrites? timestamps)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(metered);
        ArgumentNullException.ThrowIfNull(lit);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int slot = frameInFlight % _readback.Length;
        // A slot whose last histogram is still being read keeps it; this frame goes unmeasured.
        if (_pending[slot] is not null)
        {
            return;
        }

        // The bins accumulate with atomics, so every measurement starts from zero.
        encoder.ClearBuffer(_bins);
        Span<float> parameters = stackalloc float[ExposureAdaptation.ParameterFloats];
        ExposureAdaptation.WriteHistogramParameters(parameters, Math.Max(1, width), Math.Max(1, height));
        using (IRhiComputePassEncoder pass = encoder.BeginComputePass(new RhiComputePassDescriptor(timestamps, "exposure")))
        {
            _histogram.Bind("uScene", metered, _sampler);
            // The lit target tells the measurement which pixels the sky fills.
            if (_histogram.Declares("uLit")) _histogram.Bind("uLit", lit, _sampler);
            _histogram.Bind("uBins", _bins);
            _histogram.Bind("p", _parameters.Write<float>(frameInFlight, parameters));
            _histogram.BindRemainingSamplers(_sampler);
            _histogram.Dispatch(pass, Math.Max(1, width), Math.Max(1, height));
        }

        encoder.CopyBufferToBuffer(_bins, 0, _readback[slot], 0, HistogramBytes);
        _written[slot] = true;
    }

    /// <summary>
    /// Requests the frame slot's readback once its measurement dispatches are recorded — the copy
    /// rides the queue behind them, so the completion is exactly this frame's histogram.
    /// </summary>
    public void RequestReadback(int frameInFlight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int slot = frameInFlight % _readback.Length;
        // A slot marks _written only when a measurement was recorded, so frames without one never
        // map a stale buffer.
        if (!_written[slot])
        {
            return; // this frame ran without a measurement
        }

        // ??= keeps any map already outstanding instead of issuing a second one.
        _pending[slot] ??= _device.ReadBuffer(_readback[slot], 0, HistogramBytes);
    }

    /// <summary>
    /// Harvests the frame slot's histogram when its fence has signalled and eases the displayed
    /// exposure toward it; an in-flight slot keeps the last value (never a stall).
    /// </summary>
    public float Adapt(int frameInFlight, float deltaSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Uses the same modulo slot mapping as RequestReadback, so request and harvest refer to
        // the same buffer.
        int slot = frameInFlight % _readback.Length;
        if (!_written[slot])
        {
            return _adapted;
        }

        // If no map was requested, one is started here; Wait(TimeSpan.Zero) only polls and never
        // blocks.
        IRhiReadback read = _pending[slot] ?? (_pending[slot] = _device.ReadBuffer(_readback[slot], 0, HistogramBytes));
        if (!read.Wait(TimeSpan.Zero) && !read.IsComplete)
        {
            return _adapted; // not ready yet; the map resolves on a later poll
        }

        ReadOnlySpan<uint> counts = MemoryMarshal.Cast<byte, uint>(read.GetData());
        // Only a fully mapped histogram moves exposure. Until then the previous value is kept, so
        // exposure holds steady while results are in flight.
        _adapted = _adaptation.Adapt(
            counts,
            deltaSeconds,
            ExposureCVars.Nightfall.Value,
            ExposureCVars.EffectiveNightAdaptation);
        read.Dispose();
        _pending[slot] = null;
        // Clearing the flag means one histogram feeds exactly one adaptation step.
        _written[slot] = false;
        return _adapted;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Pending maps are released before the buffers they read from.
        foreach (IRhiReadback? read in _pending)
        {
            read?.Dispose();
        }

        foreach (IRhiBuffer buffer in _readback)
        {
            buffer.Dispose();
        }

        _bins.Dispose();
        _sampler.Dispose();
        _parameters.Dispose();
        _histogram.Dispose();
    }
}
