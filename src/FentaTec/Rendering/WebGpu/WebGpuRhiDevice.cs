using System.Runtime.InteropServices;
using FentaTec.Core.Threading;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using FentaTec.Rendering.WebGpu.Native;
using FentaTec.Shaders;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Runs the renderer's Rhi on WebGPU, so the same application runs in a browser and, through a native
/// WebGPU implementation, on the desktop.
/// </summary>
public sealed partial class WebGpuRhiDevice : IRhiDevice
{
    /// <summary>
    /// The frames that may be in flight at once; the offscreen targets are doubled for it.
    /// </summary>
    public const int FramesInFlight = 2;

    private readonly WebGpuContext _context;
    private readonly bool _ownsContext;
    private readonly WebGpuSurface? _surface;
    private readonly WebGpuSurfaceSupport _support;
    private readonly IWorkScheduler _finishing;
    private RhiPushRing? _pushes;
    private readonly List<string> _widened = new();
    private readonly Dictionary<int, RhiInstancePushRing> _instancePushes = new();
    private bool _disposed;
    private int _frameIndex;

    // Drawn-frame textures a reconfigure replaced; released once the frame that may still use them has
    // ended. The surface texture acquired when a frame opens is released when it ends.
    private readonly List<WebGpuTexture> _replacedFrames = new();
    private WebGpuTexture? _frameTexture;

    // The offscreen targets: when there are any, frames are drawn into these instead of a surface.
    // Doubled so a frame can be recorded while the last one drains.
    private readonly List<WebGpuTexture> _offscreen = new();

    // The texture a frame is drawn into when the surface keeps only one texture current; it is copied
    // into the surface when the frame ends.
    private WebGpuTexture? _drawnFrame;
    private WebGpuTexture? _frameDrawnInto;

    public WebGpuRhiDevice(WebGpuContext context, bool ownsContext = true,
        WebGpuSurface? surface = null, IWorkScheduler? finishing = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _ownsContext = ownsContext;
        _surface = surface;
        // A device with no surface keeps the default support description, which only a surface
        // configure would read.
        _support = surface?.Describe(context.Adapter) ?? default;
        // With no scheduler given, command buffers are finished inline on the calling thread.
        _finishing = finishing ?? InlineWorkScheduler.Instance;
    }

    /// <summary>
    /// Where a command buffer is finished: the scheduler the caller handed over, or inline when none was.
    /// </summary>
    internal IWorkScheduler Finishing => _finishing;

    /// <summary>
    /// Creates a device on a context of its own, which the device owns.
    /// </summary>
    public static WebGpuRhiDevice Create(WGPUSurface surface = default, bool lowPower = false)
    {
        var context = WebGpuContext.Create(surface, lowPower: lowPower);
        return new WebGpuRhiDevice(context);
    }

    /// <summary>
    /// Creates a device that presents into a window: an instance, a surface on the window's handles and
    /// a device on that instance, with the surface configured to the given size and vsync.
    ///
    /// <para>
    /// <paramref name="finishing"/> is where a command buffer is finished; without one it is finished inline.
    /// </para>
    /// </summary>
    public static unsafe WebGpuRhiDevice CreateForWindow(in WebGpuWindowHandles handles,
        int width, int height, bool vsync = true, bool lowPower = false,
        IWorkScheduler? finishing = null)
    {
        WgpuLibrary.Register();

        // The surface and the device are both created on this one instance.
        WGPUInstance instance = Native.WebGpu.wgpuCreateInstance(null);
        if (!instance.IsValid)
        {
            throw new InvalidOperationException("wgpu-native would not create an instance.");
        }

        var surface = WebGpuSurface.Create(instance, in handles, "fentatec");
        try
        {
            var context = WebGpuContext.CreateOn(instance, surface.Handle, lowPower: lowPower);
            var device = new WebGpuRhiDevice(context, surface: surface, finishing: finishing);
            // The surface is configured before the device is returned, so the first BeginFrame has
            // a surface to acquire from.
            device.ConfigureSurface(width, height, vsync);
            return device;
        }
        catch
        {
            // If the context or the first configuration fails, the surface and the instance made
            // here are released before the exception goes on, so nothing is left behind.
            surface.Dispose();
            Native.WebGpu.wgpuInstanceRelease(instance);
            throw;
        }
    }

