using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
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
