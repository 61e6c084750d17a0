using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>The native handles a presentation surface is built from, one set per display system.</summary>
/// <param name="System">The display system the handles belong to.</param>
/// <param name="Display">The display connection; the module instance under Win32.</param>
/// <param name="Window">The window handle; the layer handle under Metal.</param>
public readonly record struct WebGpuWindowHandles(WebGpuWindowSystem System, nint Display, nint Window);

/// <summary>
/// A presentation surface, configured for a device, and the texture it hands out each frame.
///
/// <para>Not thread-safe; use it from one render thread.</para>
/// </summary>
public sealed class WebGpuSurface : IDisposable
{
    private WGPUSurface _handle;
    private bool _configured;
    private bool _disposed;
    private RhiTextureUsage _usage = RhiTextureUsage.RenderTarget;

    private WebGpuSurface(WGPUSurface handle, bool texturesLastOneTask)
    {
        _handle = handle;
        TexturesLastOneTask = texturesLastOneTask;
    }

    /// <summary>The native handle.</summary>
    public WGPUSurface Handle => _handle;

    /// <summary>
    /// Whether a texture this surface hands out can still be presented after its task ends,
    /// which is the case only for a surface made from a canvas.
    /// </summary>
    public bool TexturesLastOneTask { get; }

    public RhiTextureFormat Format { get; private set; }

    public int Width { get; private set; }

    public int Height { get; private set; }

    public static unsafe WebGpuSurface Create(WGPUInstance instance, in WebGpuWindowHandles handles, string label = "")
    {
        using var wgpuLabel = new WebGpuString(label);

        // The chained source has to live until the call returns.
        var win32 = default(WGPUSurfaceSourceWindowsHWND);
        var xlib = default(WGPUSurfaceSourceXlibWindow);
        var wayland = default(WGPUSurfaceSourceWaylandSurface);
        var metal = default(WGPUSurfaceSourceMetalLayer);

        WGPUChainedStruct* chain;

        switch (handles.System)
        {
            case WebGpuWindowSystem.Win32:
                win32 = new()
                {
                    chain = new() { sType = WGPUSType.SurfaceSourceWindowsHWND },
                    hinstance = (void*)handles.Display,
                    hwnd = (void*)handles.Window,
                };
                chain = (WGPUChainedStruct*)&win32;
                break;

            case WebGpuWindowSystem.Xlib:
                xlib = new()
                {
                    chain = new() { sType = WGPUSType.SurfaceSourceXlibWindow },
                    display = (void*)handles.Display,
                    window = (ulong)handles.Window,
                };
                chain = (WGPUChainedStruct*)&xlib;
                break;

            case WebGpuWindowSystem.Wayland:
                wayland = new()
                {
                    chain = new() { sType = WGPUSType.SurfaceSourceWaylandSurface },
                    display = (void*)handles.Display,
                    surface = (void*)handles.Window,
                };
                chain = (WGPUChainedStruct*)&wayland;
                break;

            case WebGpuWindowSystem.Metal:
                metal = new()
                {
                    chain = new() { sType = WGPUSType.SurfaceSourceMetalLayer },
                    layer = (void*)handles.Window,
                };
                chain = (WGPUChainedStruct*)&metal;
                break;

            case WebGpuWindowSystem.Canvas:
                // A canvas surface is made with no chained source at all.
                chain = null;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(handles), handles.System, "Not a window system this can make a surface from.");
        }

        var descriptor = new WGPUSurfaceDescriptor { nextInChain = chain, label = wgpuLabel.View };

        var surface = Native.WebGpu.wgpuInstanceCreateSurface(instance, &descriptor);

        if (!surface.IsValid)
        {
            throw new InvalidOperationException($"No WebGPU surface could be made from a {handles.System} window.");
        }

