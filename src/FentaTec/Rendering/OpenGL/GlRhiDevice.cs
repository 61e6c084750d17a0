using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using Silk.NET.OpenGL;

using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using FentaTec.Shaders;
namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// Every OpenGL call belongs to the thread that made the context current, so this device gives it to one thread of its own
/// and speaks to it over a queue. That is what lets the rest of the renderer stay as thread safe as the other two backends:
/// a pass on a background thread builds commands and hands them over, the thread that must own the context does the work.
/// </summary>
public sealed class GlRhiDevice : IRhiDevice
{
    const string Category = "OpenGL";

    readonly IGlSurface _surface;
    readonly IFentaTecLogger _logger;
    readonly DebugProc _debugProc;

    RhiPushRing? _pushes;
    GlBindGroupLayout? _pushLayout;
    GlBindGroupLayout? _instancePushLayout;
    bool _disposed;

    // How long the watcher waits on the oldest fence while a caller is blocked on a GPU answer: a quarter of a millisecond.
    private const ulong FenceWatchNanoseconds = 250_000;

    // How many threads are waiting on a GPU answer. Only counted up and down; Volatile on one side and Interlocked on the
    // other is enough, because the watcher reads it to choose between a bounded wait and a plain poll.
    int _fenceWaiters;

    public static GlRhiDevice Create(IGlSurface surface, int width, int height, bool vsync, IFentaTecLogger? logger = null, bool validate = false)
    {
        ArgumentNullException.ThrowIfNull(surface);
        IFentaTecLogger log = logger ?? NullLogger.Instance;
        // The context is current here only long enough to load entry points, read capabilities and
        // set state; it is released before the GL thread takes it over.
        surface.MakeCurrent();

        GL gl = GL.GetApi(surface.GetProcAddress);
        GlCapabilities caps = GlCapabilities.Read(gl);
        GlRhiDevice device = new(surface, gl, caps, log, validate);
        log.Information(Category,
            $"OpenGL {caps.Version / 10}.{caps.Version % 10} on {caps.Renderer} ({caps.Vendor}); " +
            $"query buffers {(caps.QueryBuffer ? "yes" : "no")}, BC {(caps.S3tc ? "yes" : "no")}" +
            (device.Validating ? ", debug output on." : "."));
        device.ConfigureSurface(width, height, vsync);
        surface.ReleaseCurrent();

        try
        {
            // If starting the GL thread throws, the context is made current again on this thread
            // so Dispose can release objects; the exception is then rethrown.
            device.Thread.Start(surface.MakeCurrent, surface.ReleaseCurrent, device.WatchFences);
        }
        catch
        {
            surface.MakeCurrent();
            device.Dispose();
            throw;
        }
        return device;
    }

    unsafe GlRhiDevice(IGlSurface surface, GL gl, GlCapabilities caps, IFentaTecLogger logger, bool validate)
    {
        _surface = surface;
        _logger = logger;
        Gl = gl;
        Caps = caps;
        Validating = validate && caps.Debug;
        Marking = Validating || RhiPassMarkers.Requested;
        Thread = new();

        gl.GetInteger(GLEnum.MaxCombinedTextureImageUnits, out int units);
        gl.GetInteger(GLEnum.MaxImageUnits, out int images);
        gl.GetInteger(GLEnum.MaxUniformBufferBindings, out int uniforms);
        gl.GetInteger(GLEnum.MaxShaderStorageBufferBindings, out int storage);
        // One unit below the combined limit is kept for edits, never less than unit 1; with 32
        // units the edit unit is 31 and State is given 31 units to hand out.
        EditUnit = (uint)Math.Max(1, units - 1);
        // The buffer binding count is the larger of the uniform and storage limits, so one index
        // range covers both kinds.
        State = new(gl, (int)EditUnit, Math.Max(1, images), Math.Max(uniforms, storage));
        Framebuffers = new(gl);
        Executor = new(this);
        PushGroup = RhiPushBlocks.For(ShaderTarget.OpenGlGlsl450).Group;

        // Upper-left origin and a zero-to-one depth range make clip space match the other
        // backends, so shaders and projections need no OpenGL variant.
        gl.ClipControl(ClipControlOrigin.UpperLeft, ClipControlDepth.ZeroToOne);
        gl.Enable(EnableCap.FramebufferSrgb);
        gl.Enable(EnableCap.TextureCubeMapSeamless);

        if (Validating)
        {
            // The delegate is held in a field so the garbage collector cannot reclaim it while the
            // driver still holds a pointer to it.
            _debugProc = OnDebugMessage;
            gl.Enable(EnableCap.DebugOutput);
            // Synchronous output makes the callback run inside the call that failed, so a message
            // arrives on the GL thread next to its cause.
            gl.Enable(EnableCap.DebugOutputSynchronous);
            gl.DebugMessageCallback(_debugProc, null);
        }
    }