    public string AdapterName => _context.Report.Name;
    public string ApiName => "WebGPU";

    /// <summary>
    /// WebGPU timestamps are already in nanoseconds, so one tick is one nanosecond.
    /// </summary>
    public double TimestampPeriodNanoseconds => 1d;
    public string StreamlineUnavailableReason => "NVIDIA's features run on Vulkan only";
    public RhiFeatures Features => _context.Report.Features;
    public ShaderTarget ShaderTarget => ShaderTarget.Wgsl;
    public RhiLimits Limits => _context.Report.Limits;

    /// <summary>
    /// The format frames are built in: the offscreen target's when there is one, else the surface's, else
    /// Bgra8Unorm.
    /// </summary>
    public RhiTextureFormat SurfaceFormat => _offscreen.Count > 0 ? _offscreen[0].Format
        : (_surface?.Format ?? RhiTextureFormat.Bgra8Unorm);

    /// <summary>WebGPU has no acceleration-structure interface in this device.</summary>
    public IRhiAccelerationStructures? AccelerationStructures => null;

    public WebGpuContext Context => _context;

    /// <summary>
    /// The device's ring, created on first use rather than at construction; the device holds it so the
    /// frame boundary can reset it and Dispose can destroy it.
    /// </summary>
    public RhiPushRing PushRing => _pushes ??= CreatePushRing();

    /// <summary>
    /// A new ring whose slices each carry one bind group, made the way the device makes them.
    /// </summary>
    public RhiPushRing CreatePushRing(int slices = 4096) => new(this, CreatePushGroup,
        WebGpuPushBlocks.LargestBlock, slices, 256);

    /// <summary>
    /// One block size, one ring, however many uses there are of it: a ring is created on first ask and
    /// returned thereafter.
    /// </summary>
    public RhiInstancePushRing InstancePushRing(int blockBytes)
    {
        if (!_instancePushes.TryGetValue(blockBytes, out var ring))
        {
            // Each block size gets its own ring of 16384 slices, created on first ask and reused
            // by every caller after.
            ring = new RhiInstancePushRing(this, CreateInstancePushGroup, blockBytes, 16384);
            _instancePushes.Add(blockBytes, ring);
        }

        return ring;
    }

    /// <summary>The group a push-constants ring's slices bind: one uniform buffer, whole, read everywhere.</summary>
    internal IRhiBindGroup CreatePushGroup(IRhiBuffer buffer, int sliceBytes) =>
        CreateBindGroup(new RhiBindGroupDescriptor(
            PushGroupLayout(),
            new[] { RhiBindGroupEntry.Of(WebGpuPushBlocks.Binding, buffer, 0, (ulong)sliceBytes) },
            "push"));

    /// <summary>The group an instance ring's slices bind: the whole buffer, read as a storage buffer.</summary>
    internal IRhiBindGroup CreateInstancePushGroup(IRhiBuffer buffer) =>
        CreateBindGroup(new RhiBindGroupDescriptor(
            InstancePushGroupLayout(),
            new[] { RhiBindGroupEntry.Of(WebGpuPushBlocks.Binding, buffer, 0, buffer.SizeInBytes) },
            "push.instances"));

