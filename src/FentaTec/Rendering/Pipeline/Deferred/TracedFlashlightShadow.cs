using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The flashlight's shadow mask: a traced raw mask and a filtered mask, sized to the screen and
/// sampled by deferred shading.
/// </summary>
public sealed class TracedFlashlightShadow : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;

    private ComputePass? _trace;
    private ComputePass? _march;
    private readonly ComputePass _filter;

    // On resize the old textures are retired, not freed: a frame still in flight may read them
    // (RetiredResources.cs).
    private readonly ComputeParameters _traceParameters;
    private readonly ComputeParameters _filterParameters;
    private IRhiTexture? _raw;
    private IRhiTexture? _mask;
    private int _width;
    private int _height;
    private bool _disposed;
    /// <summary>
    /// True selects _raw as Mask's source, false selects _mask.
    /// </summary>
    private bool _rawLast;   // which side the last dispatch wrote

    public TracedFlashlightShadow(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        _filter = new ComputePass(device, ShaderModuleId.FlashlightShadowFilter, "flashlightshadow.filter");
        _traceParameters = new ComputeParameters(
            device, 176, framesInFlight,
            "flashlightshadow.trace");
        _filterParameters = new ComputeParameters(
            device, 48, framesInFlight,
            "flashlightshadow.filter");
    }

    /// <summary>The shadow mask the last dispatch left for the deferred pass to sample.</summary>
    public IRhiTextureView? Mask => _rawLast
        ? _raw?.View
        : _mask?.View;

    public void Ensure(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reallocation is skipped only when textures exist and the size is unchanged; a null _mask
        // forces creation even for a repeat of the previous size.
        if (_mask is not null && width == _width && height == _height)
        {
            return;
        }

        // Release must run before the new size is stored and textures created, or the fresh
        // textures would be retired along with the old ones.
        Release();
        // Clamped to at least 1 so a zero or negative size, such as a minimized window, still
        // yields valid textures; a request of 0x0 is stored as 1x1.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _raw = Create(
            RhiTextureFormat.Rgba16Float, RhiTextureUsage.Sampled | RhiTextureUsage.Storage, "flashlightshadow.raw");
        _mask = Create(
            RhiTextureFormat.Rgba16Float, RhiTextureUsage.Sampled | RhiTextureUsage.Storage, "flashlightshadow.mask");
    }

    /// <summary>
    /// Records one frame's flashlight shadow: a trace against the world where the frame names one,
    /// otherwise a march along the screen's depth, then the filter into the mask. A raw frame stops
    /// after the trace and exposes the raw mask.
    /// </summary>
    /// <returns>Whether a mask was recorded; false before the first <see cref="Ensure"/>.</returns>
    public bool Record(IRhiComputePassEncoder pass, int frameInFlight, IRhiTextureView depth, IRhiTextureView normal,
        in FlashlightShadowFrame frame)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(depth);
        ArgumentNullException.ThrowIfNull(normal);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_raw is null || _mask is null)
        {
            return false;
        }

        // The world is traced when the frame names one; the march needs only the screen.
        bool traced = frame.World is not null;
        ComputePass trace = traced
            ? _trace ??= new ComputePass(_device, ShaderModuleId.FlashlightShadowTrace, "flashlightshadow.trace", new ShaderVariant("rayquery"))
            : _march ??= new ComputePass(_device, ShaderModuleId.FlashlightShadowTrace, "flashlightshadow.march", new ShaderVariant("march"));

        // 44 floats: the view basis, the unprojection, the target size, the camera and frame, the
        // beam, and the hit records' address.
        Span<float> block = stackalloc float[44];
        WriteTraceBlock(block, in frame);
        if (traced)
        {
            trace.Bind("uScene", frame.World!);
            if (trace.Declares("uCutoutMasks")) trace.Bind("uCutoutMasks", frame.CutoutMasks);
        }
        trace.Bind("uDepth", depth);
        trace.Bind("uNormal", normal);
        trace.Bind("uTarget", _raw.View);
        trace.Bind("p", _traceParameters.Write<float>(frameInFlight, block));
        trace.Dispatch(pass, _width, _height);

        _rawLast = frame.Raw;
        if (frame.Raw)
        {
            return true;
        }

        // 12 floats: the target size and its reciprocal, the unprojection, the beam's reach.
        Span<float> filter = stackalloc float[12];
        filter[0] = _width;
        filter[1] = _height;
        filter[2] = 1f / _width;
        filter[3] = 1f / _height;
        filter[4] = frame.Unprojection.XScale;
        filter[5] = frame.Unprojection.YScale;
        filter[6] = frame.Unprojection.Near;
        filter[7] = frame.Unprojection.Far;
        filter[8] = frame.Light.Range;
        filter[9] = frame.Light.LensRadius;
        _filter.Bind("uSource", _raw.View);
        _filter.Bind("uDepth", depth);
        _filter.Bind("uNormal", normal);
        _filter.Bind("uTarget", _mask.View);
        _filter.Bind("p", _filterParameters.Write<float>(frameInFlight, filter));
        _filter.Dispatch(pass, _width, _height);
        return true;
    }

    private void WriteTraceBlock(Span<float> block, in FlashlightShadowFrame frame)
    {
        block.Clear();
        TemporalParameters.WriteRotation(block, 0, frame.ViewToWorld);
        block[16] = frame.Unprojection.XScale;
        block[17] = frame.Unprojection.YScale;
        block[18] = frame.Unprojection.Near;
        block[19] = frame.Unprojection.Far;
        block[20] = _width;
        block[21] = _height;
        block[22] = 1f / _width;
        block[23] = 1f / _height;
        block[24] = frame.CameraPosition.X;
        block[25] = frame.CameraPosition.Y;
        block[26] = frame.CameraPosition.Z;
        block[27] = frame.FrameIndex;
        FlashlightLight light = frame.Light;
        block[28] = light.ViewPosition.X;
        block[29] = light.ViewPosition.Y;
        block[30] = light.ViewPosition.Z;
        block[31] = light.Range;
        block[32] = light.ViewAxis.X;
        block[33] = light.ViewAxis.Y;
        block[34] = light.ViewAxis.Z;
        block[35] = MathF.Cos(float.DegreesToRadians(Math.Max(light.OuterDegrees, light.SpillDegrees) * 0.5f));
        block[36] = light.LensRadius;
        block[37] = light.Clearance;
        block[38] = frame.Raw ? 1f : 0f;
        // The 64-bit record address travels as two raw words, low half first.
        block[40] = BitConverter.UInt32BitsToSingle((uint)frame.RecordAddress);
        block[41] = BitConverter.UInt32BitsToSingle((uint)(frame.RecordAddress >> 32));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a repeated Dispose returns early and Ensure afterwards throws.
        _disposed = true;
        _raw?.Dispose();
        _mask?.Dispose();
        _filterParameters.Dispose();
        _traceParameters.Dispose();
        _filter.Dispose();
        _trace?.Dispose();
        _march?.Dispose();
    }

    private IRhiTexture Create(RhiTextureFormat format, RhiTextureUsage usage, string label)
    {
        var descriptor = new RhiTextureDescriptor(
            _width, _height, format, usage, 1, 1, 1, RhiTextureViewDimension.Texture2D, label);
        return _device.CreateTexture(ref descriptor);
    }

    private void Release()
    {
        foreach (var texture in new[] { _raw, _mask })
        {
            if (texture is not null)
            {
                // Handing ownership to _retired leaves it to free the texture once in-flight
                // frames are done with it.
                _retired.Retire(texture);
            }
        }

        // Cleared so Dispose never frees a texture _retired now owns.
        _raw = null;
        _mask = null;
    }
}