    public bool Validating { get; }
    public string AdapterName => Caps.Renderer;
    public string ApiName => Category;
    public double TimestampPeriodNanoseconds => 1.0;
    public string? StreamlineUnavailableReason =>
        "NVIDIA's features need Vulkan or Direct3D 12; this is OpenGL";
    public RhiFeatures Features => Caps.Features;
    public ShaderTarget ShaderTarget => ShaderTarget.OpenGlGlsl450;
    public RhiLimits Limits => Caps.Limits;
    public RhiTextureFormat SurfaceFormat => _offscreen && _frame is not null ? _frame.Format : RhiTextureFormat.Rgba8Unorm;
    public IRhiAccelerationStructures? AccelerationStructures => null;

    internal GL Gl { get; }
    internal GlCapabilities Caps { get; }
    internal GlThread Thread { get; }
    internal GlState State { get; }
    internal GlFramebuffers Framebuffers { get; }
    internal GlExecutor Executor { get; }

    /// <summary>Kept above every binding index this backend assigns, so editing a texture never disturbs one in use.</summary>
    internal uint EditUnit { get; }

    /// <summary>The bind group index push blocks are bound at on this target.</summary>
    internal int PushGroup { get; }

    /// <summary>
    /// Created on first use. Slices are aligned to at least 256 bytes, or to the driver's uniform
    /// offset alignment when that is larger.
    /// </summary>
    internal RhiPushRing PushRing =>
        _pushes ??= new(this, CreatePushGroup, RhiPushBlocks.For(ShaderTarget.OpenGlGlsl450).LargestBlock, 4096,
                        Math.Max(256, Caps.UniformOffsetAlignment));

    /// <summary>Whether objects get debug labels: with validation on, or when pass markers are requested.</summary>
    public bool Marking { get; }

    /// <summary>
    /// Whether OpenGL would say why it rejected something that worked everywhere else. The flag behind it FENTATEC_GL_VALIDATION:
    /// worth setting when a pipeline fails to link and the linker's own words are not quite enough.
    /// </summary>
    public static bool ValidationFromEnvironment =>
        Environment.GetEnvironmentVariable("FENTATEC_GL_VALIDATION")?.Trim().ToUpperInvariant() is "1" or "TRUE" or "ON";

    /// <summary>Every object is released on the thread that made it, through a final run so nothing is yanked from under work still queued.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // TryInvoke is used because the GL thread may already have faulted; the final run still
        // frees what it can on the owning thread.
        Thread.TryInvoke(() =>
        {
            _pushes?.Dispose();
            lock (_instancePushes)
            {
                foreach (RhiInstancePushRing ring in _instancePushes.Values) ring.Dispose();
                _instancePushes.Clear();
            }
            Executor.Dispose();
            ReleaseSurface();
            // Finish makes sure the deletes have reached the driver before the thread and its
            // context go away.
            Gl.Finish();
        });
        Thread.Dispose();