    /// <summary>
    /// The one group shape every push ring uses, so any of them feeds any pipeline that expects it.
    /// </summary>
    private IRhiBindGroupLayout PushGroupLayout() => CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
        new[] { new RhiBindGroupLayoutEntry(WebGpuPushBlocks.Binding, RhiBindingType.UniformBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment | RhiShaderStages.Compute, HasDynamicOffset: true) },
        "push"));

    /// <summary>
    /// Where a draw's per-instance data sits: a storage buffer visible to the vertex and fragment stages.
    /// </summary>
    private IRhiBindGroupLayout InstancePushGroupLayout() => CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
        new[] { new RhiBindGroupLayoutEntry(WebGpuPushBlocks.Binding, RhiBindingType.ReadOnlyStorageBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment) },
        "push.instances"));

    private WGPUBindGroupLayoutEntry Translate(in RhiBindGroupLayoutEntry entry)
    {
        var native = new WGPUBindGroupLayoutEntry
        {
            binding = (uint)entry.Binding,
            visibility = WebGpuTranslation.ShaderStages(entry.Visibility),
        };

        switch (entry.Type)
        {
            case RhiBindingType.UniformBuffer:
                native.buffer.type = WGPUBufferBindingType.Uniform;
                // Every buffer binding carries the entry's dynamic-offset flag, which the push
                // layout sets so one bind group serves every slice of the ring.
                native.buffer.hasDynamicOffset = entry.HasDynamicOffset ? 1u : 0u;
                break;
            case RhiBindingType.ReadOnlyStorageBuffer:
                // A storage buffer binding is read-only to shaders; only the read-write type maps
                // to writable storage.
                native.buffer.type = WGPUBufferBindingType.ReadOnlyStorage;
                native.buffer.hasDynamicOffset = entry.HasDynamicOffset ? 1u : 0u;
                break;
            case RhiBindingType.StorageBuffer:
                native.buffer.type = WGPUBufferBindingType.Storage;
                native.buffer.hasDynamicOffset = entry.HasDynamicOffset ? 1u : 0u;
                break;
            case RhiBindingType.SampledTexture:
                native.texture.sampleType = WebGpuTranslation.SampleType(entry.SampleType, entry.StorageFormat, Features);
                native.texture.viewDimension = WebGpuTranslation.ViewDimension(entry.ViewDimension);
                native.texture.multisampled = entry.MultisampledTexture ? 1u : 0u;
                break;
            case RhiBindingType.StorageTexture:
                native.storageTexture.access = WebGpuTranslation.StorageAccess(entry.StorageAccess);
                // A storage texture is declared in the format the storage policy chooses, which
                // matches the widened format CreateTexture gives such a texture.
                native.storageTexture.format = WebGpuTranslation.Format(WebGpuFormatPolicy.ForStorage(
                    entry.StorageFormat, RhiTextureUsage.Storage, _context.Report.ExtendedStorageFormats).Format);
                native.storageTexture.viewDimension = WebGpuTranslation.ViewDimension(entry.ViewDimension);
                break;
            case RhiBindingType.Sampler:
                // Every plain sampler binding is declared as filtering.
                native.sampler.type = WGPUSamplerBindingType.Filtering;
                break;
            case RhiBindingType.ComparisonSampler:
                native.sampler.type = WGPUSamplerBindingType.Comparison;
                break;
            case RhiBindingType.AccelerationStructure:
                throw new InvalidOperationException(
                    "This backend offers no acceleration structure binding yet. A pass that wants one asks for " +
                    "IRhiDevice.AccelerationStructures first and stands down when it is not there.");
            default:
                throw new ArgumentOutOfRangeException(nameof(entry), entry.Type, "Not a binding type.");
        }

        return native;
    }

    /// <summary>The diagnostics the device wrote about itself, for the run's log.</summary>
    public IReadOnlyList<string> WidenedFormats => _widened;

    /// <summary>
    /// Slices come back at the frame boundary.
    /// </summary>
    private void ResetPushes()
    {
        _pushes?.Reset();
        foreach (var ring in _instancePushes.Values)
        {
            ring.Reset();
        }
    }

    public unsafe void Submit(ReadOnlySpan<IRhiCommandBuffer> commands)
    {
        ThrowIfDisposed();
        // An empty submit returns before the rings are flushed, so data written this frame waits
        // for the next submit that carries commands.
        if (commands.Length == 0)
        {
            return;
        }

        // What was written into the rings reaches the GPU before the commands that read it.
        _pushes?.Flush();
        foreach (var ring in _instancePushes.Values)
        {
            ring.Flush();
        }

        var handles = new WGPUCommandBuffer[commands.Length];
        for (var i = 0; i < commands.Length; i++)
        {
            // A command buffer whose encoder still needs finishing is finished here; any other arrives
            // already finished.
            var buffer = commands[i];
            // A finishing command buffer is finished on the calling thread at submit time; any
            // other buffer must be a WebGpuCommandBuffer, and a null entry or another type fails
            // here before anything is submitted.
            handles[i] = buffer switch
            {
                WebGpuFinishingCommandBuffer finishing => finishing.Finished().Handle,
                { } recorded => ((WebGpuCommandBuffer)recorded).Handle,
            };
        }

        fixed (WGPUCommandBuffer* pBuffers = handles)
        {
            Native.WebGpu.wgpuQueueSubmit(_context.Queue, (nuint)handles.Length, pBuffers);
        }
    }

    /// <summary>WebGPU submits when asked; there is no explicit flush.</summary>
    public void Flush() => ThrowIfDisposed();

    public unsafe IRhiCommandEncoder CreateCommandEncoder(string label = "")
    {
        ThrowIfDisposed();
        using var labelView = new WebGpuString(label);
        var descriptor = new WGPUCommandEncoderDescriptor { label = labelView.View };
        WGPUCommandEncoder encoder = Native.WebGpu.wgpuDeviceCreateCommandEncoder(_context.Device, &descriptor);
        if (!encoder.IsValid)
        {
            throw new InvalidOperationException($"The command encoder '{label}' could not be created.");
        }

        return new WebGpuCommandEncoder(this, encoder, label);
    }

    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        // A size of zero means everything from the offset to the end of the buffer; a 256-byte
        // buffer read from offset 64 reads 192 bytes.
        var length = sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset;
        return new WebGpuReadback(_context, (WebGpuBuffer)buffer, offset, length);
    }

    /// <summary>Drains the queue. A test or a readback asking for finished work, never a frame.</summary>
    public void WaitIdle()
    {
        ThrowIfDisposed();
        // The context is polled with a wait and events are then processed, so work already
        // submitted finishes and its callbacks run before this returns.
        _context.Poll(wait: true);
        _context.ProcessEvents();
    }

    public IRhiWorkMarker MarkSubmittedWork()
    {
        ThrowIfDisposed();
        return new WebGpuWorkMarker(_context);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the owned context is released only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Frame textures and rings are released before the surface, and the context only when this
        // device owns it, last of all, since everything else was made on it.
        _frameTexture?.Dispose();
        _drawnFrame?.Dispose();
        foreach (var replaced in _replacedFrames)
        {
            replaced.Dispose();
        }
        ReleaseOffscreen();
        _pushes?.Dispose();
        foreach (var ring in _instancePushes.Values)
        {
            ring.Dispose();
        }
        _instancePushes.Clear();
        _surface?.Dispose();
        if (_ownsContext)
        {
            _context.Dispose();
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public bool BeginFrame(out RhiFrame frame)
    {
        ThrowIfDisposed();
        frame = default;

        if (_offscreen.Count > 0)
        {
            // The offscreen target is the device's own texture, so a frame is always available.
            frame = new RhiFrame(_offscreen[_frameIndex % _offscreen.Count].View, _frameIndex, _frameIndex % FramesInFlight);
            return true;
        }

        var surface = _surface ?? throw new InvalidOperationException(
            "This device has no surface, so it presents no frames.");

        WGPUSurfaceGetCurrentTextureStatus status;
        if (surface.TexturesLastOneTask)
        {
            // The frame is drawn into a texture the device owns and copied into the surface when it ends,
            // so nothing is acquired from the surface until then.
            _drawnFrame ??= (WebGpuTexture)CreateTexture(new RhiTextureDescriptor(
                surface.Width, surface.Height, surface.Format,
                RhiTextureUsage.CopySource | RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
                Label: "frame"));
            _frameDrawnInto = _drawnFrame;
            frame = new RhiFrame(_drawnFrame.View, _frameIndex, _frameIndex % FramesInFlight);
            return true;
        }

        status = surface.Acquire(out var texture);
        if (texture is null)
        {
            // Only an outdated or lost surface asks for a reconfigure; any other failure just
            // skips this frame and leaves the flag as it was.
            NeedsReconfigure = status is WGPUSurfaceGetCurrentTextureStatus.Outdated
                or WGPUSurfaceGetCurrentTextureStatus.Lost;
            return false;
        }

        // A suboptimal surface still yields a frame but asks for a reconfigure, which also makes
        // EndFrame report false for it.
        NeedsReconfigure = status == WGPUSurfaceGetCurrentTextureStatus.SuccessSuboptimal;
        _frameTexture = texture;
        frame = new RhiFrame(texture.View, _frameIndex, _frameIndex % FramesInFlight);
        return true;
    }

    public bool EndFrame(in RhiFrame frame)
    {
        ThrowIfDisposed();

        if (_offscreen.Count > 0)
        {
            // An offscreen frame presents nothing, so it only advances the frame index and hands
            // the ring slices back.
            _frameIndex++;
            ResetPushes();
            return true;
        }

        var surface = _surface ?? throw new InvalidOperationException(
            "This device has no surface, so it presents no frames.");

        if (surface.TexturesLastOneTask)
        {
            // One copy per frame: what the frame was drawn into goes to the window, taken only at this
            // point. A surface that cannot give a texture loses this frame.
            CopyIntoSurface(surface);
            // Textures replaced by a reconfigure are released only after the copy, since the frame
            // that just ended may have drawn into one of them.
            _frameDrawnInto = null;
            foreach (var replaced in _replacedFrames)
            {
                replaced.Dispose();
            }
            _replacedFrames.Clear();
        }

        // The surface is presented even after a surface-copy frame, and the texture acquired in
        // BeginFrame is released only after the present.
        var presented = surface.Present();
        _frameTexture?.Dispose();
        _frameTexture = null;
        _frameIndex++;
        ResetPushes();
        // A frame counts as shown only if the present worked and no reconfigure is pending; the
        // frame index and the rings advance either way.
        return presented && !NeedsReconfigure;
    }

    /// <summary>
    /// Renegotiates the surface with the given size and vsync, or rebuilds the offscreen targets at that
    /// size. A drawn-frame texture the reconfigure replaces is held rather than released: EndFrame may still
    /// need it for the frame in flight, and releases it once that frame has gone.
    /// </summary>
    public void ConfigureSurface(int width, int height, bool vsync)
    {
        ThrowIfDisposed();
        if (_offscreen.Count > 0)
        {
            // When offscreen targets exist, a reconfigure rebuilds them at the new size in their
            // old format, and vsync does not apply.
            AttachOffscreen(width, height, _offscreen[0].Format);
            return;
        }

        (_surface ?? throw new InvalidOperationException("This device has no surface to configure."))
            .Configure(_context.Device, _support, width, height, vsync);
        NeedsReconfigure = false;

        // Kept rather than released: EndFrame may need the replaced texture for the frame in flight.
        if (_drawnFrame is { } oldDrawn)
        {
            // The old drawn-frame texture goes to the replaced list rather than being disposed,
            // because EndFrame may still copy from it for the frame in flight.
            _replacedFrames.Add(oldDrawn);
            _drawnFrame = null;
        }
    }

    /// <summary>
    /// Copies the frame's texture into the window's, once the frame is done with it, over the area both
    /// textures share.
    /// </summary>
    private void CopyIntoSurface(WebGpuSurface surface)
    {
        // Nothing was drawn into a device-owned texture this frame, so there is nothing to copy
        // and no surface texture is taken.
        var source = _frameDrawnInto;
        if (source is null)
        {
            return;
        }

        var status = surface.Acquire(out var texture);
        if (texture is null)
        {
            NeedsReconfigure = status is WGPUSurfaceGetCurrentTextureStatus.Outdated
                or WGPUSurfaceGetCurrentTextureStatus.Lost;
            return;
        }

        try
        {
            using var encoder = CreateCommandEncoder("present");
            encoder.CopyTextureToTexture(
                new RhiTextureRegion(source, 0, default),
                new RhiTextureRegion(texture, 0, default),
                new RhiExtent3D(Math.Min(source.Width, texture.Width), Math.Min(source.Height, texture.Height), 1));
            var commands = encoder.Finish("present");
            Submit(new ReadOnlySpan<IRhiCommandBuffer>(in commands));
        }
        finally
        {
            // The acquired surface texture is released even when encoding or the submit throws.
            texture.Dispose();
        }
    }

    /// <summary>
    /// True when the surface last reported itself suboptimal, outdated or lost: the renderer renegotiates
    /// between frames (ConfigureSurface).
    /// </summary>
    public bool NeedsReconfigure { get; private set; }

    /// <summary>
    /// The window's surface, or null when the device has none.
    /// </summary>
    public WebGpuSurface? Surface => _surface;

    /// <summary>
    /// Points the device at offscreen color targets rather than a surface, which lets the same renderer
    /// draw where no window exists, such as a headless test.
    ///
    /// <para>Two textures, so a frame can be built while the last one is still in flight.</para>
    /// </summary>
    public void AttachOffscreen(int width, int height, RhiTextureFormat format)
    {
        ThrowIfDisposed();
        // A width or height below 1 is refused before any existing target is released.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // The old targets are released before the new ones are made, so reattaching replaces the
        // pair rather than adding to it.
        ReleaseOffscreen();
        for (var i = 0; i < FramesInFlight; i++)
        {
            _offscreen.Add((WebGpuTexture)CreateTexture(new RhiTextureDescriptor(
                width, height, format,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopySource,
                Label: $"offscreen-{i}")));
        }
    }

    /// <summary>One of the offscreen targets, by index. For a copy to read from.</summary>
    public IRhiTexture OffscreenTarget(int index) => _offscreen[index % _offscreen.Count];

    private void ReleaseOffscreen()
    {
        foreach (var texture in _offscreen)
        {
            texture.Dispose();
        }
        _offscreen.Clear();
    }

    private static WGPUBlendComponent Component(in RhiBlendComponent component) => new()
    {
        operation = WebGpuTranslation.BlendOperation(component.Operation),
        srcFactor = WebGpuTranslation.BlendFactor(component.Source),
        dstFactor = WebGpuTranslation.BlendFactor(component.Destination),
    };

    private static WGPUStencilFaceState Keep() => new()
    {
        compare = WGPUCompareFunction.Always,
        failOp = WGPUStencilOperation.Keep,
        depthFailOp = WGPUStencilOperation.Keep,
        passOp = WGPUStencilOperation.Keep,
    };

    public unsafe IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor)
    {
        ThrowIfDisposed();
        using var labelView = new WebGpuString(descriptor.Label);
        var native = new WGPUBufferDescriptor
        {
            label = labelView.View,
            usage = WebGpuTranslation.BufferUsage(descriptor.Usage),
            size = descriptor.SizeInBytes,
        };

        WGPUBuffer handle = Native.WebGpu.wgpuDeviceCreateBuffer(_context.Device, &native);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The buffer '{descriptor.Label}' could not be created.");
        }

        return new WebGpuBuffer(handle, descriptor);
    }

    public unsafe IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor)
    {
        ThrowIfDisposed();
        var choice = WebGpuFormatPolicy.ForStorage(
            descriptor.Format, descriptor.Usage, _context.Report.ExtendedStorageFormats);
        if (choice.Widened)
        {
            // Not an error: a format this path cannot hold is carried in a wider one, and the device says
            // so, once per texture.
            _widened.Add($"{descriptor.Label}: {choice.Reason}");
        }

        // From here on only the widened descriptor is used, so the native texture is created in
        // the format the policy chose rather than the one asked for.
        var widened = descriptor with { Format = choice.Format };
        using var labelView = new WebGpuString(descriptor.Label);
        var native = new WGPUTextureDescriptor
        {
            label = labelView.View,
            usage = WebGpuTranslation.TextureUsage(widened.Usage),
            dimension = WebGpuTranslation.TextureDimension(widened.Dimension),
            size = new WGPUExtent3D
            {
                width = (uint)widened.Width,
                height = (uint)widened.Height,
                depthOrArrayLayers = (uint)widened.DepthOrArrayLayers,
            },
            format = WebGpuTranslation.Format(widened.Format),
            mipLevelCount = (uint)Math.Max(1, widened.MipLevelCount),
            sampleCount = (uint)Math.Max(1, widened.SampleCount),
        };

        WGPUTexture handle = Native.WebGpu.wgpuDeviceCreateTexture(_context.Device, &native);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The texture '{descriptor.Label}' could not be created.");
        }

        // The texture keeps both the format it is stored in and the format that was asked for;
        // WriteTexture compares the two to decide whether uploads need widening.
        return new WebGpuTexture(handle, widened, descriptor.Format);
    }

    public unsafe IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor)
    {
        ThrowIfDisposed();
        using var labelView = new WebGpuString(descriptor.Label);
        var native = new WGPUSamplerDescriptor
        {
            label = labelView.View,
            addressModeU = WebGpuTranslation.AddressMode(descriptor.AddressU),
            addressModeV = WebGpuTranslation.AddressMode(descriptor.AddressV),
            addressModeW = WebGpuTranslation.AddressMode(descriptor.AddressW),
            magFilter = WebGpuTranslation.Filter(descriptor.MagFilter),
            minFilter = WebGpuTranslation.Filter(descriptor.MinFilter),
            mipmapFilter = WebGpuTranslation.MipmapFilter(descriptor.MipFilter),
            lodMinClamp = descriptor.LodMin,
            lodMaxClamp = descriptor.LodMax,
            compare = descriptor.Compare is { } compare ? WebGpuTranslation.Compare(compare) : WGPUCompareFunction.Undefined,
            maxAnisotropy = (ushort)Math.Clamp(descriptor.MaxAnisotropy, 1, 16),
        };

        WGPUSampler handle = Native.WebGpu.wgpuDeviceCreateSampler(_context.Device, &native);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The sampler '{descriptor.Label}' could not be created.");
        }

        return new WebGpuSampler(handle, descriptor.Label);
    }

    public unsafe IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor)
    {
        ThrowIfDisposed();
        // A variant with no name stands for the default variant, and the label falls back to the
        // module's name when none is given.
        var variant = string.IsNullOrEmpty(descriptor.Variant.Name) ? ShaderVariant.Default : descriptor.Variant;
        string label = descriptor.Label.Length > 0 ? descriptor.Label : descriptor.Module.ToString();

        // An external module has no manifest entry, so only a catalog module is checked for the variant.
        if (!ShaderCatalog.TryGetExternal(descriptor.Module, out _)
            && ShaderCatalog.Manifest.Module(descriptor.Module).Variant(variant) is null)
        {
            throw new InvalidOperationException($"The module {descriptor.Module} has no variant named '{variant.Name}'.");
        }

        // A module with no WGSL form for this variant cannot run on this backend.
        if (!ShaderCatalog.Compiles(descriptor.Module, variant, ShaderTarget.Wgsl))
        {
            throw new InvalidOperationException(
                $"The module {descriptor.Module} has no WGSL form for the variant '{variant.Name}', so this " +
                "backend cannot run it. The manifest says why, and the reason is a limit of WGSL rather " +
                "than an oversight.");
        }

        using var labelView = new WebGpuString(label);
        using var codeView = new WebGpuString(ShaderCatalog.GetWgsl(descriptor.Module, variant));
        var wgsl = new WGPUShaderSourceWGSL
        {
            chain = new WGPUChainedStruct { sType = WGPUSType.ShaderSourceWGSL },
            code = codeView.View,
        };

        var native = new WGPUShaderModuleDescriptor
        {
            nextInChain = (WGPUChainedStruct*)&wgsl,
            label = labelView.View,
        };

        // In a browser the standard shader-module call is used; elsewhere the module is created
        // with runtime checks turned off.
        WGPUShaderModule handle = OperatingSystem.IsBrowser()
            ? Native.WebGpu.wgpuDeviceCreateShaderModule(_context.Device, &native)
            : Native.WebGpu.wgpuDeviceCreateShaderModuleTrusted(_context.Device, &native, WGPUShaderRuntimeChecks.None);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The module {descriptor.Module} did not compile.");
        }

        return new WebGpuShaderModule(handle, label, ShaderCatalog.GetReflection(descriptor.Module, variant));
    }

    public unsafe IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();

        using var labelView = new WebGpuString(descriptor.Label);
        using var entryView = new WebGpuString(descriptor.Compute.EntryPoint);
        using var constants = new WebGpuConstants(descriptor.Compute);

        var native = new WGPUComputePipelineDescriptor
        {
            label = labelView.View,
            layout = ((WebGpuPipelineLayout)descriptor.Layout).Handle,
            compute = new WGPUComputeState
            {
                module = ((WebGpuShaderModule)descriptor.Compute.Module).Handle,
                entryPoint = entryView.View,
                constantCount = constants.Count,
                constants = constants.Entries,
            },
        };

        WGPUComputePipeline handle = Native.WebGpu.wgpuDeviceCreateComputePipeline(_context.Device, &native);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The compute pipeline '{descriptor.Label}' did not build.");
        }

        return new WebGpuComputePipeline(handle, descriptor.Layout, descriptor.Label);
    }

    public unsafe IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor)
    {
        ThrowIfDisposed();
        if (descriptor.Type == RhiQueryType.Timestamp && !Features.TimestampQuery)
        {
            throw new InvalidOperationException("This device does not offer timestamp queries, so a stage cannot be timed on it.");
        }

        using var labelView = new WebGpuString(descriptor.Label);
        var native = new WGPUQuerySetDescriptor
        {
            label = labelView.View,
            type = WebGpuTranslation.QueryType(descriptor.Type),
            count = (uint)descriptor.Count,
        };

        WGPUQuerySet handle = Native.WebGpu.wgpuDeviceCreateQuerySet(_context.Device, &native);
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The query set '{descriptor.Label}' could not be created.");
        }

        return new WebGpuQuerySet(handle, descriptor);
    }

    public unsafe void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();

        fixed (byte* pData = data)
        {
            WebGpuHotCalls.wgpuQueueWriteBuffer(_context.Queue.Handle, ((WebGpuBuffer)buffer).Handle.Handle, offset, pData, (nuint)data.Length);
        }
    }

    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data,
        int bytesPerRow, in RhiExtent3D size) where T : unmanaged
    {
        ThrowIfDisposed();

        // A texture held in a wider format than was asked for gets its texels widened to match.
        if (destination.Texture is WebGpuTexture destinationTexture
            && destinationTexture.RequestedFormat != destinationTexture.Format)
        {
            // The texels are converted from the asked-for format to the stored one, and the row
            // stride changes with them, so the widened data is written with the stride Widen
            // reports rather than the caller's bytesPerRow.
            var widened = WebGpuTexelWidening.Widen(MemoryMarshal.AsBytes(data),
                destinationTexture.RequestedFormat, destinationTexture.Format, size, bytesPerRow, out var stride);
            WriteTexels(destination, (ReadOnlySpan<byte>)widened, stride, size);
            return;
        }

        WriteTexels(destination, data, bytesPerRow, size);
    }

    private unsafe void WriteTexels<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data,
        int bytesPerRow, in RhiExtent3D size) where T : unmanaged
    {
        var destinationInfo = new WGPUTexelCopyTextureInfo
        {
            texture = ((WebGpuTexture)destination.Texture).Handle,
            mipLevel = (uint)destination.MipLevel,
            origin = new WGPUOrigin3D { x = (uint)destination.Origin.X, y = (uint)destination.Origin.Y, z = (uint)destination.Origin.Z },
            aspect = WGPUTextureAspect.All,
        };

        // A block-compressed texture is written in whole 4x4 blocks: the extent is rounded up to the
        // block size and the rows per image are counted in blocks.
        var blockCompressed = ((WebGpuTexture)destination.Texture).Format.IsBlockCompressed();
        // Width and height are rounded up to the next multiple of 4 so the copy covers whole 4x4
        // blocks; a 10x6 upload copies 12x8, and rowsPerImage becomes 8 / 4 = 2 block rows.
        var copiedWidth = blockCompressed ? (size.Width + 3) & ~3 : size.Width;
        var copiedHeight = blockCompressed ? (size.Height + 3) & ~3 : size.Height;

        var layout = new WGPUTexelCopyBufferLayout
        {
            bytesPerRow = (uint)bytesPerRow,
            rowsPerImage = (uint)(blockCompressed ? copiedHeight / 4 : size.Height),
        };

        var extent = new WGPUExtent3D
        {
            width = (uint)copiedWidth,
            height = (uint)copiedHeight,
            depthOrArrayLayers = (uint)size.DepthOrArrayLayers,
        };

        fixed (T* pData = data)
        {
            // The byte count is the span's element count times the element size, so a span of 16
            // four-byte texels passes 64 bytes whatever T is.
            Native.WebGpu.wgpuQueueWriteTexture(_context.Queue, &destinationInfo, pData, (nuint)(data.Length * sizeof(T)), &layout, &extent);
        }
    }
}