        // Only a canvas surface gets TexturesLastOneTask set.
        return new(surface, handles.System == WebGpuWindowSystem.Canvas);
    }

    /// <summary>
    /// Reads what the adapter can present into this surface. Formats the RHI has no name for are
    /// left out; the alpha mode is Opaque where offered, else the first the surface names
    /// (Auto when it names none).
    /// </summary>
    public unsafe WebGpuSurfaceSupport Describe(WGPUAdapter adapter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var capabilities = default(WGPUSurfaceCapabilities);

        if (Native.WebGpu.wgpuSurfaceGetCapabilities(_handle, adapter, &capabilities) != WGPUStatus.Success)
        {
            throw new InvalidOperationException("The adapter reports nothing it can present into this surface.");
        }

        try
        {
            var formats = new List<RhiTextureFormat>();

            foreach (var native in new ReadOnlySpan<WGPUTextureFormat>(capabilities.formats, (int)capabilities.formatCount))
            {
                var format = WebGpuTranslation.Format(native);

                if (format != RhiTextureFormat.Undefined)
                {
                    formats.Add(format);
                }
            }

            var presentModes = new ReadOnlySpan<WGPUPresentMode>(capabilities.presentModes, (int)capabilities.presentModeCount).ToArray();
            var alphaModes = new ReadOnlySpan<WGPUCompositeAlphaMode>(capabilities.alphaModes, (int)capabilities.alphaModeCount);

            var alphaMode = alphaModes.Contains(WGPUCompositeAlphaMode.Opaque) ? WGPUCompositeAlphaMode.Opaque
                : alphaModes.IsEmpty ? WGPUCompositeAlphaMode.Auto
                : alphaModes[0];

            return new WebGpuSurfaceSupport(formats, presentModes, alphaMode, capabilities.usages);
        }
        finally
        {
            // The lists above are copies, so the native arrays can go.
            Native.WebGpu.wgpuSurfaceCapabilitiesFreeMembers(capabilities);
        }
    }

    /// <summary>
    /// (Re)configures the surface for the given size and present mode.
    /// </summary>
    public unsafe void Configure(WGPUDevice device, in WebGpuSurfaceSupport support, int width, int height, bool vsync)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        var format = support.PreferredFormat
            ?? throw new InvalidOperationException("The adapter offers no surface format this renderer knows how to present.");

        // CopySrc is requested only when the surface reports it, so the RHI usage never promises a
        // copy the surface cannot do.
        var copySrc = ((ulong)support.Usages & (ulong)WGPUTextureUsage.CopySrc) != 0;

        _usage = copySrc ? RhiTextureUsage.RenderTarget | RhiTextureUsage.CopySource : RhiTextureUsage.RenderTarget;

        var nativeUsage = copySrc ? WGPUTextureUsage.RenderAttachment | WGPUTextureUsage.CopySrc : WGPUTextureUsage.RenderAttachment;

        // Canvas surfaces also ask for CopyDst, and the RHI usage records TransferDst to match.
        if (TexturesLastOneTask)
        {
            _usage |= RhiTextureUsage.CopyDestination;
            nativeUsage |= WGPUTextureUsage.CopyDst;
        }

        var configuration = new WGPUSurfaceConfiguration
        {
            device = device,
            format = WebGpuTranslation.Format(format),
            usage = nativeUsage,
            width = (uint)width,
            height = (uint)height,
            alphaMode = support.AlphaMode,
            presentMode = support.PresentMode(vsync),
        };

        Native.WebGpu.wgpuSurfaceConfigure(_handle, &configuration);

        // Format and size are stored only after the native configure call, and Acquire describes
        // each frame's texture with them.
        _configured = true;
        Format = format;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Acquires the texture for this frame. A lost or outdated surface is reported through the
    /// status, not thrown, so the caller decides whether to reconfigure and try again.
    /// </summary>
    public unsafe WGPUSurfaceGetCurrentTextureStatus Acquire(out WebGpuTexture? texture)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        texture = null;

        // Acquiring before Configure is a caller error and throws, unlike a lost or outdated
        // surface, which comes back as a status.
        if (!_configured)
        {
            throw new InvalidOperationException("The surface has not been configured, so it has no textures.");
        }

        var current = default(WGPUSurfaceTexture);
        Native.WebGpu.wgpuSurfaceGetCurrentTexture(_handle, &current);

        var status = current.status;

        var usable = status is WGPUSurfaceGetCurrentTextureStatus.SuccessOptimal
            or WGPUSurfaceGetCurrentTextureStatus.SuccessSuboptimal;

        // Any status other than the two success values returns with texture left null.
        if (!usable)
        {
            return current.status;
        }

        var nativeTexture = current.texture;
        // Each acquired texture is described with the size, format and usage from the last
        // Configure, not read back from the native texture.
        var descriptor = new RhiTextureDescriptor(Width, Height, Format, _usage, Label: "surface");

        texture = new(nativeTexture, in descriptor, Format);

        return current.status;
    }

    /// <summary>Presents the surface texture. Returns false if the device did not report success.</summary>
    public bool Present()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        return Native.WebGpu.wgpuSurfacePresent(_handle) == WGPUStatus.Success;
    }

    /// <summary>
    /// Unconfigures and releases the surface. Idempotent: only the first call does anything.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Unconfigure runs before release, and only if Configure ever succeeded.
        if (_handle.IsValid)
        {
            if (_configured)
            {
                Native.WebGpu.wgpuSurfaceUnconfigure(_handle);
                _configured = false;
            }

            Native.WebGpu.wgpuSurfaceRelease(_handle);
            // The handle is cleared so it cannot be released a second time.
            _handle = default;
        }
    }
}

/// <summary>
/// What a surface supports, read out once so that picking a format and present mode is
/// comparing lists rather than calling native code.
/// </summary>
public readonly record struct WebGpuSurfaceSupport(
    IReadOnlyList<RhiTextureFormat> Formats,
    IReadOnlyList<WGPUPresentMode> PresentModes,
    WGPUCompositeAlphaMode AlphaMode,
    WGPUTextureUsage Usages = WGPUTextureUsage.RenderAttachment)
{
    /// <summary>A non-sRGB format if there is one, otherwise the first offered.</summary>
    public RhiTextureFormat? PreferredFormat =>
        Formats is { Count: > 0 }
            ? Formats.FirstOrDefault(format => !format.IsSrgb(), Formats[0])
            : null;

    public WGPUPresentMode PresentMode(bool vsync)
    {
        // Vsync, or a support record with no present mode list, always gets Fifo.
        if (vsync || PresentModes is null)
        {
            return WGPUPresentMode.Fifo;
        }

        // Without vsync, Immediate is chosen first, then Mailbox, then Fifo.
        if (PresentModes.Contains(WGPUPresentMode.Immediate))
        {
            return WGPUPresentMode.Immediate;
        }

        if (PresentModes.Contains(WGPUPresentMode.Mailbox))
        {
            return WGPUPresentMode.Mailbox;
        }

        return WGPUPresentMode.Fifo;
    }
}