        // Disposed after the thread, so a queued frame's Release never lands on a disposed
        // semaphore.
        _framesQueued.Dispose();
    }

    internal RhiInstancePushRing InstancePushRing(int blockBytes)
    {
        lock (_instancePushes)
        {
            if (!_instancePushes.TryGetValue(blockBytes, out RhiInstancePushRing? ring))
            {
                ring = new(this, CreateInstancePushGroup, blockBytes, 16384);
                // Keyed on the size the backend asks for; a dictionary, which is fine at a call per instanced draw and would not be
                // fine at a call per instance.
                _instancePushes.Add(blockBytes, ring);
            }
            return ring;
        }
    }

    /// <summary>Command lists are recorded on any thread and shipped once, so a pass costs no allocation once its lists have been used: a frame's set comes back with the batch that carried them and serves the next frame.</summary>
    internal GlCommandList RentCommands() => _commandLists.TryTake(out GlCommandList? list) ? list : new();

    internal void ReturnCommands(GlCommandList list)
    {
        // Reset before the list is pooled, so the next renter never sees commands left from an
        // earlier pass.
        list.Reset();
        _commandLists.Add(list);
    }
    internal void Label(GLEnum identifier, uint name, string? label)
    {
        // The label length is counted in UTF-16 characters; that equals the byte count only for
        // ASCII labels.
        if (Marking && !string.IsNullOrEmpty(label)) Gl.ObjectLabel(identifier, name, (uint)label.Length, label);
    }

    /// <summary>
    /// A texture needs a texture unit bound to be edited, and the unit the pipelines sample through is the wrong one to use:
    /// binding is global, so editing through it would leave a draw sampling whatever was written last. The one that is always spare is set aside.
    /// </summary>
    internal void BindForEdit(GLEnum target, uint name)
    {
        Gl.ActiveTexture((GLEnum)((uint)GLEnum.Texture0 + EditUnit));
        Gl.BindTexture(target, name);
        // State is told the active unit changed behind its back, so its next bind sets the unit
        // again instead of trusting its cache.
        State.ForgetActiveUnit();
    }

    #region Scheduling

    /// <summary>
    /// A read-back whose issue time is gone before its result is decideable. Polled from the thread that owns the context
    /// after every batch; most answers are in by then, so a polling loop on the caller's side is rare.
    /// </summary>
    internal void Track(GlFence fence) => _fences.Add(fence);

    /// <summary>
    /// Tells the watcher that a thread is blocked on a GPU answer, so it waits on the oldest fence for a while instead of only polling.
    /// Done by counting, rather than one flag per waiter, because waiters overlap.
    /// </summary>
    internal FenceWaiter WaitingOnFences()
    {
        System.Threading.Interlocked.Increment(ref _fenceWaiters);
        return new(this);
    }

    // Retired are removed from the front and what is left keeps its order. On the happy path the answer appears first, so
    // this is a prefix removal and costs nothing; when it does not, the still pending fence stops the scan and the rest wait.
    private void PollFences()
    {
        int retired = 0;
        while (retired < _fences.Count && _fences[retired].Poll(0))
        {
            retired++;
        }
        // With nothing retired this removes zero elements, and the list keeps its order.
        _fences.RemoveRange(0, retired);
    }

    // What the GL thread runs once it is idle: a read-back that has already answered is completed there. Returns whether a
    // caller was waiting on an answer, so the GL thread keeps watching for it.
    private bool WatchFences()
    {
        if (_fences.Count == 0) return false;

        // A bounded wait runs only while some caller is blocked; otherwise the idle thread only
        // polls and never stalls on the GPU.
        if (System.Threading.Volatile.Read(in _fenceWaiters) > 0)
        {
            _fences[0].Poll(FenceWatchNanoseconds);
            PollFences();
            // Returning true keeps the GL thread calling back here while a waiter remains.
            return true;
        }

        PollFences();
        return false;
    }

    // A uniform buffer bound at a dynamic offset: the group every push block runs through, its layout created once.
    IRhiBindGroup CreatePushGroup(IRhiBuffer buffer, int sliceBytes) => CreateBindGroup(new(
        _pushLayout ??= new(this, new([new RhiBindGroupLayoutEntry(0, RhiBindingType.UniformBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment | RhiShaderStages.Compute, HasDynamicOffset: true)], "push")), [
            RhiBindGroupEntry.Of(0, buffer, 0, (ulong)sliceBytes)], "push"));

    // Instanced push data is read as a storage buffer over the whole ring; its layout too is created once.
    IRhiBindGroup CreateInstancePushGroup(IRhiBuffer buffer) => CreateBindGroup(new(
        _instancePushLayout ??= new(this, new([new RhiBindGroupLayoutEntry(0, RhiBindingType.ReadOnlyStorageBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment, HasDynamicOffset: false)],
                                    "push.instances")), [
            RhiBindGroupEntry.Of(0, buffer, 0, buffer.SizeInBytes)], "push.instances"));

    // Messages are copied out of the driver's memory: they may not be valid once the callback returns. Notifications are
    // dropped; errors and anything of high severity are logged as errors, the rest as warnings.
    void OnDebugMessage(GLEnum source, GLEnum type, int id, GLEnum severity, int length, IntPtr message, IntPtr userParam)
    {
        if (severity == GLEnum.DebugSeverityNotification) return;
        // Length is given, so the text is not read past what the driver reported even when it
        // lacks a terminator.
        string text = Marshal.PtrToStringUTF8(message, length) ?? string.Empty;
        if (type == GLEnum.DebugTypeError || severity == GLEnum.DebugSeverityHigh)
            _logger.Error(Category, $"{type} {id}: {text}");
        else
            _logger.Warning(Category, $"{type} {id}: {text}");
    }

    void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Batches that have been handed over but not yet retired, plus the frame about to come. The renderer's constant rings
    /// recycle to frame modulo two, so OpenGL lets the CPU get one frame ahead and no further.
    /// </summary>
    const int FramesInFlight = 2;

    public void Submit(ReadOnlySpan<IRhiCommandBuffer> commands)
    {
        ThrowIfDisposed();
        // A fault on the GL thread surfaces on the next submit rather than being lost.
        Thread.ThrowIfFaulted();
        if (commands.Length == 0) return;

        // What was pushed while recording has to reach its buffers before the lists that read it run.
        _pushes?.Flush();
        lock (_instancePushes)
            foreach (RhiInstancePushRing ring in _instancePushes.Values) ring.Flush();

        GlCommandList[] lists = new GlCommandList[commands.Length];
        // Take hands each list's contents over, so the command buffer can be recorded into again
        // while the GL thread runs the list.
        for (int i = 0; i < commands.Length; i++) lists[i] = ((GlCommandBuffer)commands[i]).Take();
        Thread.Run(() => Execute(lists));
    }

    public void Flush()
    {
        ThrowIfDisposed();
        Thread.Invoke(Finish);
        Thread.ThrowIfFaulted();
    }

    public void WaitIdle()
    {
        // Unlike Flush, this returns quietly after disposal and does not rethrow a fault.
        if (_disposed) return;
        Thread.Invoke(Finish);
    }

    public IRhiWorkMarker MarkSubmittedWork()
    {
        ThrowIfDisposed();
        return new GlFence(this);
    }

    #endregion

    #region Backbuffer

    GlTexture? _frame;
    int _frameWidth;
    int _frameHeight;
    int _frameIndex;
    bool _offscreen;

    // Fences are created in issue order and almost always retire in it, which makes polling a prefix removal in the common case.
    readonly List<GlFence> _fences = new();

    // Instanced push rings, one per block size.
    readonly Dictionary<int, RhiInstancePushRing> _instancePushes = new();

    // Returned command lists, ready to be rented by whichever thread records next.
    readonly ConcurrentBag<GlCommandList> _commandLists = new();

    // How many frames are handed over and not yet shown, and the semaphore that keeps a recorder from getting more than one
    // frame ahead of the GL thread.
    readonly System.Threading.SemaphoreSlim _framesQueued = new(FramesInFlight - 1, FramesInFlight - 1);

    public bool BeginFrame(out RhiFrame frame)
    {
        ThrowIfDisposed();
        Thread.ThrowIfFaulted();
        if (_frame is null)
        {
            frame = default;
            return false;
        }
        // The slot is frame modulo two, matching FramesInFlight: frames 0, 1, 2 get slots 0, 1, 0.
        frame = new(_frame.View, 0, _frameIndex % FramesInFlight);
        return true;
    }

    public bool EndFrame(in RhiFrame frame)
    {
        ThrowIfDisposed();
        Thread.ThrowIfFaulted();
        // Frame, mode and sizes are captured now because the queued Show runs later, after
        // ConfigureSurface or AttachOffscreen may have replaced them.
        GlTexture? shown = _frame;
        bool offscreen = _offscreen;
        (int Width, int Height) source = (_frameWidth, _frameHeight);
        (int Width, int Height) window = offscreen ? source : _surface.FramebufferSize;

        // With one permit, a second EndFrame blocks here until the GL thread has shown the earlier
        // frame, so the CPU stays at most one frame ahead.
        _framesQueued.Wait();
        Thread.Run(() =>
        {
            try { Show(shown, offscreen, source, window); }
            finally { _framesQueued.Release(); }
        });

        // Rings are rewound only after the frame is queued, so the next frame writes into the
        // other half while this one is shown.
        _pushes?.Reset();
        lock (_instancePushes)
            foreach (RhiInstancePushRing ring in _instancePushes.Values) ring.Reset();
        _frameIndex++;

        // A window that no longer matches the frame tells the caller to configure the surface again.
        if (!offscreen) return window.Width == source.Width && window.Height == source.Height;
        return true;
    }

    public void AttachOffscreen(int width, int height, RhiTextureFormat format)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ReleaseSurface();
        _offscreen = true;
        _frameWidth = width;
        _frameHeight = height;
        _frame = CreateFrame(width, height, format, "offscreen");
    }

    public IRhiTexture OffscreenTarget(int index)
    {
        if (!_offscreen || _frame is null) throw new InvalidOperationException("The device is not drawing offscreen.");
        return _frame;
    }

    public void ConfigureSurface(int width, int height, bool vsync)
    {
        ThrowIfDisposed();
        // Zero sizes from a minimised window are raised to 1, so a texture is always created with
        // a valid size.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        int interval = vsync ? 1 : 0;
        // The swap interval is set on the GL thread, since it applies to the current context.
        Thread.Run(() => _surface.SetSwapInterval(interval));

        // While offscreen, only vsync changes; the offscreen target keeps its own size and format.
        if (_offscreen || (_frame is not null && width == _frameWidth && height == _frameHeight)) return;
        ReleaseSurface();
        _frameWidth = width;
        _frameHeight = height;
        _frame = CreateFrame(width, height, SurfaceFormat, "frame");
    }

    void Execute(GlCommandList[] lists)
    {
        Executor.Reset();
        foreach (GlCommandList list in lists)
        {
            Executor.Execute(list);
            // A list goes back to the pool as soon as it has run, so recorders can rent it again
            // during the same batch.
            ReturnCommands(list);
        }
        // Answering here, rather than only before the next batch arrives, is what keeps a frame that is about to end from
        // waiting on a GPU that turned out to be done long ago.
        PollFences();
    }

    void Show(GlTexture? frame, bool offscreen, (int Width, int Height) source, (int Width, int Height) window)
    {
        if (offscreen)
        {
            // The picture stays on the device. Flushed rather than finished: every later command runs on the same context,
            // so issuing is enough ordering, and a consumer that needs the results back earlier asks for a read-back or a
            // device wait, which is the one place this backend allows to block.
            Gl.Flush();
        }
        else
        {
            // The frame is blitted to the default framebuffer and then swapped.
            if (frame is not null) Present(frame, source, window);
            _surface.SwapBuffers();
        }

        // Whatever this frame left behind is worth reclaiming now, rather than when the next batch arrives.
        PollFences();
    }

    void Finish()
    {
        Gl.Finish();
        PollFences();
    }

    void Present(GlTexture frame, (int Width, int Height) source, (int Width, int Height) window)
    {
        // A read framebuffer over the attachment, not an attachment on the framebuffer presented to, so the format the
        // colour buffer is stored in never has to be the one the swap chain settled on. Nearest while the sizes agree, a
        // stretch only when they differ.
        uint read = Framebuffers.Single((GlTextureView)frame.View);

        Gl.Disable(EnableCap.ScissorTest);
        // sRGB writes are turned off so the blit copies stored values; leaving it on would encode
        // them a second time. It is turned back on below.
        Gl.Disable(EnableCap.FramebufferSrgb);
        Gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, read);
        Gl.ReadBuffer(ReadBufferMode.ColorAttachment0);
        Gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);

        GLEnum filter = window.Width == source.Width && window.Height == source.Height ? GLEnum.Nearest : GLEnum.Linear;
        // The destination Y runs from the window height down to 0, flipping the image; this pairs
        // with the upper-left clip origin set at creation.
        Gl.BlitFramebuffer(0, 0, source.Width, source.Height, 0, window.Height, window.Width, 0, (uint)ClearBufferMask.ColorBufferBit, filter);

        Gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        Gl.Enable(EnableCap.FramebufferSrgb);
    }

    GlTexture CreateFrame(int width, int height, RhiTextureFormat format, string label)
    {
        RhiTextureDescriptor descriptor = new(width, height, format, RhiTextureUsage.RenderTarget | RhiTextureUsage.CopySource | RhiTextureUsage.Sampled, Label: label);
        return new(this, in descriptor);
    }

    void ReleaseSurface()
    {
        GlTexture? frame = _frame;
        if (frame is null) return;
        // The GL thread's cached binding is cleared before the texture is deleted, so a later
        // texture given the same name is not taken as already bound.
        Thread.Run(() => State.ForgetTexture(((GlTextureView)frame.View).Name));
        frame.Dispose();
        _frame = null;
    }

    #endregion

    #region IRhiDevice

    public IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor) { ThrowIfDisposed(); return new GlBuffer(this, in descriptor); }
    public IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor) { ThrowIfDisposed(); return new GlTexture(this, in descriptor); }
    public IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor) { ThrowIfDisposed(); return new GlSampler(this, descriptor); }

    public IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor)
    {
        ThrowIfDisposed();
        ShaderVariant variant = descriptor.Variant;
        if (!ShaderCatalog.Compiles(descriptor.Module, variant, ShaderTarget.OpenGlGlsl450))
        {
            throw new InvalidOperationException(
                $"The shader module {descriptor.Module} ({variant.Name}) has no GLSL form. A pass that needs it asks " +
                $"{nameof(ShaderCatalog)}.{nameof(ShaderCatalog.Compiles)} for the device's target first and stands down where it has none.");
        }
        return new GlShaderModule(this, descriptor.Module, variant, ShaderCatalog.GetReflection(descriptor.Module, variant), descriptor.Label);
    }

    public IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        if (descriptor.Entries.Any(e => e.Type == RhiBindingType.AccelerationStructure))
        {
            throw new InvalidOperationException(
                "OpenGL has no acceleration structures. A pass that wants one asks " +
                $"{nameof(IRhiDevice)}.{nameof(IRhiDevice.AccelerationStructures)} first and stands down when it is not there.");
        }
        return new GlBindGroupLayout(this, descriptor);
    }

    public IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new GlBindGroup(this, descriptor);
    }

    public IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        if (descriptor.PushDataBytes > Limits.MaxPushDataBytes)
        {
            throw new InvalidOperationException(
                $"The layout '{descriptor.Label}' wants {descriptor.PushDataBytes} bytes of push data and this backend " +
                $"offers {Limits.MaxPushDataBytes}.");
        }
        return new GlPipelineLayout(this, descriptor);
    }

    public IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new GlRenderPipeline(this, descriptor);
    }

    public IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new GlComputePipeline(this, descriptor);
    }

    public IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor) { ThrowIfDisposed(); return new GlQuerySet(this, in descriptor); }
    public IRhiCommandEncoder CreateCommandEncoder(string label = "") { ThrowIfDisposed(); return new GlCommandEncoder(this, label); }

    public void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        if (data.IsEmpty) return;

        GlBuffer target = (GlBuffer)buffer;
        // On the GL thread itself, queued work is drained first so this upload lands after
        // commands handed over earlier, not ahead of them.
        if (Thread.IsOwner) { Thread.Drain(); Upload(target, offset, data); return; }

        // A copy, because the span will be reused by the caller's next frame while this is still waiting.
        int length = data.Length;
        // The pool may return a larger array; only the first length bytes are uploaded.
        byte[] copy = ArrayPool<byte>.Shared.Rent(length);
        data.CopyTo(copy);
        Thread.Run(() =>
        {
            try { Upload(target, offset, copy.AsSpan(0, length)); }
            finally { ArrayPool<byte>.Shared.Return(copy); }
        });
    }

    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow, in RhiExtent3D size) where T : unmanaged
    {
        ThrowIfDisposed();
        GlTexture texture = (GlTexture)destination.Texture;
        RhiTextureRegion region = destination;
        RhiExtent3D extent = size;
        // Rows per image is the height of the copy, so layers or depth slices are taken as packed
        // one after another.
        int rows = size.Height;

        if (Thread.IsOwner)
        {
            Thread.Drain();
            Upload(texture, in region, MemoryMarshal.AsBytes(data), bytesPerRow, rows, in extent);
            return;
        }

        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data);
        int length = bytes.Length;
        byte[] copy = ArrayPool<byte>.Shared.Rent(length);
        bytes.CopyTo(copy);
        Thread.Run(() =>
        {
            try { Upload(texture, in region, copy.AsSpan(0, length), bytesPerRow, rows, in extent); }
            finally { ArrayPool<byte>.Shared.Return(copy); }
        });
    }

    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        // A size of zero means everything from the offset to the end of the buffer.
        ulong size = sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset;
        return new GlReadback(this, (GlBuffer)buffer, offset, size);
    }

    unsafe void Upload(GlBuffer buffer, ulong offset, ReadOnlySpan<byte> data)
    {
        // The copy-write target is used so no binding that a draw relies on is disturbed.
        Gl.BindBuffer(BufferTargetARB.CopyWriteBuffer, buffer.Name);
        fixed (byte* pointer = &data.GetPinnableReference())
            Gl.BufferSubData(BufferTargetARB.CopyWriteBuffer, (nint)offset, (nuint)data.Length, pointer);
    }

    unsafe void Upload(GlTexture texture, in RhiTextureRegion region, ReadOnlySpan<byte> data, int bytesPerRow, int rowsPerImage, in RhiExtent3D size)
    {
        BindForEdit(texture.Target, texture.Name);
        fixed (byte* pointer = &data.GetPinnableReference())
            GlUpload.Upload(Gl, texture, in region, bytesPerRow, rowsPerImage, in size, pointer);
    }

    IRhiBuffer IRhiDevice.CreateBuffer(in RhiBufferDescriptor descriptor) => CreateBuffer(in descriptor);
    IRhiTexture IRhiDevice.CreateTexture(in RhiTextureDescriptor descriptor) => CreateTexture(in descriptor);
    IRhiSampler IRhiDevice.CreateSampler(in RhiSamplerDescriptor descriptor) => CreateSampler(in descriptor);
    IRhiShaderModule IRhiDevice.CreateShaderModule(in RhiShaderModuleDescriptor descriptor) => CreateShaderModule(in descriptor);
    IRhiQuerySet IRhiDevice.CreateQuerySet(in RhiQuerySetDescriptor descriptor) => CreateQuerySet(in descriptor);

    void IRhiDevice.WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow, in RhiExtent3D size)
        => WriteTexture(in destination, data, bytesPerRow, in size);

    bool IRhiDevice.EndFrame(in RhiFrame frame) => EndFrame(in frame);
    #endregion

    /// <summary>Counts a waiter off again once it has its answer.</summary>
    internal readonly struct FenceWaiter : IDisposable
    {
        readonly GlRhiDevice _device;

        public FenceWaiter(GlRhiDevice device) => _device = device;

        /// <summary>
        /// Every WaitingOnFences must be matched by one Dispose, or the watcher keeps making
        /// bounded waits forever.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Decrement(ref _device._fenceWaiters);
    }
}
